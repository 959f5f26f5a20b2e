/*
 * End-to-end tests that boot the game through Game.Start, drive it with Player.Do text commands
 * and read back the screen text, menu options, info line and the game's static instances. Waits
 * are in game seconds run by the player loop, so what a test sees depends on how much time it lets
 * pass. The tests share static state, and the assembly runs them one at a time.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Waterline;
using Xunit;

public class GameTests
{
    [Fact]
    public void BootsToTheTitleAndNewGameStartsNightOne()
    {
        Game.Start();
        Assert.Contains("NEW GAME", Player.Do("screen"));
        Assert.Equal("NEW GAME | LANGUAGE: ENGLISH | QUIT", Player.Do("options"));
        Player.Do("choose 1");
        Player.Do("wait 5");
        string info = Player.Do("info");
        Assert.Contains("inGame=True", info);
        Assert.Contains("\"night\":1", info);
        Assert.Contains("IT HAS BEEN RAINING: 1 HOUR", Player.Do("screen"));
    }

    [Fact]
    public void ARestartedGameDrivesOnlyItsOwnRain()
    {
        Game.Start();
        Game.Start();
        // Each boot kills what the last one left in the world, so four rain materials after two
        // starts means the second start did not add to the first's.
        Assert.Equal(4, WorldSetup.rainMats.Count);
    }

    [Fact]
    public void EscapePausesTheGameAndEnterResumesIt()
    {
        Game.Start();
        Player.Do("choose 1");
        Player.Do("wait 5");
        Player.Do("key escape");
        Player.Do("wait 1");
        Assert.Equal("RESUME | CONTROLS | LANGUAGE: ENGLISH | RESTART NIGHT | QUIT TO TITLE | QUIT GAME", Player.Do("options"));
        // At time scale 0 each frame's deltaTime is zero, so game time stands still while unscaled
        // time goes on.
        Assert.Equal(0f, UnityEngine.Time.timeScale);
        Player.Do("key enter");
        Player.Do("wait 1");
        Assert.Equal(1f, UnityEngine.Time.timeScale);
        Assert.Contains("inGame=True menu=False", Player.Do("info"));
    }

    [Fact]
    public void HeldKeysWalkThePlayerAndTheMouseTurnsIt()
    {
        Game.Start();
        Player.Do("choose 1");
        Player.Do("wait 5");
        var pc = PlayerController.I;
        float z = pc.transform.position.z;
        Player.Do("hold w 1");
        // Holding the key for one second at walkSpeed per second should move the player about
        // walkSpeed along z, checked to one decimal place.
        Assert.Equal(pc.walkSpeed, pc.transform.position.z - z, 1);
        Player.Do("mouse 100 0");
        // The mouse move is read for one frame only, so the yaw turns by 100 times the
        // sensitivity.
        Assert.Equal(100 * pc.sensitivity, pc.Yaw, 3);
    }

    [Fact]
    public void TheCharacterViewersStatusIsOnScreen()
    {
        Game.Start();
        Player.Do("charview 1");
        Player.Do("wait 0.1");
        Assert.Contains("DEBUG Edith", Player.Do("screen"));
    }

    [Fact]
    public void TheRadioPlaysItsStationUnlessSwitchedOffWhileWarmingUp()
    {
        Game.Start();
        Player.Do("choose 1");
        Player.Do("wait 5");
        Player.Do("night 2");
        Player.Do("wait 20");
        // The test builds its own Radio spot with that id, so that use Radio has something to act
        // on.
        new UnityEngine.GameObject("Radio").AddComponent<Spot>().id = "Radio";
        Assert.Equal("used Radio", Player.Do("use Radio"));
        // Used again within two seconds, the radio is switched off while warming up, so no radio2
        // flag is set and no caption shows.
        Player.Do("use Radio");
        Player.Do("wait 2");
        Assert.False(GameDirector.I.state.Has("radio2"));
        Assert.DoesNotContain("RADIO: ", Player.Do("screen"));
        Player.Do("use Radio");
        Player.Do("wait 2");
        Assert.True(GameDirector.I.state.Has("radio2"));
        Assert.Contains("RADIO: ...City Hall asks residents to stay home.", Player.Do("screen"));
    }

    [Fact]
    public void ADeathPlaysToItsEndCard()
    {
        Game.Start();
        Assert.Equal("death 1", Player.Do("kill 1"));
        Player.Do("wait 5");
        // The red edge's texture is taken five seconds into the death, before the end card.
        var edge = KillFx.I.GetComponentInChildren<UnityEngine.UI.RawImage>().texture;
        Assert.True(Game.Shows("IT WASN'T HER.", 40));
        Assert.Contains("NIGHT 5 BEGINS AGAIN.", Player.Do("screen"));
        // The red edge made for the kill goes with it.
        Assert.True(edge == null);
    }

    [Fact]
    public void TheDoorGivingWayPlaysToItsEndCard()
    {
        Game.Start();
        Player.Do("kill 3");
        Assert.True(Game.Shows("THE DOOR GAVE WAY.", 40));
        Assert.Equal(0, GameDirector.I.state.door);
    }

    [Fact]
    public void AnEndingPlaysToItsEndCard()
    {
        Game.Start();
        Assert.Equal("ending 5", Player.Do("play 5"));
        Player.Do("wait 3");
        var fog = UnityEngine.RenderSettings.fogColor;
        int skyId = UnityEngine.Shader.PropertyToID("_WL_AmbientSky");
        var sky = UnityEngine.Shader.GetGlobalColor(skyId);
        // Under the water, then out of it: the room's fog is its own again.
        Player.Do("wait 53");
        Assert.NotEqual(fog, UnityEngine.RenderSettings.fogColor);
        // Teleporting out of the water and letting a frame pass must put the fog back to the
        // colour taken at three seconds.
        Player.Do("teleport 10,0.05,0");
        Player.Do("wait 1");
        Assert.Equal(fog, UnityEngine.RenderSettings.fogColor);
        // A tide begun over the glowing one still leaves the room's ambient as it was,
        // and the glowing one's pool and its texture go.
        var pool = TideFx.I.transform.Find("TidePool");
        var poolMesh = pool.GetComponent<UnityEngine.MeshFilter>().sharedMesh;
        var poolTex = pool.GetComponent<UnityEngine.MeshRenderer>().sharedMaterial.GetTexture("_BaseMap");
        TideFx.Begin(false);
        Assert.True(Game.Shows("Thank you for playing.", 120));
        Assert.Equal(sky, UnityEngine.Shader.GetGlobalColor(skyId));
        Assert.True(poolMesh == null && poolTex == null);
    }

    [Fact]
    public void EndingTwoRunsThroughTheBoatEpilogue()
    {
        Game.Start();
        Player.Do("play 2");
        // Game.Shows polls the screen every half second of game time, so a limit of 90 allows up
        // to 180 checks before it fails.
        Assert.True(Game.Shows("2. \"No. Nobody.\"", 90));
        Player.Do("choose 1");
        Assert.True(Game.Shows("Thank you for playing.", 90));
    }

    [Fact]
    public void AReelSceneRecordsItsTakeAndWritesItsCues()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ReelCapture.FlagPath));
        // The flag file at ReelCapture.FlagPath turns recording on, and the finally below deletes
        // it even when an assertion fails, so later tests start without it.
        File.WriteAllText(ReelCapture.FlagPath, "1");
        try
        {
            Game.Start();
            Assert.Equal("started door", Player.Do("reelscene door"));
            Player.Do("wait 5");
            // dt 0.0333 is a frame time of 1/30 s, which the player loop uses when
            // Time.captureFramerate is 30 instead of its 1/60 s default.
            Assert.Matches(@"^rec \d+ \| door running .* dt 0\.0333$", Player.Do("reelstatus"));
            Player.Do("wait 30");
            Assert.Equal("door done", ReelCapture.SceneState);
            Assert.True(File.Exists(ReelCapture.I.LastPath));
            string cues = File.ReadAllText(Path.ChangeExtension(ReelCapture.I.LastPath, ".json"));
            int frames = int.Parse(Regex.Match(cues, "\"frames\":(\\d+)").Groups[1].Value);
            // The end mark sits on the last frame, and its time is frames/30 written with three
            // invariant decimals, so 900 frames give t 30.000.
            Assert.Contains("{\"f\":" + frames + ",\"t\":" + (frames / 30f).ToString("0.000", CultureInfo.InvariantCulture) + ",\"k\":\"mark\",\"v\":\"end\"}", cues);
            Assert.Contains("\"k\":\"mark\",\"v\":\"knock\"", cues);
            Assert.Contains("Daddy, please. It's cold out here.\"}", cues);
        }
        finally { File.Delete(ReelCapture.FlagPath); }
    }

    [Fact]
    public void TheHudIsBuiltAndShowsASoundsCaption()
    {
        Game.Start();
        Assert.NotNull(Hud.I.pixel);
        Player.Do("night 2");
        Assert.True(Game.Shows("[THE PHONE IS RINGING]", 40));
        // Night 2's status line reads one day of rain, power on and floor 10.
        Assert.Contains("IT HAS BEEN RAINING: 1 DAY   POWER: ON   FLOOR 10", Player.Do("screen"));
    }
}
