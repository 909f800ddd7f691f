/*
 * Drives the game end to end, one test for each thing a player does. Each test builds a fresh Run,
 * feeds it key presses, stick values or typed text, advances frames, and then checks the labels on
 * screen, game fields read by their names as strings, and the state of the stub devices. Because
 * those fields are named in strings, renaming one in the game breaks these tests at run time, not
 * at compile time. Two tests instead start Player.dll as a separate process with a command-line
 * switch and inspect the file it writes. The stub input shows what a test sets only from the next
 * frame, so a value set with no frame run after it has not yet been seen.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using BigGustave;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>One test a job, through the game as the player starts it.</summary>
public class JobTests
{
    /// <summary>
    /// Menu rows in order: index 0 is PLAY and 4 is EXIT GAME, which the menuSel values below refer
    /// to.
    /// </summary>
    static readonly string[] MenuItems = { "PLAY", "HIGHSCORES", "ARCADE FX OFF", "FULLSCREEN OFF", "EXIT GAME" };

    [Fact]
    public void StartShowsTheMenuWithSpritesSoundsAndScoresReady()
    {
        var run = new Run();
        run.Frames();
        // The menu rows are labels 3 to 7. The last label is the controller notice, which shows
        // the no-controller text because no gamepad or joystick has been added.
        Assert.Equal(11, Run.Labels.Count);
        Assert.Equal(MenuItems, Run.Labels.Skip(3).Take(5));
        Assert.Contains("MOVE  W A S D / LEFT STICK      FIRE  ARROWS / RIGHT STICK", Run.Labels);
        Assert.Equal("NO CONTROLLER FOUND - PLUG ONE IN ANY TIME", Run.Labels[^1]);
        Assert.NotNull(Art.Grid);
        Assert.NotNull(Sfx.Split);
        // Index 9 is the last of the ten table slots, and with no saved scores it reads as dashes.
        Assert.Equal("---", run.Get<string[]>("hsNames")[9]);
    }

    [Fact]
    public void MenuMarkMovesWithWrapAndConfirmPicks()
    {
        var run = new Run();
        // The mark starts at 0, so up wraps it to 4. S then wraps it to 0, W takes it back to 4
        // and the down arrow to 0 again.
        run.Press(Run.Keys.upArrowKey);
        Assert.Equal(4, run.Get<int>("menuSel"));
        run.Press(Run.Keys.sKey);
        run.Press(Run.Keys.wKey);
        run.Press(Run.Keys.downArrowKey);
        Assert.Equal(0, run.Get<int>("menuSel"));
        // A held stick moves the mark too: over 13 frames it steps twice, from 0 to 2, not once a
        // frame.
        var pad = new Gamepad("Pad");
        InputSystem.AddDevice(pad);
        pad.leftStick.Set(new Vector2(0f, -1f));
        run.Frames(13);
        Assert.Equal(2, run.Get<int>("menuSel"));
        // The stick is centred before Space so the confirm lands on row 2, ARCADE FX, whose label
        // turns to ON.
        pad.leftStick.Set(Vector2.zero);
        run.Press(Run.Keys.spaceKey);
        Assert.Contains("ARCADE FX ON", Run.Labels);
    }

    [Fact]
    public void PlayBuildsWaveOneThenThePlayerAndTheHud()
    {
        var run = new Run();
        // Enter with the mark on row 0 starts play, and wave 1 is built at once, before the player
        // appears.
        run.Press(Run.Keys.enterKey);
        Assert.Equal(1, run.Get<int>("wave"));
        Assert.Contains(run.Ents, e => e.kind == Kind.Swarmer);
        // The player is still absent after 28 frames and present on the 29th.
        run.Frames(28);
        Assert.False(run.Get<bool>("playerAlive"));
        run.Frames();
        Assert.True(run.Get<bool>("playerAlive"));
        // In play the only labels are the HUD: points 0, wave 1 and the WAVE caption. A new game
        // comes with two extra lives.
        Assert.Equal(new[] { "0", "1", "WAVE" }, Run.Labels);
        Assert.Equal(2, run.Get<int>("extraLives"));
    }

    [Fact]
    public void HighscoresShowsTheTableAndConfirmReturns()
    {
        // A temporary prefs file of key=value lines, with entries split by '|', holds two saved
        // scores.
        string prefs = Path.GetTempFileName();
        File.WriteAllLines(prefs, new[] { "hs_names=ACE|BOB", "hs_values=9000|800" });
        var run = new Run(prefs);
        run.Press(Run.Keys.downArrowKey);
        run.Press(Run.Keys.enterKey);
        // From label 3 on, each name is paired with its score, and empty slots show as --- and 0.
        // The 23 labels are 3 others plus 20 for the ten pairs.
        Assert.Equal(new[] { "ACE", "9000", "BOB", "800", "---", "0" }, Run.Labels.Skip(3).Take(6));
        Assert.Equal(23, Run.Labels.Count);
        // Enter again leaves the table for the menu.
        run.Press(Run.Keys.enterKey);
        Assert.Contains("PLAY", Run.Labels);
    }

    [Fact]
    public void ArcadeFxTogglesItsLabel()
    {
        var run = new Run();
        // Down twice takes the mark from 0 to row 2, ARCADE FX, and each confirm flips its label.
        run.Press(Run.Keys.downArrowKey);
        run.Press(Run.Keys.downArrowKey);
        run.Press(Run.Keys.enterKey);
        Assert.Contains("ARCADE FX ON", Run.Labels);
        run.Press(Run.Keys.enterKey);
        Assert.Contains("ARCADE FX OFF", Run.Labels);
    }

    [Fact]
    public void FullscreenTogglesFromTheMenuAndF11Anywhere()
    {
        var run = new Run();
        // Up twice goes from 0 to 4 to 3, FULLSCREEN, and confirming it switches Screen to a
        // full-screen window.
        run.Press(Run.Keys.upArrowKey);
        run.Press(Run.Keys.upArrowKey);
        run.Press(Run.Keys.enterKey);
        Assert.Equal(FullScreenMode.FullScreenWindow, Screen.fullScreenMode);
        Assert.Contains("FULLSCREEN ON", Run.Labels);
        // Down twice takes the mark from 3 to 4 to 0, PLAY, before a game starts. F11 during play
        // then returns to windowed.
        run.Press(Run.Keys.downArrowKey);
        run.Press(Run.Keys.downArrowKey);
        run.Play();
        run.Press(Run.Keys.f11Key);
        Assert.Equal(FullScreenMode.Windowed, Screen.fullScreenMode);
    }

    [Fact]
    public void ExitGameQuits()
    {
        var run = new Run();
        // Up from 0 wraps to EXIT GAME. Press is expected to return false once confirming it has
        // made the game quit.
        run.Press(Run.Keys.upArrowKey);
        Assert.False(run.Press(Run.Keys.enterKey));
    }

    [Fact]
    public void MovingIsEightWayThreePixelsAStepInsideTheWalls()
    {
        var run = new Run();
        run.Play();
        // W and D together move up and right at once, three pixels a step on each axis. Ten steps
        // from x 512 give 542, and y drops 30 to 354.
        Run.Keys.wKey.Set(true);
        Run.Keys.dKey.Set(true);
        run.Frames(10);
        Assert.Equal((542f, 354f), (run.PlayerX, run.PlayerY));
        // 300 more steps would carry the player far past the walls, but it stops at x 1000 and y
        // 88.
        run.Frames(300);
        Assert.Equal((1000f, 88f), (run.PlayerX, run.PlayerY));
    }

    [Fact]
    public void FiringShootsOncePerTenStepsAndKills()
    {
        var run = new Run();
        run.Play();
        // A swarmer sits 40 pixels right of the player. Thirty steps with the right arrow held
        // give three shots, one per ten steps, and one kill worth 100.
        run.Add(Kind.Swarmer, run.PlayerX + 40, run.PlayerY);
        Run.Keys.rightArrowKey.Set(true);
        run.Frames(30);
        Assert.Equal(3, run.Get<int>("testShots"));
        Assert.Equal(1, run.Get<int>("testKills"));
        Assert.Equal(100, run.Get<int>("points"));
    }

    [Fact]
    public void ClearedWaveRunsTheTransitionAndBuildsTheNext()
    {
        var run = new Run();
        run.Play();
        // Marking every entity dead clears the wave. 22 steps later the transition runs with the
        // list emptied, and 120 steps after that wave 2 is built and the HUD shows 2.
        foreach (Ent e in run.Ents) e.dead = true;
        run.Frames(22);
        Assert.True(run.Get<bool>("transition"));
        Assert.Empty(run.Ents);
        run.Frames(120);
        Assert.Equal(2, run.Get<int>("wave"));
        Assert.Equal(new[] { "0", "2", "WAVE" }, Run.Labels);
    }

    [Fact]
    public void DeathRumblesThenRebuildsTheWaveAndBringsThePlayerBack()
    {
        var run = new Run();
        // A gamepad is connected so the rumble on death can be read from its low-frequency motor.
        var pad = new Gamepad("Pad");
        InputSystem.AddDevice(pad);
        run.Play();
        int swarmers = run.Ents.Count;
        run.Set("deadFlag", false);
        // A swarmer placed on the player kills it within one step. The motor reads 1, and 120
        // steps later it is off, a life is spent and the wave has been rebuilt.
        run.Add(Kind.Swarmer, run.PlayerX, run.PlayerY);
        run.Frames();
        Assert.False(run.Get<bool>("playerAlive"));
        Assert.Equal(1f, pad.lowFrequencyMotor);
        run.Frames(120);
        Assert.Equal(0f, pad.lowFrequencyMotor);
        Assert.Equal(1, run.Get<int>("extraLives"));
        Assert.Equal(swarmers + 1, run.Ents.Count(e => e.kind == Kind.Swarmer));
        Assert.Contains(run.Ents, e => e.x != 960);
        // 30 more steps bring the player back.
        run.Frames(30);
        Assert.True(run.Get<bool>("playerAlive"));

        // When the last swarmer falls while the player is down, the wave ends once the player is back.
        run.Set("graceAlarm", -1);
        run.Set("deadFlag", false);
        run.Add(Kind.Bolt, run.PlayerX, run.PlayerY);
        run.Frames();
        foreach (Ent e in run.Ents) e.dead = true;
        run.Frames(150);
        Assert.Equal((true, false), (run.Get<bool>("playerAlive"), run.Get<bool>("transition")));
        run.Frames(60);
        Assert.True(run.Get<bool>("transition"));
    }

    [Fact]
    public void EscapePausesAndResumesAndQGoesToTheMenu()
    {
        var run = new Run();
        run.Play();
        run.Set("deadFlag", false);
        // Escape pauses, and D held for five steps leaves x at its starting value of 512.
        run.Press(Run.Keys.escapeKey);
        Assert.Contains("PAUSED", Run.Labels);
        Run.Keys.dKey.Set(true);
        run.Frames(5);
        Assert.Equal(512f, run.PlayerX);
        Run.Keys.dKey.Set(false);
        run.Press(Run.Keys.escapeKey);
        Assert.DoesNotContain("PAUSED", Run.Labels);
        // Pausing again and pressing Q leaves for the menu, whose rows are back as labels 3 to 7.
        run.Press(Run.Keys.escapeKey);
        run.Press(Run.Keys.qKey);
        Assert.Equal(MenuItems, Run.Labels.Skip(3).Take(5));
    }

    [Fact]
    public void GameOverTakesInitialsAndTheNextRunShowsThem()
    {
        var run = new Run();
        run.Play();
        // 5000 points beat every slot of an empty table, so the score takes place 0.
        run.Set("points", 5000);
        run.Call("GameOver");
        // The initials prompt shows 120 steps on. Typed letters are stored upper case, so "ab1"
        // gives AB1 at the top of the table.
        run.Frames(120);
        Assert.Contains("ENTER YOUR INITIALS:", Run.Labels);
        foreach (char c in "ab1") Run.Keys.Type(c);
        run.Frames(30);
        Assert.Equal(0, run.Get<int>("goPlace"));
        Assert.Equal(new[] { "AB1", "5000" }, Run.Labels.Take(2));
        // Within 360 more steps the game returns to the menu.
        run.Frames(360);
        Assert.Contains("PLAY", Run.Labels);

        // A second Run on the same prefs file shows the score, so it was written to that file.
        var next = new Run(run.prefs);
        next.Press(Run.Keys.downArrowKey);
        next.Press(Run.Keys.enterKey);
        Assert.Equal(new[] { "AB1", "5000" }, Run.Labels.Skip(3).Take(2));
    }

    /// <summary>
    /// Runs Player.dll with the given arguments in a new, empty temporary folder, so relative
    /// output paths land there. Returns the exit code and that folder.
    /// </summary>
    static (int code, string dir) Player(string args)
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Player.dll") + "\" " + args)
        {
            WorkingDirectory = Directory.CreateDirectory(dir).FullName,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using Process p = Process.Start(start);
        // Stdin is closed at once and both output pipes are drained in the background. A child
        // that fills a redirected pipe no one reads blocks and would never exit.
        p.StandardInput.Close();
        p.StandardOutput.ReadToEndAsync();
        p.StandardError.ReadToEndAsync();
        // One minute at most: a player that does not quit on its own fails the test instead of
        // hanging it.
        Assert.True(p.WaitForExit(60000), "the player did not quit by itself");
        return (p.ExitCode, dir);
    }

    [Fact]
    public void SelfTestWritesAPassingReportAndQuits()
    {
        // The report lies at the relative path given, under the working folder. Its steps must run
        // move, act, hud, enemies in that order, and a failed step shows its detail text as the
        // message.
        var (code, dir) = Player("--self-test out/report.json");
        Assert.Equal(0, code);
        using JsonDocument report = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "out", "report.json")));
        var steps = report.RootElement.GetProperty("steps").EnumerateArray().ToList();
        Assert.Equal(new[] { "move", "act", "hud", "enemies" }, steps.Select(s => s.GetProperty("step").GetString()));
        Assert.All(steps, s => Assert.True(s.GetProperty("passed").GetBoolean(), s.GetProperty("detail").GetString()));
    }

    [Fact]
    public void ScreenshotWritesTheScreenAsPngAndQuits()
    {
        var (code, dir) = Player("--screenshot shot.png");
        Assert.Equal(0, code);
        // The PNG is read with BigGustave and must be 1024 by 768 with a black centre pixel.
        Png png = Png.Open(File.ReadAllBytes(Path.Combine(dir, "shot.png")));
        Assert.Equal((1024, 768), (png.Width, png.Height));
        Assert.Equal(new Pixel(0, 0, 0), png.GetPixel(512, 384));
    }

    [Fact]
    public void SfxHasThirteenClipsAndPlaysThroughTwelveSourcesInTurn()
    {
        var run = new Run();
        AudioClip[] clips = { Sfx.Footstep, Sfx.Shoot, Sfx.EnemyDeath, Sfx.Death, Sfx.BigScore, Sfx.Chatter1, Sfx.Chatter2,
                              Sfx.Crystal, Sfx.WaveClear, Sfx.Crushed, Sfx.Hit, Sfx.ExtraLife, Sfx.Split };
        // Every clip must hold at least one sample.
        Assert.All(clips, c => Assert.True(c.samples > 0));
        AudioSource[] sources = run.game.gameObject.GetComponents<AudioSource>();
        Assert.Equal(12, sources.Length);
        // Thirteen plays pass 1 to 13 as the second argument over twelve sources in turn. The
        // thirteenth lands on the source the first used, so the pitches left are 2 to 13.
        for (int i = 1; i <= 13; i++) Sfx.Play(Sfx.Hit, i);
        Assert.Equal(Enumerable.Range(2, 12), sources.Select(s => (int)s.pitch).OrderBy(p => p));
    }

    [Fact]
    public void InputNamesTheControllerAndRumblesGamepads()
    {
        var run = new Run();
        // A joystick's display name shows upper case after a frame, and a gamepad added later
        // takes over the notice.
        InputSystem.AddDevice(new Joystick("Stick One", false, true));
        run.Frames();
        Assert.Equal("CONTROLLER: STICK ONE", Run.Labels[^1]);
        var pad = new Gamepad("Pad Two");
        InputSystem.AddDevice(pad);
        run.Frames();
        Assert.Equal("CONTROLLER: PAD TWO", Run.Labels[^1]);
        // Rumble drives both motors of the gamepad at the same strength.
        GameInput.Rumble(0.5f);
        Assert.Equal((0.5f, 0.5f), (pad.lowFrequencyMotor, pad.highFrequencyMotor));
    }

    [Fact]
    public void ArtBuildsEverySpriteAtOnePixelScale()
    {
        new Run();
        // The player sprite is 13 by 15 pixels at 12 pixels a unit.
        Assert.Equal((13f, 15f, 12f), (Art.Player.rect.width, Art.Player.rect.height, Art.Player.pixelsPerUnit));
        Assert.Equal(4, Art.Pylons.Length);
        Color32 corner = Art.Grid.texture.GetPixels32()[0];
        Assert.Equal((18, 26, 60), (corner.r, corner.g, corner.b));
    }

    [Fact]
    public void SendToBackOnlyWarnsOffWindows()
    {
        // Console.Error is swapped for a buffer and restored in finally, so a throw still leaves
        // later tests writing to the real stream. The test expects to run off Windows, where the
        // warning must start the output.
        var error = new StringWriter();
        TextWriter was = Console.Error;
        Console.SetError(error);
        try { WindowUtil.SendToBack(); }
        finally { Console.SetError(was); }
        Assert.StartsWith("Warning: SendToBack failed:", error.ToString());
    }
}
