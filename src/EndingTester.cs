/*
 * Passes a number typed as text to the game director as an ending or death index and returns a
 * short status string, or "no director" when none exists.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Waterline
{
    // Debug hooks that trigger an ending or a death directly.
    public static class EndingTester
    {
        public static string Play(string k)
        {
            if (GameDirector.I == null) return "no director";
            // A non-numeric argument makes int.Parse throw before the director is called.
            GameDirector.I.DebugEnding(int.Parse(k.Trim()));
            return "ending " + k;
        }

        public static string Kill(string k)
        {
            if (GameDirector.I == null) return "no director";
            GameDirector.I.DebugKill(int.Parse(k.Trim()));
            return "death " + k;
        }
    }
}
