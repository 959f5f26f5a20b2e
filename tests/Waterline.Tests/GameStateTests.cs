/*
 * Unit tests of GameState built directly, without booting the game: guest bookkeeping and fates,
 * set-once flags and used ids, cloning through JsonUtility, and the rain labels.
 */
using UnityEngine;
using Waterline;
using Xunit;

public class GameStateTests
{
    [Fact]
    public void GuestsKeepTheirFateAndCountAsHumanBelowStageThree()
    {
        var s = new GameState { night = 3 };
        s.AddGuest("Edith", 0);
        // A second AddGuest for a name already present changes nothing here: Edith keeps stage 0
        // and arrival night 3, and the count stays at two.
        s.AddGuest("Edith", 2);
        s.AddGuest("Dez", 3);
        Assert.Equal(2, s.guests.Count);
        Assert.Equal(0, s.GetGuest("Edith").stage);
        Assert.Equal(3, s.GetGuest("Edith").arrived);
        Assert.Equal(Fate.Guest, s.FateOf("Edith"));
        // Dez joined at stage 3, so only Edith counts as human.
        Assert.Equal(1, s.HumanGuests());

        s.RemoveGuest("Dez", Fate.Expelled);
        Assert.False(s.IsGuest("Dez"));
        Assert.Equal(Fate.Expelled, s.dez);
        Assert.Equal(Fate.Unknown, s.FateOf("Nobody"));
    }

    [Fact]
    public void FlagsAndUsedIdsAreSetOnce()
    {
        var s = new GameState();
        Assert.False(s.FlashlightUnlocked);
        s.Set("window1");
        s.Set("window1");
        s.Use("Fridge");
        s.Use("Fridge");
        Assert.Single(s.flags);
        Assert.Single(s.used);
        Assert.True(s.IsUsed("Fridge"));
        Assert.True(s.FlashlightUnlocked);
    }

    [Fact]
    public void CloneGoesThroughJsonAndSharesNothing()
    {
        // The quoted note checks that the JSON round trip escapes quotes, and a charge of 0.105 is
        // expected to read as 11 percent.
        var s = new GameState { night = 4, charge = 0.105f, power = false, morningNote = "WET \"FOOTSTEPS\"" };
        s.AddGuest("Walt", 1);
        s.RemoveGuest("Walt", Fate.Gone);
        s.AddGuest("Edith", 2);
        s.Set("call2");

        var c = s.Clone();
        Assert.Equal(JsonUtility.ToJson(s), JsonUtility.ToJson(c));
        Assert.Equal(Fate.Gone, c.walt);
        Assert.Equal(11, c.ChargePercent);
        // Changing the clone's guest and flags must leave the source untouched.
        c.GetGuest("Edith").stage = 3;
        c.Set("call4");
        Assert.Equal(2, s.GetGuest("Edith").stage);
        Assert.False(s.Has("call4"));
    }

    [Fact]
    public void RainLabelsRunFromAnHourToHalfAYear()
    {
        Assert.Equal("1 HOUR", GameState.RainLabel(1));
        Assert.Equal("6 MONTHS", GameState.RainLabel(6));
        Assert.Equal("6 MONTHS, 1 DAY", GameState.RainLabel(7));
    }
}
