/*
 * One test runs the built player in separate processes to check that the title menu's language
 * entry cycles and survives a restart through the prefs file. The other calls Loc directly to
 * check plural holes and Russian translation.
 */
using System;
using System.Diagnostics;
using System.IO;
using Waterline;
using Xunit;

public class LanguageTests
{
    // Runs the player as a user does, in a process of its own over the given saved prefs; gives back what it printed.
    static string Play(string prefs, string input)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Player.dll"))
        { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["WATERLINE_PREFS"] = prefs;
        using var p = Process.Start(start);
        // Standard error is read and dropped in the background, so a full error pipe cannot stall
        // the child while standard output is read to its end.
        p.ErrorDataReceived += (_, _) => {};
        p.BeginErrorReadLine();
        p.StandardInput.Write(input);
        p.StandardInput.Close();
        string said = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return said;
    }

    [Fact]
    public void TheTitleMenusLanguageEntryCyclesAndIsKeptForTheNextStart()
    {
        string prefs = Path.Combine(Path.GetTempPath(), "waterline-test-" + Guid.NewGuid() + ".json");
        // The output is split on each choose 2 echo, so menus[1], [2] and [3] hold the screens
        // after one, two and three presses. The language runs English, Russian, Ukrainian,
        // English, and a fourth press leaves Russian for the second run to load.
        string[] menus = Play(prefs, "wait 8\nchoose 2\nwait 2\nscreen\nchoose 2\nwait 2\nscreen\nchoose 2\nwait 2\nscreen\nchoose 2\nwait 2\n").Split("choice 2");
        Assert.Contains("НОВАЯ ИГРА\n- ЯЗЫК: РУССКИЙ -\nВЫХОД", menus[1]);
        Assert.Contains("НОВА ГРА\n- МОВА: УКРАЇНСЬКА -\nВИХІД", menus[2]);
        Assert.Contains("NEW GAME\n- LANGUAGE: ENGLISH -\nQUIT", menus[3]);
        Assert.Contains("- НОВАЯ ИГРА -\nЯЗЫК: РУССКИЙ", Play(prefs, "wait 8\nscreen\n"));
    }

    [Fact]
    public void PluralHolesTakeTheFormForTheNumber()
    {
        const string line = "{0} {0|THING|THINGS} BEFORE DARK";
        Assert.Equal("1 THING BEFORE DARK", Loc.F(line, 1));
        Assert.Equal("0 THINGS BEFORE DARK", Loc.F(line, 0));
        Loc.Set(Loc.Lang.Ru, false);
        try
        {
            Assert.Equal("1 ДЕЛО ДО ТЕМНОТЫ", Loc.F(line, 1));
            Assert.Equal("3 ДЕЛА ДО ТЕМНОТЫ", Loc.F(line, 3));
            // Russian uses the few form for 2 to 4 and the many form for 11 to 14, so 12 gets ДЕЛ
            // while 21, ending in 1, gets ДЕЛО.
            Assert.Equal("12 ДЕЛ ДО ТЕМНОТЫ", Loc.F(line, 12));
            Assert.Equal("21 ДЕЛО ДО ТЕМНОТЫ", Loc.F(line, 21));
            Assert.Equal("2 ДЕЛА ДО ТЕМНОТЫ", Loc.T("2 THINGS BEFORE DARK"));
            Assert.Equal("ДОЖДЬ ИДЁТ УЖЕ: 3 МЕСЯЦА", Loc.F("IT HAS BEEN RAINING: {0}", GameState.RainLabel(5)));
            // A line with no translation comes back unchanged, and the finally restores English
            // for the tests that follow.
            Assert.Equal("A LINE WITH NO TRANSLATION", Loc.T("A LINE WITH NO TRANSLATION"));
        }
        finally { Loc.Set(Loc.Lang.En, false); }
    }
}
