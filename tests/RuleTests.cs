/*
 * Checks single rules of the game one at a time: box overlap, alarm countdown, wave make-up,
 * spawning, shots, pickups and scoring, extra lives, game over, the high-score table and its
 * loading, input reading, sprite building and sound generation. Most tests build a Run and reach
 * into the game directly. They set fields by name, add entities at chosen spots, and call methods
 * such as EntTick, Flush or CreateNewWave by name, so one step can be checked without playing up
 * to it. Static helpers on Game and Sfx are called through Run.Call with a null target. Values set
 * on stub controls show only from the next frame, so some checks run a frame before reading.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Xunit;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void BoxesThatShareOnlyAnEdgeOrHaveSwappedEdgesDoNotHit()
    {
        // At moves the offsets to a position: -2..2 and -3..3 around (10, 5) give left 8, top 2,
        // right 12 and bottom 8.
        Box a = new Box(-2, -3, 2, 3).At(10, 5);
        Assert.Equal((8f, 2f, 12f, 8f), (a.l, a.t, a.r, a.b));
        // Touching along x 12 is no hit, so overlap must be strict, while 0.1 of overlap on each
        // axis is a hit.
        Assert.False(a.Hits(new Box(12, 2, 16, 8)));
        Assert.True(a.Hits(new Box(11.9f, 7.9f, 16, 12)));
        // A box whose left lies past its right and top past its bottom hits nothing, even over the
        // same area.
        Assert.False(new Box(12, 8, 8, 2).Hits(a));
    }

    [Fact]
    public void AnAlarmFiresOnTheCallThatReachesZeroThenStaysOff()
    {
        // The alarm sits in an object array because Dec takes it by reference, and reflection
        // writes the changed value back into the array.
        object[] alarm = { 3 };
        // Four calls count 3 down to 2, 1, 0 and -1. Only the call that reaches 0 fires, and at -1
        // the alarm is off and stays there.
        bool[] fired = Enumerable.Range(0, 4).Select(_ => (bool)Run.Call(typeof(Game), null, "Dec", alarm)).ToArray();
        Assert.Equal(new[] { false, false, true, false }, fired);
        Assert.Equal(-1, alarm[0]);
    }

    /// <summary>
    /// The kinds follow the order of the count ranges in each InlineData string.
    /// </summary>
    static readonly Kind[] WaveKinds = { Kind.Swarmer, Kind.Brute, Kind.Hive, Kind.Splitter, Kind.Sniper, Kind.Pylon, Kind.Crystal };

    /// <summary>
    /// Each string gives min-max per kind, and 0-0 means the kind is absent: wave 1 has no hives,
    /// splitters or snipers.
    /// </summary>
    [Theory]
    [InlineData(1, "12-22 3-4 0-0 0-0 0-0 10-20 2-3")]
    [InlineData(4, "12-22 3-4 3-6 0-0 0-0 10-20 2-3")]
    [InlineData(7, "14-24 4-5 0-0 5-8 0-0 11-21 2-4")]
    [InlineData(10, "10-16 0-0 2-4 0-0 8-12 12-22 7-11")]
    public void TheWaveNumberSetsTheTypeAndCounts(int wave, string counts)
    {
        var run = new Run();
        // CreateNewWave builds the wave after the stored one, so wave - 1 is set first.
        run.Set("wave", wave - 1);
        run.Call("CreateNewWave");
        string[] ranges = counts.Split(' ');
        for (int i = 0; i < WaveKinds.Length; i++)
        {
            int[] r = ranges[i].Split('-').Select(int.Parse).ToArray();
            // Snipers placed near the centre are dropped.
            Assert.InRange(run.Ents.Count(e => e.kind == WaveKinds[i]), WaveKinds[i] == Kind.Sniper ? r[0] / 2 : r[0], r[1]);
        }
    }

    [Fact]
    public void HivesSplittersSnipersAndMinisSpawnWhereTheyStandWhenTheirTimerRunsOut()
    {
        var run = new Run();
        run.Set("deadFlag", false);
        // Each parent is made ready at once: no spawn animation, active, and its spawning alarm
        // set to 1, which one tick takes to 0 and fires. Hives and splitters use alarm1, the
        // others alarm0.
        foreach (var (parent, child) in new[] { (Kind.Hive, Kind.Sniper), (Kind.Splitter, Kind.Mini), (Kind.Sniper, Kind.Bolt), (Kind.Mini, Kind.Shell) })
        {
            Ent e = run.Add(parent, 200, 200);
            e.spawnAnim = 0;
            e.active = true;
            if (parent == Kind.Hive || parent == Kind.Splitter) e.alarm1 = 1;
            else e.alarm0 = 1;
            run.Call("EntTick", e);
            // The child is looked for only after Flush, since the test expects spawns to reach
            // Ents then.
            run.Call("Flush");
            Assert.Contains(run.Ents, c => c.kind == child && c.x == 200 && c.y == 200);
        }
    }

    [Fact]
    public void ShellsBounceOffWallsOneFasterThenWaitFourSteps()
    {
        var run = new Run();
        // A shell at x 27 heading left at 3 meets the left wall within one tick. It comes back at
        // 4, one faster, and waits four steps.
        Ent shell = run.Add(Kind.Shell, 27, 300);
        shell.life = 1;
        shell.vx = -3;
        shell.vy = 0;
        run.Call("EntTick", shell);
        Assert.Equal((4f, 0f, 4), (shell.vx, shell.vy, shell.cool));
    }

    [Fact]
    public void ShotsHitEachKindInItsOwnWay()
    {
        var run = new Run();
        run.Play();
        Run.Keys.rightArrowKey.Set(true);
        // Targets go 60 pixels right of the player, in the line of fire of the held right arrow.
        float x = run.PlayerX + 60, y = run.PlayerY;
        Ent brute = run.Add(Kind.Brute, x, y);
        run.Frames();
        // One shot takes a brute's hp to 3 and shoves it 4 pixels away from the player.
        Assert.Equal((3, x + 4), (brute.hp, brute.x));
        run.Frames(40);
        Assert.True(brute.dead);
        // The brute's kill pays 300.
        Assert.Equal(300, run.Get<int>("points"));

        run.Add(Kind.Splitter, x, y);
        run.Frames(10);
        // A splitter pays 1000 and splits into two minis, 48 above and 48 below it.
        Assert.Equal(1300, run.Get<int>("points"));
        Assert.Equal(new[] { y - 48, y + 48 }, run.Ents.Where(e => e.kind == Kind.Mini).Select(e => e.y).OrderBy(v => v));

        Ent pylon = run.Add(Kind.Pylon, x, y);
        run.Frames(10);
        // A shot pylon starts dying instead of vanishing, and it is gone from the list 12 steps
        // later.
        Assert.InRange(pylon.dying, 1, 11);
        run.Frames(12);
        Assert.DoesNotContain(pylon, run.Ents);

        // A shot bolt is destroyed and pays nothing.
        Ent bolt = run.Add(Kind.Bolt, x, y);
        run.Frames(10);
        Assert.True(bolt.dead);
        Assert.Equal(1300, run.Get<int>("points"));

        // Beside the top wall the outer mini lands inside it, not beyond.
        run.Set("playerY", 88f);
        run.Add(Kind.Splitter, x, 88);
        run.Frames(10);
        // At y 88 the outer mini would land at 40 but lands at 96, while the inner one is at 136 =
        // 88 + 48. The y < 200 filter leaves out the minis of the first split, which lie far
        // lower.
        Assert.Equal(new[] { 96f, 136f }, run.Ents.Where(e => e.kind == Kind.Mini && e.y < 200).Select(e => e.y).OrderBy(v => v));
    }

    [Fact]
    public void CrystalsPayMoreEachUntilTheNextWaveAndBrutesCrushThemIntoMarkers()
    {
        var run = new Run();
        run.Play();
        // Two crystals in one wave pay 1000 and then 2000. CreateNewWave resets the rate, so the
        // next crystal pays 1000 again.
        run.Add(Kind.Crystal, run.PlayerX, run.PlayerY);
        run.Frames();
        run.Add(Kind.Crystal, run.PlayerX, run.PlayerY);
        run.Frames();
        Assert.Equal(3000, run.Get<int>("points"));
        run.Call("CreateNewWave");
        // The new wave's entities are killed off so none of them interferes with the pickup.
        foreach (Ent e in run.Ents) e.dead = true;
        run.Add(Kind.Crystal, run.PlayerX, run.PlayerY);
        run.Frames();
        Assert.Equal(4000, run.Get<int>("points"));

        // A brute on a crystal destroys it and leaves a marker, paying nothing.
        run.Add(Kind.Brute, 300, 300);
        Ent crushed = run.Add(Kind.Crystal, 300, 300);
        run.Frames();
        Assert.True(crushed.dead);
        Assert.Contains(run.Ents, e => e.kind == Kind.Marker);
        Assert.Equal(4000, run.Get<int>("points"));
    }

    [Fact]
    public void AnExtraLifeComesAtEachMultipleOf25000OneAStep()
    {
        var run = new Run();
        run.Play();
        // 24999 is one short of the first multiple, so the lives stay at two. 100000 spans four
        // multiples, granted one a step: 2 becomes 5 in three steps, then only 6, since the fourth
        // is the last.
        run.Set("points", 24999);
        run.Frames();
        Assert.Equal(2, run.Get<int>("extraLives"));
        run.Set("points", 100000);
        run.Frames(3);
        Assert.Equal(5, run.Get<int>("extraLives"));
        run.Frames(2);
        Assert.Equal(6, run.Get<int>("extraLives"));
    }

    [Fact]
    public void DeathWithNoLifeLeftCannotBePausedAndEndsTheGameThenTheMenuAfterThreeSeconds()
    {
        var run = new Run();
        run.Play();
        // With no life left, one step onto a bolt ends the game, and Escape then does not pause.
        run.Set("extraLives", 0);
        run.Set("deadFlag", false);
        run.Add(Kind.Bolt, run.PlayerX, run.PlayerY);
        run.Frames();
        run.Press(Run.Keys.escapeKey);
        Assert.False(run.Get<bool>("paused"));
        // GAME OVER alone shows up to step 298 after the death (1 + 118 + 179), and the menu
        // appears on step 299.
        run.Frames(118);
        Assert.Equal(new[] { "GAME OVER" }, Run.Labels);
        run.Frames(179);
        Assert.Equal(new[] { "GAME OVER" }, Run.Labels);
        run.Frames();
        Assert.Contains("PLAY", Run.Labels);
    }

    [Fact]
    public void InitialsTakeAPadLetterOrTypedLettersAndDigitsUpToThreeAndBackspace()
    {
        var run = new Run();
        var pad = new Gamepad("Pad");
        InputSystem.AddDevice(pad);
        run.Play();
        // 10 points earns a place in an empty table.
        run.Set("points", 10);
        run.Call("GameOver");
        run.Frames(120);
        // The stick held up for one step gives B as the first letter, and the south button takes
        // it.
        pad.leftStick.Set(new Vector2(0f, 1f));
        run.Frames();
        pad.leftStick.Set(Vector2.zero);
        run.Press(pad.buttonSouth);
        // Of the typed characters, a is taken, ! is refused, c fills the third place and d finds
        // no room, giving BAC.
        foreach (char c in "a!cd") Run.Keys.Type(c);
        run.Frames();
        Assert.Equal("BAC", run.Get<string>("initials"));
        run.Press(Run.Keys.backspaceKey);
        Assert.Equal("BA", run.Get<string>("initials"));
        // Backspace after the third character waits for the next one before saving.
        run.Frames(30);
        Run.Keys.Type('e');
        run.Frames(31);
        Assert.Equal("BAE", run.Get<string[]>("hsNames")[run.Get<int>("goPlace")]);
    }

    [Fact]
    public void HighScoresGoBelowEqualOnesAndTheTenthDrops()
    {
        string prefs = Path.GetTempFileName();
        // Ten full entries, scored 100 down to 10.
        File.WriteAllLines(prefs, new[] { "hs_names=A|B|C|D|E|F|G|H|I|J", "hs_values=100|90|80|70|60|50|40|30|20|10" });
        var run = new Run(prefs);
        // A score equal to the tenth does not qualify.
        Assert.False((bool)run.Call("IsHighScore", 10));
        Assert.Equal(2, run.Call("AddHighScore", "NEW", 90));
        Assert.Equal(new[] { "A", "B", "NEW", "C", "D", "E", "F", "G", "H", "I" }, run.Get<string[]>("hsNames"));
        Assert.Equal(20, run.Get<int[]>("hsValues")[9]);
        // -1 means no place was given.
        Assert.Equal(-1, run.Call("AddHighScore", "LOW", 20));
    }

    [Fact]
    public void MissingOrUnreadableScoresLoadAsDashesAndZero()
    {
        string prefs = Path.GetTempFileName();
        // An empty name loads as --- and an unreadable value such as x as 0, and the slots past
        // the stored lists load the same way.
        File.WriteAllLines(prefs, new[] { "hs_names=AA||CC", "hs_values=5|x" });
        var run = new Run(prefs);
        Assert.Equal(new[] { "AA", "---", "CC", "---" }, run.Get<string[]>("hsNames").Take(4));
        Assert.Equal(new[] { 5, 0, 0, 0 }, run.Get<int[]>("hsValues").Take(4));
    }

    [Fact]
    public void SticksMustPassTheDeadZoneAndADiagonalGivesTwoDirections()
    {
        new Run();
        var pad = new Gamepad("Pad");
        InputSystem.AddDevice(pad);
        // 0.4 does not pass the dead zone but -0.41 does, so the edge lies between them. Negative
        // y reads as down.
        pad.leftStick.Set(new Vector2(0.4f, -0.41f));
        GameInput.Dirs move = GameInput.Move();
        Assert.Equal((false, true), (move.right, move.down));
        // A diagonal of 0.707 on each axis passes on both.
        pad.rightStick.Set(new Vector2(0.707f, 0.707f));
        GameInput.Dirs fire = GameInput.Fire();
        Assert.True(fire.up && fire.right);
    }

    [Fact]
    public void JoystickAxesReadFromTheirFirstValueAndAHatMoves()
    {
        var run = new Run();
        var js = new Joystick("Js", true, false, "z", "rz");
        InputSystem.AddDevice(js);
        // The first read of z at 0.5 and rz at 0.2 counts as rest, so nothing fires.
        AxisControl z = js.TryGetChildControl<AxisControl>("z"), rz = js.TryGetChildControl<AxisControl>("rz");
        z.Set(0.5f);
        rz.Set(0.2f);
        Assert.False(GameInput.Fire().Any);
        // z rests at the centre of 0..1; rz is read from where it rested.
        z.Set(0.75f);
        rz.Set(-0.3f);
        GameInput.Dirs fire = GameInput.Fire();
        // z at 0.75 is a quarter right of its centre. rz at -0.3 is 0.5 below where it rested and
        // reads as up.
        Assert.Equal((true, true), (fire.right, fire.up));
        js.hatswitch.up.Set(true);
        // The hat's up is a button, so it shows only after a frame.
        run.Frames();
        Assert.True(GameInput.Move().up);
    }

    [Fact]
    public void ZAndRzWinOverRxAndRyOnlyWhenBothAreThere()
    {
        new Run();
        var both = new Joystick("Both", false, false, "z", "rz", "rx", "ry");
        InputSystem.AddDevice(both);
        // Each new joystick is read once before an axis is moved, so its rest values are taken at
        // zero.
        GameInput.Fire();
        // With z and rz both present, rx is not read.
        both.TryGetChildControl<AxisControl>("rx").Set(1f);
        Assert.False(GameInput.Fire().Any);
        var noRz = new Joystick("No rz", false, false, "z", "rx", "ry");
        InputSystem.AddDevice(noRz);
        GameInput.Fire();
        // Without rz, firing falls back to rx and ry, and rx at 1 reads as right.
        noRz.TryGetChildControl<AxisControl>("rx").Set(1f);
        Assert.True(GameInput.Fire().right);
    }

    [Fact]
    public void ScriptedModeReadsOnlyTheScriptAndConfirmsOnce()
    {
        var run = new Run();
        // A is held and seen after a frame, yet once scripted mode is on it must not reach Move.
        Run.Keys.aKey.Set(true);
        run.Frames();
        GameInput.Scripted = true;
        GameInput.ScriptMove = new Vector2(0.5f, 0f);
        GameInput.ScriptFire = new Vector2(0.2f, 0.1f);
        GameInput.ScriptConfirm = true;
        Assert.Equal((true, false), (GameInput.Move().right, GameInput.Move().left));
        GameInput.Dirs fire = GameInput.Fire();
        Assert.True(fire.right && fire.up);
        // A scripted confirm is taken once, so the second call sees false.
        Assert.Equal((true, false), (GameInput.ConfirmPressed(), GameInput.ConfirmPressed()));
        // 0.05 on each axis lies under the threshold that 0.2 and 0.1 passed.
        GameInput.ScriptFire = new Vector2(0.05f, 0.05f);
        Assert.False(GameInput.Fire().Any);
    }

    [Fact]
    public void MakeFlipsRowsPadsOrCutsThemToTheFirstAndLeavesUnknownLettersClear()
    {
        // The first row sets the width, 3. The row "r" is padded to that width and "Kxgg" is cut
        // to it. Rows are flipped, so pixels 0..2 come from Kxg, 3..5 from r and 6..8 from cw. The
        // x, the padding and the dot are clear.
        Sprite s = Art.Make("t", new[] { "cw.", "r", "Kxgg" });
        Color32[] px = s.texture.GetPixels32();
        Assert.Equal((3, 3), (s.texture.width, s.texture.height));
        Assert.Equal(new byte[] { 255, 0, 255, 255, 0, 0, 255, 255, 0 }, px.Select(p => p.a));
        // K, r and c give these channel values at pixels 0, 3 and 6.
        Assert.Equal((20, 255, 230), (px[0].r, px[3].r, px[6].g));
    }

    [Fact]
    public void ClipsLastTheirDurationAndAMixIsClampedAndAsLongAsTheLongerClip()
    {
        new Run();
        // BigScore is four times the length of Shoot.
        Assert.Equal(3087, Sfx.Shoot.samples);
        Assert.Equal(4 * 3087, Sfx.BigScore.samples);
        Assert.Equal(70560, Sfx.Death.samples);
        AudioClip Sweep(float duration) => (AudioClip)Run.Call(typeof(Sfx), null, "Sweep", "s", 440f, 440f, duration, 0, 0.9f);
        // A zero duration still gives one sample.
        Assert.Equal(1, Sweep(0f).samples);
        AudioClip longer = Sweep(0.2f);
        // A mix of a shorter and a longer sweep is as long as the longer one. Its values are
        // clamped and reach exactly -1 and 1.
        var mix = (AudioClip)Run.Call(typeof(Sfx), null, "Mix", "m", Sweep(0.1f), longer);
        var d = new float[mix.samples];
        mix.GetData(d, 0);
        Assert.Equal(longer.samples, d.Length);
        Assert.Equal((-1f, 1f), (d.Min(), d.Max()));
    }
}
