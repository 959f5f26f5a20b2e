using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the game afresh through the stand-in player, with saved prefs of its own.
static class Game
{
    public static void Start()
    {
        // A fresh prefs file for each start, so no test sees what an earlier one saved.
        Environment.SetEnvironmentVariable("WATERLINE_PREFS", Path.Combine(Path.GetTempPath(), "waterline-test-" + Guid.NewGuid() + ".json"));
        Player.Start();
        Player.Do("wait 8");
    }

    // Runs the game until the screen shows the text, for at most the given seconds of game time.
    public static bool Shows(string text, float seconds)
    {
        // Checks every half second of game time, so text shown between checks is caught on the
        // next one.
        for (float t = 0; t < seconds; t += 0.5f)
        {
            if (Player.Do("screen").Contains(text)) return true;
            Player.Do("wait 0.5");
        }
        return false;
    }
}
