/*
 * Runs the whole game from one self-created MonoBehaviour. Update feeds a fixed 60-step-per-second
 * loop (Tick) and then copies room-space state onto GameObjects in SyncVisuals, while OnGUI draws
 * all text and HUD. Tick dispatches on three states: Menu, Playing and GameOver. During play,
 * world objects are plain Ent, Shot and Particle records in room pixels with y pointing down. New
 * entities wait in a pending list until a Flush, and dead ones leave in Cleanup, so loops over
 * ents can spawn without changing the list they walk. Wave flow runs on countdown fields stepped
 * by Dec, with deadFlag freezing enemies and shielding the player between lives and waves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Twin-stick arena shooter. Game logic runs at a fixed 60 steps per second;
/// visuals are synced once per displayed frame.
/// </summary>
public class Game : MonoBehaviour
{
    /// <summary>
    /// At 32 room px per unit the room is 32×24 world units, the area Update fits the camera to.
    /// </summary>
    public const int RoomW = 1024;
    public const int RoomH = 768;
    /// <summary>
    /// Logic steps per second; also used directly as a 60-step duration.
    /// </summary>
    public const int Fps = 60;

    private const float CX = 512f;          // room centre x
    private const float CY = 384f;          // room centre y
    private const float PxPerUnit = 32f;    // world unit = 32 room pixels

    /// <summary>
    /// Room px per step on each axis. Diagonals are not normalised, so they cover about 4.24 px per
    /// step.
    /// </summary>
    private const int WalkSpeed = 3;
    /// <summary>
    /// PlayerTick sets this and decrements it in the same step, so holding fire gives exactly one
    /// shot every 10 steps.
    /// </summary>
    private const int ShootCool = 10;
    private const int ShotSpeed = 10;
    /// <summary>
    /// Distance from the player's centre at which a new shot starts.
    /// </summary>
    private const int ShotOffset = 16;
    private const int StartExtraLives = 2;
    private const int ExtraLifeEvery = 25000;

    // ------------------------------------------------------------------ state
    private enum State { Menu, Playing, GameOver }
    private State state = State.Menu;

    // menu
    private int menuSel;
    /// <summary>
    /// Repeat delay for stick input, shared by menu navigation and the pad letter picker.
    /// </summary>
    private int menuCool;
    private bool showScores;
    /// <summary>
    /// Turns on the scanline overlay in OnGUI.
    /// </summary>
    private bool arcadeFx;

    // game over / high scores
    private int goState;       // 1 = game over logo, 2 = enter initials, 3 = show scores
    private int goTimer;
    /// <summary>
    /// Table row of the score just entered, highlighted in the list; -1 when there is none.
    /// </summary>
    private int goPlace = -1;
    private string initials = "";

    // pause
    private bool paused;

    // wave
    private bool transition;
    private bool redoWave;
    /// <summary>
    /// Steps since the wave-clear transition began; drives DrawTransition.
    /// </summary>
    private int transitionT;
    private int rumbleT;

    // score
    private int points;
    private int wave;
    private int extraLives;
    private int extraLifeNum;
    /// <summary>
    /// Multiplier for the next crystal pickup, which pays crystalNum×1000. Reset to 1 for each wave
    /// and after each death.
    /// </summary>
    private int crystalNum;

    // colours / pylon
    private int bulletCol;

    // ----------------------------------------------------------- timers and world
    private const int MenuCount = 5;

    /// <summary>
    /// Steps left before three typed initials are saved; -1 while the wait has not started.
    /// </summary>
    int initialsWait = -1;
    char padLetter = 'A';
    /// <summary>
    /// Set whenever the player may not be hit: at the start, during a death, during a wave clear,
    /// and in the grace time after a respawn. Most enemies stop moving, firing and spawning while
    /// it is set.
    /// </summary>
    bool deadFlag = true;
    /// <summary>
    /// Countdowns stepped by Dec in PlayTick, where -1 means off. colorAlarm starts at 1 so colours
    /// cycle on the first playing step.
    /// </summary>
    int firstWaveAlarm = -1, nextWaveAlarm = -1, spawnAlarm = -1, graceAlarm = -1, clearAlarm = -1, colorAlarm = 1, deathTimer = -1;
    /// <summary>
    /// Plays a footstep every 10 steps while movement input is held.
    /// </summary>
    int footAlarm = 10;
    /// <summary>
    /// Colours held as 0xBBGGRR ints and converted by C.
    /// </summary>
    int borderColor = 0xC0C0C0, scoreColor = 0xC0C0C0, waveColor1 = 255, waveColor2 = 255, pylonTint = 0x00FF00;
    readonly List<Ent> ents = new List<Ent>();
    /// <summary>
    /// Entities created during a step. They are not stepped or collided until Flush moves them into
    /// ents.
    /// </summary>
    readonly List<Ent> pending = new List<Ent>();
    readonly List<Shot> shots = new List<Shot>();
    readonly List<Particle> parts = new List<Particle>();
    readonly List<Popup> popups = new List<Popup>();
    readonly System.Random rng = new System.Random();
    /// <summary>
    /// High-score table, best first, always 10 rows; LoadScores fills it and SaveScores writes it.
    /// </summary>
    readonly string[] hsNames = new string[10];
    readonly int[] hsValues = new int[10];

    /// <summary>
    /// Colour tables in C's 0xBBGGRR layout: 0xFF is pure red and 0xFF0000 is pure blue.
    /// </summary>
    static readonly int[] BorderColors = { 0xC0C0C0, 0xFF, 0xFF0000, 0x800080, 0x40A0FF, 0xFFFF };
    static readonly int[] ScoreColors = { 0xC0C0C0, 0xFF, 0xFF0000, 0x800080, 0x40A0FF, 0xFFFF, 0xFF00 };
    static readonly int[] WaveColors = { 0xFF, 0xFF0000, 0x800080, 0xFFFF, 0xFF00 };
    /// <summary>
    /// Indexed in order by bulletCol, which cycles 0..6, one value per entry.
    /// </summary>
    static readonly int[] BulletColors = { 0xFFFFFF, 0xFFFF, 0x40A0FF, 0xFF, 0xFF00FF, 0xFFFF00, 0xFF00 };
    static readonly int[] PopupColors = { 0xFF, 0xFFFF, 0xFF0000, 0x800080, 0xFFFF00 };
    /// <summary>
    /// Third colour of a pylon's three-step cycle, chosen per wave.
    /// </summary>
    static readonly int[] PylonTint = { 0x800080, 0xFF00 };

    // input edges, polled every displayed frame
    bool eConfirm, ePause, eQuit, eBack;
    /// <summary>
    /// Latest non-zero vertical menu key seen since the last step.
    /// </summary>
    int eMenuKey;

    // ------------------------------------------------------------------ visuals
    int pylonSprite;
    /// <summary>
    /// Player centre in room px.
    /// </summary>
    float playerX, playerY;
    bool playerAlive;
    bool playerMoving;
    int shootCool;
    float dieX, dieY;
    /// <summary>
    /// Steps the EXTRA LIFE text keeps blinking.
    /// </summary>
    int extraLifeFlash;

    GameObject playerGo;
    SpriteRenderer playerSr;
    SpriteRenderer[] walls;
    Camera cam;

    /// <summary>
    /// Real time, in seconds, not yet used up by fixed steps.
    /// </summary>
    float acc;
    /// <summary>
    /// Count of every fixed step since launch, in any state; walk frames and blinking derive from
    /// it.
    /// </summary>
    long tick;

    // ------------------------------------------------------ self-test plumbing
    string screenshotPath, selfTestPath;
    bool autoMode;
    bool captureStarted;
    /// <summary>
    /// Displayed frames spent in Playing; the screenshot waits for 120 of them.
    /// </summary>
    int framesInGame;
    int windowFrames;
    /// <summary>
    /// Distance the player has moved, in world units, for the self-test.
    /// </summary>
    float testDistance;
    int testShots, testKills, testSpawned;
    /// <summary>
    /// Set when OnGUI paints the playing HUD; read by WriteSelfTest.
    /// </summary>
    bool hudScore, hudLives, hudWave;

    // -------------------------------------------------------------- GUI/layout
    GUIStyle st;
    Texture2D scan;
    float gx0, gy0, gs;   // screen px of room point (0,0) and screen px per room px

    // ------------------------------------------------------------ type data
    static Box KindBox(Kind k)
    {
        // Hit boxes as left, top, right and bottom offsets from an entity's centre in room px.
        // Kinds not listed, such as Marker, get a zero-size box.
        switch (k)
        {
            case Kind.Swarmer:   return new Box(-10, -20, 10, 16);
            case Kind.Brute:     return new Box(-18, -22, 17, 16);
            case Kind.Hive:      return new Box(-12, -12, 13, 13);
            case Kind.Sniper:    return new Box(-16, -15, 16, 15);
            case Kind.Splitter:  return new Box(-12, -12, 13, 13);
            case Kind.Mini:      return new Box(-21, -23, 21, 21);
            case Kind.Pylon:     return new Box(-16, -16, 16, 16);
            case Kind.Crystal:   return new Box(-7, -17, 8, 16);
            case Kind.Bolt:      return new Box(-11, -11, 11, 11);
            case Kind.Shell:     return new Box(-9, -9, 10, 10);
            default:             return new Box(0, 0, 0, 0);
        }
    }

    /// <summary>
    /// Score per Kill; any kind not listed scores 0.
    /// </summary>
    static int Points(Kind k)
    {
        switch (k)
        {
            case Kind.Swarmer: return 100;
            case Kind.Sniper: return 150;
            case Kind.Mini: return 200;
            case Kind.Hive: return 1000;
            case Kind.Splitter: return 1000;
            case Kind.Brute: return 300;
            default: return 0;
        }
    }

    /// <summary>
    /// Kinds whose box kills the player on contact. Hives, splitters, pylons, crystals and markers
    /// are harmless to touch.
    /// </summary>
    static bool Harmful(Kind k) => k == Kind.Swarmer || k == Kind.Brute || k == Kind.Sniper || k == Kind.Bolt || k == Kind.Mini || k == Kind.Shell;
    static bool CountsForClear(Kind k) => k == Kind.Swarmer || k == Kind.Sniper || k == Kind.Mini;

    // ------------------------------------------------------------- helpers
    static Color C(int bgr) => new Color((bgr & 0xFF) / 255f, ((bgr >> 8) & 0xFF) / 255f, ((bgr >> 16) & 0xFF) / 255f);
    /// <summary>
    /// Inclusive at both ends, and accepts its bounds in either order: IRange(5, 3) returns 3, 4 or
    /// 5.
    /// </summary>
    int IRange(int a, int b) { if (a > b) { int t = a; a = b; b = t; } return rng.Next(a, b + 1); }
    int Choose(params int[] v) => v[rng.Next(v.Length)];
    /// <summary>
    /// Uniform float from a up to, but not including, b.
    /// </summary>
    float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);
    /// <summary>
    /// Angles are in degrees, counter-clockwise on screen. Ly negates the sine because room y grows
    /// downward, so Ly(10, 90) is -10, a move up.
    /// </summary>
    static float Lx(float len, float dir) => len * Mathf.Cos(dir * Mathf.Deg2Rad);
    static float Ly(float len, float dir) => -len * Mathf.Sin(dir * Mathf.Deg2Rad);
    /// <summary>
    /// Inverse of Lx/Ly, giving the angle in 0..360 from point 1 to point 2. A target 10 px
    /// straight above gives Atan2(10, 0), which is 90.
    /// </summary>
    static float PointDir(float x1, float y1, float x2, float y2)
    {
        float a = Mathf.Atan2(-(y2 - y1), (x2 - x1)) * Mathf.Rad2Deg;
        return a < 0 ? a + 360f : a;
    }
    static float DistToCenter(float x, float y) => Mathf.Sqrt((x - CX) * (x - CX) + (y - CY) * (y - CY));

    /// <summary>
    /// An 8-px-thick border in room px. The open floor is x 16..1008 and y 72..696; the band above
    /// y 64 holds the score and lives.
    /// </summary>
    static readonly Box WallTop = new Box(8, 64, 1016, 72);
    static readonly Box WallLeft = new Box(8, 64, 16, 704);
    static readonly Box WallBottom = new Box(8, 696, 1016, 704);
    static readonly Box WallRight = new Box(1008, 64, 1016, 704);
    static readonly Box PlayerBox = new Box(-8, -16, 8, 16);

    /// <summary>
    /// PlaceFree tests the kind's box at a candidate position against the four walls only, not
    /// against other entities.
    /// </summary>
    static bool WallAt(Box b) => b.Hits(WallTop) || b.Hits(WallLeft) || b.Hits(WallBottom) || b.Hits(WallRight);
    static bool PlaceFree(Ent e, float x, float y) => !WallAt(KindBox(e.kind).At(x, y));

    // ------------------------------------------------------ coordinate mapping
    static Vector3 W(float x, float y) => new Vector3((x - CX) / PxPerUnit, (CY - y) / PxPerUnit, 0f);

    // ======================================================== lifecycle
    /// <summary>
    /// The start: no scene holds the game, so it makes its own object once the player has loaded.
    /// </summary>
    [RuntimeInitializeOnLoadMethod]
    static void Boot()
    {
        new GameObject("Game").AddComponent<Game>();
    }

    /// <summary>
    /// Sets everything up once. It parses test arguments, builds sprites and sound, loads scores,
    /// makes a camera if the scene has none, and creates the hidden walls and player object that
    /// every game reuses.
    /// </summary>
    void Awake()
    {
        Application.runInBackground = true;
        string[] a = Environment.GetCommandLineArgs();
        // The loop stops one short of the end because each flag takes the following argument as
        // its path.
        for (int i = 0; i < a.Length - 1; i++)
        {
            if (a[i] == "--screenshot") screenshotPath = a[i + 1];
            if (a[i] == "--self-test") selfTestPath = a[i + 1];
        }
        autoMode = screenshotPath != null || selfTestPath != null;
        // Automatic runs use a window the size of the room and set GameInput.Scripted.
        if (autoMode)
        {
            Screen.SetResolution(RoomW, RoomH, FullScreenMode.Windowed);
            GameInput.Scripted = true;
            WindowUtil.SendToBack();
        }
        QualitySettings.vSyncCount = 1;
        Application.targetFrameRate = 120;

        // Must come before the wall and player setup below, which read Art.Pixel and Art.Player.
        Art.Init();
        Sfx.Init(gameObject);
        LoadScores();

        cam = Camera.main;
        if (cam == null)
        {
            GameObject go = new GameObject("Main Camera");
            cam = go.AddComponent<Camera>();
            go.AddComponent<AudioListener>();
            go.tag = "MainCamera";
        }
        cam.orthographic = true;
        cam.backgroundColor = Color.black;
        cam.clearFlags = CameraClearFlags.SolidColor;
        // W maps the room centre (512,384) to the origin, so with the camera here the room spans x
        // -16..16 and y -12..12 units.
        cam.transform.position = new Vector3(0f, 0f, -10f);

        walls = new SpriteRenderer[4];
        Box[] wb = { WallTop, WallLeft, WallBottom, WallRight };
        for (int i = 0; i < 4; i++)
        {
            GameObject go = new GameObject("Wall" + i);
            walls[i] = go.AddComponent<SpriteRenderer>();
            walls[i].sprite = Art.Pixel;
            walls[i].sortingOrder = -5;
            // Each wall is the 1-unit Pixel sprite, centred on its box and scaled to the box size
            // in units. WallTop is 1008/32 = 31.5 by 8/32 = 0.25 units.
            go.transform.position = W((wb[i].l + wb[i].r) / 2f, (wb[i].t + wb[i].b) / 2f);
            go.transform.localScale = new Vector3((wb[i].r - wb[i].l) / PxPerUnit, (wb[i].b - wb[i].t) / PxPerUnit, 1f);
            // Hidden until StartGame shows the walls.
            go.SetActive(false);
        }

        playerGo = new GameObject("Player");
        playerSr = playerGo.AddComponent<SpriteRenderer>();
        playerSr.sprite = Art.Player;
        playerSr.sortingOrder = 5;
        // Art.Player is 15 px tall, 1.25 units at PPU 12, so a 32-room-px height gives scale 0.8.
        SetVisualHeight(playerGo.transform, Art.Player, PxPerUnit);
        playerGo.SetActive(false);

        if (Keyboard.current != null)
        {
            // Typed characters reach OnText, which ignores them except while initials are being
            // entered.
            Keyboard.current.onTextInput += OnText;
        }

        // Automatic runs skip the menu.
        if (autoMode) StartGame();
    }

    /// <summary>
    /// Removes the text subscription and stops any rumble still running.
    /// </summary>
    void OnDestroy()
    {
        if (Keyboard.current != null)
            Keyboard.current.onTextInput -= OnText;
        GameInput.Rumble(0);
    }

    /// <summary>
    /// Scales the sprite to px room pixels tall, treating it as rect.height / Art.PPU world units
    /// tall. Example: a 24-px sprite with px 32 counts as 2 units and gets scale 0.5, ending 1 unit
    /// (32 room px) tall.
    /// </summary>
    static void SetVisualHeight(Transform t, Sprite s, float px)
    {
        float spriteUnits = s.rect.height / Art.PPU;
        float scale = px / PxPerUnit / spriteUnits;
        t.localScale = new Vector3(scale, scale, 1f);
    }

    void Update()
    {
        // For the first 10 frames of an automatic run, keeps sending the window to the back.
        if (autoMode && windowFrames < 10)
        {
            windowFrames++;
            WindowUtil.SendToBack();
        }
        if (GameInput.FullscreenTogglePressed()) ToggleFullscreen();

        // The room is 24 units tall and 32 wide. Size 12 shows its full height, and on screens
        // narrower than 4:3, 16/aspect grows the view so the full width fits. At 16:9, 16/1.78 is
        // about 9, so 12 wins.
        float aspect = (float)Screen.width / Mathf.Max(1, Screen.height);
        cam.orthographicSize = Mathf.Max(12f, 16f / aspect);

        // Input edges are OR-ed in every frame and cleared only after a fixed step has run, so a
        // press on a frame with no step is kept for the next frame.
        ReadEdges();
        if (autoMode && state == State.Playing) Autopilot();

        // Frame time is capped at 0.1 s and at most 6 steps run per frame, so a long stall slows
        // the game rather than triggering many catch-up steps. Example: a 0.05 s frame runs 3
        // steps, since 3/60 = 0.05.
        acc += Mathf.Min(Time.unscaledDeltaTime, 0.1f);
        const float step = 1f / Fps;
        int steps = 0;
        while (acc >= step && steps < 6)
        {
            acc -= step;
            steps++;
            Tick();
            // Clearing after each step means only the first step of a frame sees a press.
            ClearEdges();
        }
        // Runs once after all of this frame's steps, so GameObjects show only the final state.
        SyncVisuals();
        if (state == State.Playing) framesInGame++;
        TestModes();
    }

    void ReadEdges()
    {
        eConfirm |= GameInput.ConfirmPressed();
        ePause |= GameInput.PausePressed();
        eQuit |= GameInput.QuitToMenuPressed();
        eBack |= GameInput.BackspacePressed();
        int key = GameInput.MenuKeyVertical();
        // A zero reading leaves an earlier key from the same frame in place.
        if (key != 0) eMenuKey = key;
    }

    void ClearEdges()
    {
        eConfirm = ePause = eQuit = eBack = false;
        eMenuKey = 0;
    }

    void ToggleFullscreen()
    {
        Screen.fullScreenMode = Screen.fullScreenMode == FullScreenMode.Windowed
            ? FullScreenMode.FullScreenWindow
            : FullScreenMode.Windowed;
    }

    /// <summary>
    /// Particles advance after each state's own step, so a death burst keeps drifting onto the
    /// game-over screen.
    /// </summary>
    void Tick()
    {
        tick++;
        switch (state)
        {
            case State.Menu: MenuTick(); break;
            case State.Playing: PlayTick(); break;
            case State.GameOver: GameOverTick(); break;
        }
        ParticlesTick();
    }

    // ================================================================== menu
    void MenuTick()
    {
        // While the score list is open, confirm only closes it and navigation is ignored.
        if (showScores)
        {
            if (eConfirm) showScores = false;
            return;
        }
        if (eConfirm)
        {
            switch (menuSel)
            {
                // Returns so the menu movement below is skipped, since the state is now Playing.
                case 0: StartGame(); return;
                case 1: showScores = true; break;
                case 2: arcadeFx = !arcadeFx; break;
                case 3: ToggleFullscreen(); break;
                case 4: Application.Quit(); break;
            }
        }
        // A key moves the cursor at once. The stick moves it once and then waits 12 steps, giving
        // five moves per second while held.
        int move = eMenuKey;
        if (move == 0 && menuCool == 0)
        {
            move = GameInput.MenuStickVertical();
            if (move != 0) menuCool = 12;
        }
        // Selection wraps around at both ends of the 5 items.
        if (move > 0)
        {
            menuSel++;
            if (menuSel > MenuCount - 1) menuSel = 0;
        }
        if (move < 0)
        {
            menuSel--;
            if (menuSel < 0) menuSel = MenuCount - 1;
        }
        if (menuCool > 0) menuCool--;
    }

    /// <summary>
    /// firstWaveAlarm 1 fires on the first PlayTick and builds wave 1. The player arrives 30 steps
    /// later and can be hit 30 steps after that, since deadFlag stays set until graceAlarm runs
    /// out.
    /// </summary>
    void StartGame()
    {
        ClearWorld();
        foreach (SpriteRenderer w in walls) w.gameObject.SetActive(true);
        points = 0;
        wave = 0;
        extraLives = StartExtraLives;
        extraLifeNum = 1;
        crystalNum = 1;
        paused = false;
        deadFlag = true;
        transition = false;
        redoWave = false;
        firstWaveAlarm = 1;
        nextWaveAlarm = spawnAlarm = graceAlarm = clearAlarm = -1;
        deathTimer = -1;
        state = State.Playing;
        framesInGame = 0;
        PickWaveLook();
    }

    /// <summary>
    /// Hides the walls and player and stops rumble. Scores are untouched.
    /// </summary>
    void GoMenu()
    {
        ClearWorld();
        foreach (SpriteRenderer w in walls) w.gameObject.SetActive(false);
        playerAlive = false;
        playerGo.SetActive(false);
        state = State.Menu;
        paused = false;
        showScores = false;
        GameInput.Rumble(0);
    }

    /// <summary>
    /// Picks the border colour, pylon tint and the pylon shape index that later Create calls use.
    /// </summary>
    void PickWaveLook()
    {
        borderColor = Choose(BorderColors);
        pylonTint = Choose(PylonTint);
        pylonSprite = rng.Next(Art.Pylons.Length);
    }

    // ================================================================ playing
    void PlayTick()
    {
        // Pause toggles only when already paused or when deadFlag is clear. The game therefore
        // cannot be paused during the start, a death, a wave clear or the grace after a respawn.
        if (ePause && (paused || !deadFlag))
        {
            paused = !paused;
            return;
        }
        if (paused)
        {
            // Only quit is read while paused; timers, entities and particles all stand still.
            if (eQuit) GoMenu();
            return;
        }

        // The player appears 30 steps after the first wave is built, and Fps (60) steps after
        // later waves.
        if (Dec(ref firstWaveAlarm)) { CreateNewWave(); spawnAlarm = 30; }
        if (Dec(ref colorAlarm)) ColorCycle();
        // Wave clear sequence. clearAlarm wipes the wave and starts a 120-step transition.
        // nextWaveAlarm then builds the next wave, and spawnAlarm brings the player back 60 steps
        // later. graceAlarm, set by SpawnPlayer, lifts deadFlag 30 steps after that.
        if (Dec(ref clearAlarm))
        {
            DestroyWave();
            transition = true;
            transitionT = 0;
            nextWaveAlarm = 120;
            Sfx.Play(Sfx.WaveClear, 1f, 1f);
        }
        if (Dec(ref nextWaveAlarm))
        {
            transition = false;
            CreateNewWave();
            spawnAlarm = Fps;
        }
        if (Dec(ref spawnAlarm)) SpawnPlayer();
        if (Dec(ref graceAlarm)) deadFlag = false;
        if (transition) transitionT++;

        // The count is taken before the loop, and spawns from EntTick go to pending. Flush then
        // adds them before the player check, so a bolt fired this step can already kill the
        // player.
        int count = ents.Count;
        for (int i = 0; i < count; i++)
            if (!ents[i].dead) EntTick(ents[i]);
        Flush();
        // The player moves and fires before shots advance. Collisions then tests the moved shots,
        // and Cleanup destroys everything marked dead.
        if (playerAlive) PlayerTick();
        ShotsTick();
        Collisions();
        Cleanup();

        // Counts down the 120 steps after a death. Rumble stops when rumbleT runs out, and then
        // AfterDeath chooses between a retry and game over.
        if (deathTimer >= 0)
        {
            deathTimer--;
            if (rumbleT > 0 && --rumbleT == 0) GameInput.Rumble(0);
            if (deathTimer < 0) AfterDeath();
        }

        // The wave is over once no swarmer, sniper or mini is left; brutes, hives, splitters,
        // pylons and crystals need not die. wave > 0 stops this firing before the first wave. The
        // other tests stop it restarting during a clear, a transition, a death or the player's
        // return. Setting deadFlag freezes enemies and makes the player untouchable until the next
        // respawn.
        if (wave > 0 && !AnyClearable() && clearAlarm < 0 && !transition && !redoWave && nextWaveAlarm < 0 && deathTimer < 0 && spawnAlarm < 0 && graceAlarm < 0)
        {
            clearAlarm = 20;
            deadFlag = true;
        }

        // extraLifeNum is the next multiple of ExtraLifeEvery still owed: 25000 first, then 50000.
        // Only one life is given per step, so a jump past two thresholds pays the second on the
        // next step.
        if (points >= extraLifeNum * ExtraLifeEvery)
        {
            extraLives++;
            extraLifeNum++;
            extraLifeFlash = 90;
            Sfx.Play(Sfx.ExtraLife, 1f, 1f);
        }
        if (extraLifeFlash > 0) extraLifeFlash--;

        // Walks backwards so RemoveAt does not skip entries. Each popup lasts 60 steps and
        // re-picks both colours every 6 steps.
        for (int i = popups.Count - 1; i >= 0; i--)
        {
            Popup pu = popups[i];
            if (++pu.t >= Fps) popups.RemoveAt(i);
            else if (++pu.colT >= 6)
            {
                pu.colT = 0;
                pu.c1 = C(Choose(PopupColors));
                pu.c2 = C(Choose(PopupColors));
            }
        }
    }

    /// <summary>
    /// Advances a countdown by one step and returns true when it expires, resetting it to -1 so it
    /// fires only once. A value of 1 fires on the next call and 0 fires at once. Negative values
    /// never fire and are left unchanged. Callers re-arm by assigning a new value inside their if.
    /// </summary>
    static bool Dec(ref int alarm)
    {
        if (alarm < 0) return false;
        alarm--;
        if (alarm <= 0)
        {
            alarm = -1;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Re-arms itself every 15 steps. bulletCol walks 0..6 in order, while the score and wave label
    /// colours are random.
    /// </summary>
    void ColorCycle()
    {
        bulletCol++;
        if (bulletCol > 6) bulletCol = 0;
        scoreColor = Choose(ScoreColors);
        waveColor1 = Choose(WaveColors);
        waveColor2 = Choose(WaveColors);
        colorAlarm = 15;
    }

    /// <summary>
    /// Also scans pending, so entities not yet flushed still count.
    /// </summary>
    bool AnyClearable()
    {
        foreach (Ent e in ents)
            if (!e.dead && CountsForClear(e.kind)) return true;
        foreach (Ent e in pending)
            if (!e.dead && CountsForClear(e.kind)) return true;
        return false;
    }

    void CreateNewWave()
    {
        wave++;
        int type = -1;
        // Waves 1-3 are type 0. After that, odd waves are type 2 and even waves type 1, and
        // multiples of 5 become type 3. Example: wave 10 is even, giving 1, then 10 % 5 == 0 makes
        // it 3.
        if (wave < 4) type = 0;
        if (type == -1)
        {
            type = wave % 2 == 1 ? 2 : 1;
            if (wave % 5 == 0) type = 3;
        }
        // One bonus per 5 waves raises every range. Example, wave 7 (type 2, bonus 1): 14-24
        // swarmers, 4-5 brutes, 5-8 splitters, 11-21 pylons and 2-4 crystals.
        int bonus = wave / 5;
        int swarmMin = type == 3 ? 6 : 12;
        int swarmMax = type == 3 ? 12 : 22;
        SpawnN(Kind.Swarmer, IRange(swarmMin + bonus * 2, swarmMax + bonus * 2));
        if (type != 3) SpawnN(Kind.Brute, IRange(3 + bonus, 4 + bonus));
        if (type == 1) SpawnN(Kind.Hive, IRange(3 + bonus, 6 + bonus));
        // Type 3 gets half the hive range, rounded down. At wave 5 (bonus 1) that is 2 to 3.
        if (type == 3) SpawnN(Kind.Hive, IRange((3 + bonus) / 2, (6 + bonus) / 2));
        if (type == 2) SpawnN(Kind.Splitter, IRange(4 + bonus, 7 + bonus));
        if (type == 3) SpawnN(Kind.Sniper, IRange(6 + bonus, 10 + bonus));
        SpawnN(Kind.Pylon, IRange(10 + bonus, 20 + bonus));
        int crystalMin = type == 3 ? 6 : 2;
        int crystalMax = type == 3 ? 9 : 3;
        SpawnN(Kind.Crystal, IRange(crystalMin + bonus / 2, crystalMax + bonus));
        // Counts what Create actually queued. This can be fewer than requested, because snipers
        // asked for within 32 px of the centre are refused.
        testSpawned += pending.Count;
        Flush();
        // Runs after this wave's pylons are made, so they carry the shape chosen at the previous
        // call. The border colour and tint are read every frame and change at once.
        PickWaveLook();
        crystalNum = 1;
    }

    /// <summary>
    /// Random spots come from x 32..992 and y 128..640; Create may redraw them.
    /// </summary>
    void SpawnN(Kind k, int n)
    {
        for (int i = 0; i < n; i++)
            Create(k, IRange(32, 992), IRange(128, 640));
    }

    /// <summary>
    /// Builds one entity, queues it in pending and returns it. For a sniper or mini asked for
    /// within 32 px of the centre it returns null instead. Other kinds that land too near the
    /// centre are moved to a fresh random spot, as are crystals touching a brute and pylons
    /// touching a pylon.
    /// </summary>
    Ent Create(Kind k, float x, float y)
    {
        // rejected spots are retried up to 200 times
        for (int attempt = 0; attempt < 200; attempt++)
        {
            float dist = DistToCenter(x, y);
            bool nearCentre = false, farFromCentre = false;
            // Minimum distances from the centre, where the player spawns: 32 px for swarmers,
            // brutes and pylons, 128 for hives and splitters, and 16 for crystals.
            switch (k)
            {
                case Kind.Swarmer: case Kind.Brute: nearCentre = dist < 32; break;
                case Kind.Hive: case Kind.Splitter: nearCentre = dist < 128; break;
                case Kind.Sniper: case Kind.Mini: farFromCentre = dist < 32; break;
                case Kind.Crystal: nearCentre = dist < 16 || Overlaps(Kind.Brute, KindBox(k).At(x, y)); break;
                case Kind.Pylon: nearCentre = dist < 32 || Overlaps(Kind.Pylon, KindBox(k).At(x, y)); break;
            }
            // Callers such as a hive or a killed splitter near the centre simply get no entity.
            if (farFromCentre) return null;
            if (!nearCentre) break;
            // The new spot is tested on the next pass. If all 200 passes reject, the last spot
            // drawn here is used without a test.
            x = IRange(32, 992); y = IRange(128, 640);
        }
        Ent e = new Ent { kind = k, x = x, y = y, xprev = x, yprev = y };
        e.go = new GameObject(k.ToString());
        e.sr = e.go.AddComponent<SpriteRenderer>();
        // Draw order: pylons (1) under crystals and markers (2), under enemies (3), under bolts
        // and shells (4). The player is 5, shots 4, particles 7 and walls -5.
        e.sr.sortingOrder = (k == Kind.Pylon) ? 1 : (k == Kind.Crystal || k == Kind.Marker) ? 2 : (k == Kind.Bolt || k == Kind.Shell) ? 4 : 3;

        switch (k)
        {
            case Kind.Swarmer:
                e.sr.sprite = Art.SwarmA; e.visH = 36; e.spawnAnim = 30; break;
            case Kind.Brute:
                e.sr.sprite = Art.Brute; e.visH = 40; e.spawnAnim = 30; e.hp = 4; break;
            case Kind.Hive:
                // Hive timers: alarm0 turns it, alarm1 spawns a sniper, and alarm2 ends its life
                // after 8 to 13 seconds.
                e.sr.sprite = Art.Hive; e.visH = 26; e.alarm0 = 1; e.alarm1 = 1; e.alarm2 = IRange(480, 780); break;
            case Kind.Sniper:
                // Starts inactive, so it cannot fire until spawnAnim ends. alarm1 times its
                // chatter sound.
                e.sr.sprite = Art.Sniper; e.visH = 32; e.spawnAnim = 30; e.active = false; e.alarm0 = 1; e.alarm1 = IRange(120, 360); break;
            case Kind.Splitter:
                // Splitter timers work like the hive's; alarm1 spawns minis, and the lifetime is
                // 400-700 steps.
                e.sr.sprite = Art.Splitter; e.visH = 26; e.alarm0 = 1; e.alarm1 = 1; e.alarm2 = IRange(400, 700); break;
            case Kind.Mini:
                // Minis start inactive like snipers. alarm1 turns them, and alarm2 times their
                // chatter.
                e.sr.sprite = Art.Mini; e.visH = 36; e.spawnAnim = 24; e.active = false; e.alarm0 = 1; e.alarm1 = 1; e.alarm2 = IRange(120, 360);
                // A mini split off at or beside a splitter may overlap a wall or land beyond it;
                // the clamp pulls its box inside the walls.
                e.x = Mathf.Clamp(e.x, 38, 986); e.y = Mathf.Clamp(e.y, 96, 674);
                break;
            case Kind.Pylon:
                // Uses the shape index from the most recent PickWaveLook.
                e.sr.sprite = Art.Pylons[pylonSprite]; e.visH = 32; e.alarm0 = 10; e.colorStep = 0; break;
            case Kind.Crystal:
                e.sr.sprite = Art.Crystal; e.visH = 40; e.alarm0 = 1; break;
            case Kind.Bolt:
                // Bolts live 180 steps and may speed up every 20.
                e.sr.sprite = Art.Bolt; e.visH = 20; e.speed = 3; e.alarm0 = 180; e.alarm1 = 20; break;
            case Kind.Shell:
                // vx and vy only fix the starting speed, √18 ≈ 4.24 px per step; the direction is
                // set on the shell's first step.
                e.sr.sprite = Art.Shell; e.visH = 18; e.alarm0 = IRange(180, 240); e.vx = 3; e.vy = 3; break;
            case Kind.Marker:
                e.sr.sprite = Art.Marker; e.visH = 20; e.alarm0 = 180; break;
        }
        // Aimed at the player within ±22°. With no player alive, dir stays 0 and the bolt flies
        // right.
        if (k == Kind.Bolt && playerAlive)
            e.dir = PointDir(x, y, playerX, playerY) + IRange(-22, 22);

        SetVisualHeight(e.go.transform, e.sr.sprite, e.visH);
        // Set here because SyncVisuals only positions objects already in ents.
        e.go.transform.position = W(e.x, e.y);
        pending.Add(e);
        return e;
    }

    bool Overlaps(Kind k, Box b)
    {
        foreach (Ent e in ents)
            if (!e.dead && e.kind == k && KindBox(k).At(e.x, e.y).Hits(b)) return true;
        foreach (Ent e in pending)
            if (!e.dead && e.kind == k && KindBox(k).At(e.x, e.y).Hits(b)) return true;
        return false;
    }

    /// <summary>
    /// Moves queued entities into ents. It is called after each phase that can spawn, so new
    /// entities join at fixed points in the step.
    /// </summary>
    void Flush()
    {
        if (pending.Count == 0) return;
        ents.AddRange(pending);
        pending.Clear();
    }

    void ClearShots()
    {
        foreach (Shot s in shots) Destroy(s.go);
        shots.Clear();
    }

    /// <summary>
    /// Removes every entity and shot and hides the player. Particles and popups survive, so a death
    /// burst or a last popup can finish.
    /// </summary>
    void DestroyWave()
    {
        foreach (Ent e in ents) Destroy(e.go);
        ents.Clear();
        foreach (Ent e in pending) Destroy(e.go);
        pending.Clear();
        ClearShots();
        playerAlive = false;
        playerGo.SetActive(false);
    }

    void ClearWorld()
    {
        DestroyWave();
        foreach (Particle p in parts) Destroy(p.go);
        parts.Clear();
        popups.Clear();
    }

    /// <summary>
    /// Always respawns at the room centre, which Create keeps enemies away from. The 30-step
    /// graceAlarm later clears deadFlag.
    /// </summary>
    void SpawnPlayer()
    {
        playerX = CX; playerY = CY;
        playerAlive = true;
        shootCool = 0;
        playerGo.SetActive(true);
        graceAlarm = 30;
    }

    // ==================================================== per-entity behaviour
    void EntTick(Ent e)
    {
        // Saved before any movement so a mini can step back out of a wall.
        e.xprev = e.x; e.yprev = e.y;
        if (e.flash > 0) e.flash--;
        // When false, swarmers stop, crystals stand still, snipers keep their heading and shells
        // head for 315°.
        bool sawPlayer = playerAlive;

        // When the appear animation ends, swarmers and brutes start their timers, and snipers and
        // minis may begin firing.
        if (e.spawnAnim > 0)
        {
            e.spawnAnim--;
            if (e.spawnAnim == 0)
            {
                switch (e.kind)
                {
                    case Kind.Swarmer: e.alarm0 = 1; e.alarm3 = 1; break;
                    case Kind.Brute: e.alarm0 = 1; break;
                    case Kind.Sniper: case Kind.Mini: e.active = true; break;
                }
            }
        }

        switch (e.kind)
        {
            case Kind.Swarmer:
                // Swarmer lunges: each interval it aims at the player and runs at speed 4 for 6
                // steps. haste rises by 1 every 45 steps up to 19, shrinking the interval from 20-50
                // steps to 1-31.
                if (Dec(ref e.alarm0))
                {
                    e.alarm0 = IRange(20 - e.haste, 50 - e.haste);
                    // While deadFlag is set, a swarmer keeps re-rolling its timer but never
                    // lunges.
                    if (!deadFlag)
                    {
                        if (sawPlayer) { e.dir = PointDir(e.x, e.y, playerX, playerY); e.speed = 4; }
                        else e.speed = 0;
                        // The lunge lasts 6 steps, 24 px at speed 4, before alarm1 stops it.
                        e.alarm1 = 6;
                    }
                    else e.speed = 0;
                }
                if (Dec(ref e.alarm1)) e.speed = 0;
                if (Dec(ref e.alarm3)) { e.alarm3 = 45; e.haste++; if (e.haste >= 20) e.haste = 19; }
                Move(e);
                break;

            case Kind.Brute:
            case Kind.Crystal:
                // Brutes and crystals turn to a random compass direction every 1 to 3 seconds.
                if (Dec(ref e.alarm0))
                {
                    e.alarm0 = IRange(Fps, 180);
                    e.wdir = Choose(0, 90, 180, 270);
                }
                // Looks 2 px ahead along the walk direction and reverses the direction when a wall
                // is there.
                if (!PlaceFree(e, e.x + Lx(2, e.wdir), e.y + Ly(2, e.wdir)))
                    e.wdir = e.wdir == 0 ? 180 : e.wdir == 90 ? 270 : e.wdir == 180 ? 0 : 90;
                e.dir = e.wdir;
                // Brutes walk 1 px per step unless deadFlag is set or they are still appearing.
                // Crystals walk only while a player is alive.
                e.speed = (e.kind == Kind.Brute) ? (deadFlag || e.spawnAnim > 0 ? 0 : 1) : (sawPlayer ? 1 : 0);
                Move(e);
                break;

            case Kind.Hive:
            case Kind.Splitter:
                // Turns to any whole degree from 0 to 360 every 1 to 4 seconds.
                if (Dec(ref e.alarm0)) { e.alarm0 = IRange(Fps, 240); e.dir = rng.Next(361); }
                if (Dec(ref e.alarm1))
                {
                    e.alarm1 = IRange(120, 420);
                    // Queues a sniper (for a hive) or a mini (for a splitter) at its own centre.
                    // Create refuses it if that spot is within 32 px of the room centre.
                    if (!deadFlag) Create(e.kind == Kind.Hive ? Kind.Sniper : Kind.Mini, e.x, e.y);
                }
                // Hives and splitters expire after alarm2 steps without scoring.
                if (Dec(ref e.alarm2)) { e.dead = true; return; }
                {
                    // The axes move separately, so a blocked axis stays put while the other one
                    // continues, and the entity slides along the wall. Speed is 3, or 0 while
                    // deadFlag is set.
                    float sp = deadFlag ? 0 : 3;
                    if (PlaceFree(e, e.x + Lx(sp, e.dir), e.y)) e.x += Lx(sp, e.dir);
                    if (PlaceFree(e, e.x, e.y + Ly(sp, e.dir))) e.y += Ly(sp, e.dir);
                }
                break;

            case Kind.Sniper:
                if (Dec(ref e.alarm0))
                {
                    e.alarm0 = IRange(Fps, 120);
                    if (!deadFlag && e.active) { Create(Kind.Bolt, e.x, e.y); Sfx.Play(Sfx.Shoot, 0.5f, 0.6f); }
                }
                if (Dec(ref e.alarm1) && !deadFlag)
                {
                    e.alarm1 = IRange(120, 360);
                    Sfx.Play(rng.Next(2) == 0 ? Sfx.Chatter1 : Sfx.Chatter2, R(0.4f, 1.6f), 0.7f);
                }
                // DistToPlayer is the gap between boxes. The sniper slows to 1 px per step within
                // 96 px of the player and stays at 2 when no player exists (99999).
                e.speed = DistToPlayer(e) < 96 ? 1 : 2;
                if (deadFlag) e.speed = 0;
                // Re-aims every step with ±8° of jitter; with no player it keeps its last heading.
                if (sawPlayer) e.dir = PointDir(e.x, e.y, playerX, playerY) + IRange(-8, 8);
                Move(e);
                break;

            case Kind.Mini:
                if (Dec(ref e.alarm0))
                {
                    e.alarm0 = IRange(Fps, 180);
                    if (!deadFlag && e.active) Create(Kind.Shell, e.x, e.y);
                }
                // Picks one of eight directions every 20 to 120 steps.
                if (Dec(ref e.alarm1)) { e.alarm1 = IRange(20, 120); e.dir = Choose(0, 45, 90, 135, 180, 225, 270, 315); }
                if (Dec(ref e.alarm2) && !deadFlag)
                {
                    e.alarm2 = IRange(120, 360);
                    Sfx.Play(rng.Next(2) == 0 ? Sfx.Chatter1 : Sfx.Chatter2, R(0.4f, 1.6f), 0.7f);
                }
                e.speed = deadFlag ? 0 : 2;
                Move(e);
                // A move that ends in a wall is undone and a new random direction chosen, so the
                // mini stays put that step.
                if (WallAt(KindBox(e.kind).At(e.x, e.y)))
                {
                    e.x = e.xprev; e.y = e.yprev;
                    e.dir = Choose(0, 45, 90, 135, 180, 225, 270, 315);
                }
                break;

            case Kind.Bolt:
                e.life++;
                // Bolts expire after 180 steps.
                if (Dec(ref e.alarm0)) { e.dead = true; return; }
                // Every 20 steps the speed rises by 0 or 1 at random. The last rise comes at step
                // 160, so a bolt ends between 3 and 11 px per step.
                if (Dec(ref e.alarm1) && !deadFlag) { e.alarm1 = 20; e.speed += IRange(0, 1); }
                Move(e);
                break;

            case Kind.Shell:
                // On the first step only, keeps the starting speed and aims within ±45° of the
                // player, or at 315° (down-right) when there is no player.
                if (e.life == 0)
                {
                    float m = Mathf.Sqrt(e.vx * e.vx + e.vy * e.vy);
                    float d = sawPlayer ? PointDir(e.x, e.y, playerX, playerY) + IRange(-45, 45) : 315;
                    e.vx = Lx(m, d); e.vy = Ly(m, d);
                }
                e.life++;
                // Shells expire after 180 to 240 steps.
                if (Dec(ref e.alarm0)) { e.dead = true; return; }
                {
                    // Tests one full step ahead on each axis. A wall above or below flips vy;
                    // otherwise a wall left or right flips vx. Each bounce adds 1 px per step of
                    // speed. The 4-step cooldown stops the same wall flipping it back while still
                    // in range.
                    float speed = Mathf.Sqrt(e.vx * e.vx + e.vy * e.vy);
                    if (e.cool == 0)
                    {
                        Box sb = KindBox(Kind.Shell);
                        if (TopOrLeftWall(sb.At(e.x, e.y - speed)) || BottomOrRightWall(sb.At(e.x, e.y + speed)))
                        { Grow(e, 1); e.vy = -e.vy; e.cool = 4; }
                        else if (TopOrLeftWall(sb.At(e.x - speed, e.y)) || BottomOrRightWall(sb.At(e.x + speed, e.y)))
                        { Grow(e, 1); e.vx = -e.vx; e.cool = 4; }
                    }
                    else e.cool--;
                }
                // Shells move by velocity and ignore speed and dir.
                e.x += e.vx; e.y += e.vy;
                break;

            case Kind.Pylon:
                // Steps through 3 colours, one every 10 steps.
                if (Dec(ref e.alarm0)) { e.alarm0 = 10; e.colorStep = (e.colorStep + 1) % 3; }
                // Counts the 12 steps after a hit; the pylon fades and is removed when this
                // reaches 0.
                if (e.dying > 0) { if ((--e.dying) == 0) { e.dead = true; return; } }
                break;

            case Kind.Marker:
                if (Dec(ref e.alarm0)) e.dead = true;
                break;
        }
    }

    /// <summary>
    /// Walls grouped by side for the shell's one-step look-ahead.
    /// </summary>
    static bool TopOrLeftWall(Box b) => b.Hits(WallTop) || b.Hits(WallLeft);
    static bool BottomOrRightWall(Box b) => b.Hits(WallBottom) || b.Hits(WallRight);

    /// <summary>
    /// Lengthens the velocity by add while keeping its direction. (3,4) has length 5, so add 1
    /// gives scale 1.2 and (3.6,4.8). A near-zero vector is left unchanged.
    /// </summary>
    static void Grow(Ent e, float add)
    {
        float len = Mathf.Sqrt(e.vx * e.vx + e.vy * e.vy);
        if (len < 0.001f) return;
        float scale = (len + add) / len;
        e.vx *= scale;
        e.vy *= scale;
    }

    static void Move(Ent e)
    {
        e.x += Lx(e.speed, e.dir);
        e.y += Ly(e.speed, e.dir);
    }

    /// <summary>
    /// Gap between the closest edges of the entity's box and the player's box, 0 when they overlap.
    /// Example: sniper right edge 100 and player left edge 130 on the same rows give gx 30, gy 0
    /// and a result of 30.
    /// </summary>
    float DistToPlayer(Ent e)
    {
        if (!playerAlive) return 99999f;
        Box a = KindBox(e.kind).At(e.x, e.y);
        Box b = PlayerBox.At(playerX, playerY);
        float gx = Mathf.Max(0f, Mathf.Max(a.l - b.r, b.l - a.r));
        float gy = Mathf.Max(0f, Mathf.Max(a.t - b.b, b.t - a.b));
        return Mathf.Sqrt(gx * gx + gy * gy);
    }

    // -------------------------------------------------------------- player
    void PlayerTick()
    {
        var mv = GameInput.Move();
        float beforeX = playerX, beforeY = playerY;
        // Opposite keys cancel each other out, and diagonals are not normalised.
        if (mv.up) playerY -= WalkSpeed;
        if (mv.down) playerY += WalkSpeed;
        if (mv.right) playerX += WalkSpeed;
        if (mv.left) playerX -= WalkSpeed;
        // Keeps the player's box inside the walls: x 24..1000 and y 88..680.
        playerX = Mathf.Clamp(playerX, WallLeft.r - PlayerBox.l, WallRight.l - PlayerBox.r);
        playerY = Mathf.Clamp(playerY, WallTop.b - PlayerBox.t, WallBottom.t - PlayerBox.b);
        testDistance += Mathf.Sqrt((playerX - beforeX) * (playerX - beforeX) + (playerY - beforeY) * (playerY - beforeY)) / PxPerUnit;

        // Facing changes only on horizontal input, so moving straight up or down keeps the last
        // facing.
        if (mv.left) playerSr.flipX = true;
        else if (mv.right) playerSr.flipX = false;
        playerMoving = mv.Any;
        // footAlarm runs even while idle, so the first footstep of a walk comes 1 to 10 steps
        // after it starts.
        if (Dec(ref footAlarm))
        {
            footAlarm = 10;
            if (mv.Any) Sfx.Play(Sfx.Footstep, R(0.9f, 1.1f), 0.8f);
        }

        var f = GameInput.Fire();
        int shootDir = -1;
        // Diagonals are checked before single directions. Opposite buttons held together resolve
        // to the first match in this chain: right plus left gives 0.
        if (f.right && f.up) shootDir = 45;
        else if (f.right && f.down) shootDir = 315;
        else if (f.left && f.up) shootDir = 135;
        else if (f.left && f.down) shootDir = 225;
        else if (f.right) shootDir = 0;
        else if (f.left) shootDir = 180;
        else if (f.up) shootDir = 90;
        else if (f.down) shootDir = 270;

        if (shootDir != -1 && shootCool == 0)
        {
            Shot s = new Shot
            {
                x = playerX + Lx(ShotOffset, shootDir),
                y = playerY + Ly(ShotOffset, shootDir),
                dir = shootDir
            };
            s.go = new GameObject("Shot");
            s.sr = s.go.AddComponent<SpriteRenderer>();
            s.sr.sprite = Art.Shot;
            s.sr.sortingOrder = 4;
            s.sr.enabled = false;      // shown once it starts moving
            SetVisualHeight(s.go.transform, Art.Shot, 16);
            // The shot sprite is drawn vertical, so it is rotated by dir - 90 to point along dir.
            s.go.transform.rotation = Quaternion.Euler(0, 0, shootDir - 90f);
            s.go.transform.position = W(s.x, s.y);
            shots.Add(s);
            shootCool = ShootCool;
            testShots++;
            Sfx.Play(Sfx.Shoot, R(0.6f, 1.4f), 0.7f);
        }
        if (shootCool > 0) shootCool--;

        // Contact deaths are skipped while deadFlag is set, so during the 30-step grace after a
        // respawn the player can walk through enemies.
        if (!deadFlag)
        {
            Box pb = PlayerBox.At(playerX, playerY);
            foreach (Ent e in ents)
            {
                if (e.dead || !Harmful(e.kind)) continue;
                if (KindBox(e.kind).At(e.x, e.y).Hits(pb))
                {
                    PlayerDies();
                    break;
                }
            }
        }
    }

    void PlayerDies()
    {
        deadFlag = true;
        playerAlive = false;
        playerGo.SetActive(false);
        dieX = playerX; dieY = playerY;
        // AfterDeath follows 120 steps (2 s) later.
        deathTimer = 120;
        rumbleT = 120;
        GameInput.Rumble(1f);

        // Bolts and shells stop in place; most other kinds halt by themselves because deadFlag is
        // now set.
        foreach (Ent e in ents)
        {
            if (e.kind == Kind.Bolt) e.speed = 0;
            else if (e.kind == Kind.Shell) { e.vx = 0; e.vy = 0; }
        }
        Burst(dieX, dieY, new Color(0.3f, 0.9f, 1f), 40, 2f, 6f, 40, 90);
        Burst(dieX, dieY, Color.white, 24, 1f, 4f, 30, 70);
        Sfx.Play(Sfx.Death, 1f, 1f);
    }

    /// <summary>
    /// With a life in reserve, the wave restarts. Survivors are counted by kind, leaving out bolts,
    /// shells and markers. Everything is wiped, and the same counts respawn at new random spots
    /// with fresh timers. Example: 3 swarmers and 1 hive left give 3 new swarmers and 1 new hive.
    /// </summary>
    void AfterDeath()
    {
        GameInput.Rumble(0);
        if (extraLives > 0)
        {
            extraLives--;
            redoWave = true;
            var kinds = new Dictionary<Kind, int>();
            foreach (Ent e in ents)
            {
                if (e.dead) continue;
                if (e.kind == Kind.Bolt || e.kind == Kind.Shell || e.kind == Kind.Marker) continue;
                int c; kinds.TryGetValue(e.kind, out c); kinds[e.kind] = c + 1;
            }
            DestroyWave();
            // Brutes come before crystals so Create can keep crystals off them, and pylons come
            // last so each one avoids those already placed.
            foreach (Kind k in new[] { Kind.Swarmer, Kind.Brute, Kind.Sniper, Kind.Mini, Kind.Hive, Kind.Splitter, Kind.Crystal, Kind.Pylon })
            {
                int c;
                if (kinds.TryGetValue(k, out c)) SpawnN(k, c);
            }
            Flush();
            redoWave = false;
            crystalNum = 1;
            // The player returns 30 steps later; deadFlag stays set until SpawnPlayer's graceAlarm
            // runs out.
            spawnAlarm = 30;
        }
        else GameOver();
    }

    // -------------------------------------------------------------- shots
    void ShotsTick()
    {
        foreach (Shot s in shots)
        {
            if (s.dead) continue;
            if (s.wait > 0)
            {
                s.wait--;
                // The first call brings the shot to full speed and makes it visible.
                if (s.wait == 0) { s.speed = ShotSpeed; s.sr.enabled = true; }
            }
            s.x += Lx(s.speed, s.dir);
            s.y += Ly(s.speed, s.dir);
            // A shot touching a wall is marked dead; Cleanup removes it later this step.
            if (WallAt(ShotBox(s))) s.dead = true;
        }
    }

    /// <summary>
    /// Box around the 15-px segment from the shot's position forward along dir, padded by 1.5 px.
    /// At (100,200) heading 0 it spans x 98.5..116.5 and y 198.5..201.5.
    /// </summary>
    static Box ShotBox(Shot s)
    {
        float ex = s.x + Lx(15, s.dir), ey = s.y + Ly(15, s.dir);
        return new Box(Mathf.Min(s.x, ex) - 1.5f, Mathf.Min(s.y, ey) - 1.5f,
                       Mathf.Max(s.x, ex) + 1.5f, Mathf.Max(s.y, ey) + 1.5f);
    }

    // ----------------------------------------------------------- collisions
    void Collisions()
    {
        // Each live shot hits at most the first entity in list order that its box touches, then
        // stops.
        foreach (Shot s in shots)
        {
            if (s.dead) continue;
            if (s.speed == 0) continue;
            Box sb = ShotBox(s);
            foreach (Ent e in ents)
            {
                // Crystals and markers let shots pass, and so do pylons already fading.
                if (e.dead || e.kind == Kind.Crystal || e.kind == Kind.Marker) continue;
                if (e.kind == Kind.Pylon && e.dying >= 0) continue;
                if (!KindBox(e.kind).At(e.x, e.y).Hits(sb)) continue;
                s.dead = true;
                switch (e.kind)
                {
                    // Pylons absorb shots, score nothing and fade over 12 steps.
                    case Kind.Pylon: e.dying = 12; break;
                    case Kind.Brute:
                        e.hp--; e.flash = 6;
                        Box bb = KindBox(e.kind);
                        // Knocks the brute 4 px along the shot and clamps its box inside the
                        // walls.
                        e.x = Mathf.Clamp(e.x + Lx(4, s.dir), WallLeft.r - bb.l, WallRight.l - bb.r);
                        e.y = Mathf.Clamp(e.y + Ly(4, s.dir), WallTop.b - bb.t, WallBottom.t - bb.b);
                        if (e.hp <= 0) Kill(e, s.dir);
                        else Sfx.Play(Sfx.Hit, 1f, 1f);
                        break;
                    case Kind.Bolt:
                    // Shots cancel bolts and shells without scoring or counting a kill.
                    case Kind.Shell:
                        e.dead = true;
                        break;
                    default:
                        Kill(e, s.dir);
                        break;
                }
                break;
            }
        }

        // Crystal pass: a player touching a crystal picks it up first; otherwise a brute touching
        // it crushes it and leaves a marker.
        foreach (Ent c in ents)
        {
            if (c.dead || c.kind != Kind.Crystal) continue;
            Box cb = KindBox(Kind.Crystal).At(c.x, c.y);
            if (playerAlive && PlayerBox.At(playerX, playerY).Hits(cb))
            {
                c.dead = true;
                // Pickups escalate within a wave: 1000, then 2000, then 3000.
                int val = crystalNum * 1000;
                points += val;
                crystalNum++;
                AddPopup(val, c.x, c.y - 32);
                Sfx.Play(Sfx.Crystal, 1f, 1f);
                continue;
            }
            foreach (Ent b in ents)
            {
                if (b.dead || b.kind != Kind.Brute) continue;
                if (KindBox(Kind.Brute).At(b.x, b.y).Hits(cb))
                {
                    c.dead = true;
                    Create(Kind.Marker, c.x, c.y);
                    Burst(c.x, c.y, new Color(0.6f, 1f, 1f), 12, 1, 3, 8, 16);
                    Sfx.Play(Sfx.Crushed, 1f, 1f);
                    break;
                }
            }
        }
        // Adds the markers from crushes and the minis from splitter kills to ents.
        Flush();
    }

    void Kill(Ent e, float shotDir)
    {
        e.dead = true;
        int val = Points(e.kind);
        points += val;
        testKills++;
        // Only hives and splitters score 1000 or more, so only they get a popup and the big-score
        // sound.
        if (val >= 1000)
        {
            AddPopup(val, e.x, e.y - 32);
            Sfx.Play(Sfx.BigScore, 1f, 1f);
        }
        else Sfx.Play(Sfx.EnemyDeath, 1f, 1f);
        // No burst while deadFlag is set.
        if (!deadFlag)
            Burst(e.x, e.y, KindColor(e.kind), IRange(6, 24), 1f, 3f, 8, 16);
        if (e.kind == Kind.Splitter)
        {
            // Minis land 48 px on either side of the splitter, at right angles to the shot. A shot
            // heading 0 gives d 90, putting them 48 px above and 48 px below.
            float d = shotDir + 90;
            Create(Kind.Mini, e.x + Lx(48, d), e.y + Ly(48, d));
            Create(Kind.Mini, e.x - Lx(48, d), e.y - Ly(48, d));
            Sfx.Play(Sfx.Split, 1f, 1f);
        }
    }

    /// <summary>
    /// Burst colours; with C's layout, C(0xFF) is red and C(0xFF0000) is blue.
    /// </summary>
    static Color KindColor(Kind k)
    {
        switch (k)
        {
            case Kind.Swarmer: return C(0xFF) ;
            case Kind.Sniper: return C(0xFF0000);
            case Kind.Mini: return C(0x00FF00);
            case Kind.Brute: return new Color(0.4f, 1f, 0.4f);
            case Kind.Hive: return new Color(0.3f, 0.5f, 1f);
            default: return new Color(1f, 0.6f, 0.2f);
        }
    }

    /// <summary>
    /// Nudges the popup 32 px back toward the room when it is within 32 px of a side or outside y
    /// 64..704.
    /// </summary>
    void AddPopup(int val, float x, float y)
    {
        if (x - 32 < 0) x += 32;
        if (x + 32 > RoomW) x -= 32;
        if (y < 64) y += 32;
        if (y > 704) y -= 32;
        popups.Add(new Popup { val = val, x = x, y = y, c1 = C(Choose(PopupColors)), c2 = C(Choose(PopupColors)) });
    }

    /// <summary>
    /// Flushes first so entities created this step are also checked. Removal walks backwards so
    /// indices stay valid.
    /// </summary>
    void Cleanup()
    {
        Flush();
        for (int i = ents.Count - 1; i >= 0; i--)
            if (ents[i].dead) { Destroy(ents[i].go); ents.RemoveAt(i); }
        for (int i = shots.Count - 1; i >= 0; i--)
            if (shots[i].dead) { Destroy(shots[i].go); shots.RemoveAt(i); }
    }

    // ------------------------------------------------------------ particles
    void Burst(float x, float y, Color c, int n, float sp0, float sp1, int l0, int l1)
    {
        // Spawns n particles in random whole-degree directions, at speeds from sp0 up to sp1 px
        // per step, each living l0 to l1 steps.
        for (int i = 0; i < n; i++)
        {
            float dir = rng.Next(361);
            float sp = R(sp0, sp1);
            Particle p = new Particle
            {
                x = x, y = y,
                vx = Lx(sp, dir), vy = Ly(sp, dir),
                max = IRange(l0, l1), c = c
            };
            p.go = new GameObject("p");
            p.sr = p.go.AddComponent<SpriteRenderer>();
            p.sr.sprite = Art.Pixel;
            p.sr.color = c;
            p.sr.sortingOrder = 7;
            // Square of 2, 4, 6 or 8 room px, converted to world units for the 1-unit Pixel
            // sprite.
            float s = IRange(1, 4) * 2f / PxPerUnit;
            p.go.transform.localScale = new Vector3(s, s, 1f);
            p.go.transform.position = W(x, y);
            parts.Add(p);
        }
    }

    void ParticlesTick()
    {
        // Particles freeze while paused, like the rest of play.
        if (paused) return;
        for (int i = parts.Count - 1; i >= 0; i--)
        {
            Particle p = parts[i];
            if (++p.life >= p.max) { Destroy(p.go); parts.RemoveAt(i); continue; }
            p.x += p.vx; p.y += p.vy;
        }
    }

    // ========================================================= visual update
    void SyncVisuals()
    {
        // Walls are recoloured every frame, so a new border colour shows as soon as PickWaveLook
        // sets it.
        foreach (SpriteRenderer wsr in walls) wsr.color = C(borderColor);
        if (playerAlive)
        {
            playerGo.transform.position = W(playerX, playerY);
            // Walk frames swap every 6 steps while moving.
            playerSr.sprite = (playerMoving && (tick / 6) % 2 == 0) ? Art.PlayerB : Art.Player;
        }
        Color bulletColor = C(BulletColors[bulletCol]);
        foreach (Shot s in shots)
        {
            s.go.transform.position = W(s.x, s.y);
            s.sr.color = bulletColor;
        }
        foreach (Ent e in ents)
        {
            if (e.dead) continue;
            e.go.transform.position = W(e.x, e.y);
            Color col = Color.white;
            float spin = 0;
            if (e.kind == Kind.Pylon)
            {
                // Pylon colours rotate through red, blue and then the wave tint.
                col = e.colorStep == 0 ? C(0xFF) : (e.colorStep == 1 ? C(0xFF0000) : C(pylonTint));
                // A fading pylon loses alpha linearly over its 12 dying steps.
                if (e.dying >= 0) col.a = e.dying / 12f;
            }
            if (e.kind == Kind.Swarmer)
                e.sr.sprite = e.speed > 0 && (tick / 4) % 2 == 0 ? Art.SwarmB : Art.SwarmA;
            if (e.kind == Kind.Crystal)
            {
                e.sr.sprite = e.speed > 0 && (tick / 8) % 2 == 0 ? Art.CrystalB : Art.Crystal;
                // Mirrored while the walk direction is 180.
                e.sr.flipX = e.wdir == 180;
            }
            // Hives spin 3° per global step, and bolts 12° per step of their own life.
            if (e.kind == Kind.Hive) spin = tick * 3;
            if (e.kind == Kind.Bolt) spin = e.life * 12;
            // Markers fade over their last 60 steps.
            if (e.kind == Kind.Marker) col.a = Mathf.Clamp01(e.alarm0 / 60f);
            if (e.spawnAnim > 0)
            {
                // Appear effect: blinks every 2 steps and unspins from 180° to 0. prog assumes 30
                // steps, so a mini's 24-step animation starts at prog 0.2.
                float prog = 1f - e.spawnAnim / 30f;
                col.a = (tick % 4) < 2 ? 0.3f + 0.7f * prog : 1f;
                spin = (1f - prog) * 180f;
            }
            // A hit brute shows pale and translucent for 6 steps, overriding the colours above.
            if (e.flash > 0) col = new Color(1f, 1f, 1f, 0.3f);
            e.sr.color = col;
            e.go.transform.rotation = Quaternion.Euler(0, 0, spin);
        }
        foreach (Particle p in parts)
        {
            p.go.transform.position = W(p.x, p.y);
            Color col = p.c;
            col.a = 1f - (float)p.life / p.max;
            p.sr.color = col;
        }
    }

    // ------------------------------------------------------------- game over
    void GameOver()
    {
        state = State.GameOver;
        DestroyWave();
        goPlace = -1;
        initials = "";
        initialsWait = -1;
        padLetter = 'A';
        goState = 1;
        // A positive goTimer shows the logo for 120 steps and then opens initials entry. A
        // negative one waits 180 steps and then returns to the menu. Automatic runs always take
        // the second path.
        goTimer = (!autoMode && IsHighScore(points)) ? 120 : -180;
    }

    void GameOverTick()
    {
        if (goState == 1)
        {
            if (goTimer > 0) { if (--goTimer == 0) { goState = 2; initials = ""; } }
            else if (goTimer < 0) { if (++goTimer == 0) GoMenu(); }
        }
        else if (goState == 2)
        {
            // Backspace also stops the wait to save, so the score waits for a new third character.
            if (eBack && initials.Length > 0) { initials = initials.Substring(0, initials.Length - 1); initialsWait = -1; }
            int v = GameInput.MenuStickVertical();
            if (menuCool == 0 && v != 0)
            {
                // Stick input steps the letter, wrapping from Z to A and from A to Z. After a move
                // it waits 8 steps before the next one.
                padLetter = (char)(padLetter - v);
                if (padLetter < 'A') padLetter = 'Z';
                if (padLetter > 'Z') padLetter = 'A';
                menuCool = 8;
            }
            if (menuCool > 0) menuCool--;
            // Confirm adds the pad letter only when a gamepad is connected; keyboard typing
            // arrives through OnText instead.
            if (eConfirm && initials.Length < 3 && Gamepad.all.Count > 0)
                initials += padLetter.ToString();
            // Three characters start a 30-step wait before saving, which leaves time for a
            // backspace.
            if (initials.Length == 3 && initialsWait < 0) initialsWait = 30;
            if (initialsWait > 0 && --initialsWait == 0)
            {
                goPlace = AddHighScore(initials, points);
                SaveScores();
                goState = 3;
                goTimer = 360;
            }
        }
        else if (goState == 3)
        {
            // The score list stays for 360 steps (6 s).
            if (--goTimer <= 0) GoMenu();
        }
    }

    /// <summary>
    /// Accepts letters and digits, upper-cased, only on the initials screen and only up to 3
    /// characters.
    /// </summary>
    void OnText(char ch)
    {
        if (state != State.GameOver || goState != 2) return;
        if (initials.Length >= 3) return;
        if (char.IsLetterOrDigit(ch)) initials += char.ToUpperInvariant(ch);
    }

    /// <summary>
    /// A score must strictly beat some entry, so a tie with the 10th entry does not qualify.
    /// </summary>
    bool IsHighScore(int v)
    {
        for (int i = 0; i < 10; i++)
            if (v > hsValues[i]) return true;
        return false;
    }

    /// <summary>
    /// Inserts before the first lower entry, shifting the rest down and dropping the last; returns
    /// the row, or -1 if none. Example: 5000 into [9000, 4000, …] lands at row 1.
    /// </summary>
    int AddHighScore(string name, int v)
    {
        for (int i = 0; i < 10; i++)
        {
            if (v > hsValues[i])
            {
                for (int j = 9; j > i; j--)
                {
                    hsValues[j] = hsValues[j - 1];
                    hsNames[j] = hsNames[j - 1];
                }
                hsValues[i] = v;
                hsNames[i] = name;
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Stored as two '|'-joined strings. A missing, empty or unparsable slot falls back to "---"
    /// and 0, so a first run shows a blank table.
    /// </summary>
    void LoadScores()
    {
        string sn = PlayerPrefs.GetString("hs_names", "");
        string sv = PlayerPrefs.GetString("hs_values", "");
        string[] names = sn.Split('|');
        string[] vals = sv.Split('|');
        for (int i = 0; i < 10; i++)
        {
            hsNames[i] = (i < names.Length && names[i].Length > 0) ? names[i] : "---";
            int v;
            hsValues[i] = (i < vals.Length && int.TryParse(vals[i], out v)) ? v : 0;
        }
    }

    void SaveScores()
    {
        // Joined in table order, the format LoadScores splits.
        PlayerPrefs.SetString("hs_names", string.Join("|", hsNames));
        string[] vals = new string[10];
        for (int i = 0; i < 10; i++) vals[i] = hsValues[i].ToString(CultureInfo.InvariantCulture);
        PlayerPrefs.SetString("hs_values", string.Join("|", vals));
        PlayerPrefs.Save();
    }

    // =============================================================== autopilot
    void Autopilot()
    {
        // Drives the scripted input. It aims at the nearest swarmer, sniper, mini, bolt, hive or
        // splitter, and flees the nearest harmful thing closer than 110 px; otherwise it wanders
        // on a Lissajous path driven by tick.
        Ent near = null, threat = null;
        float nd = float.MaxValue, td = float.MaxValue;
        foreach (Ent e in ents)
        {
            if (e.dead || e.kind == Kind.Marker || e.kind == Kind.Crystal || e.kind == Kind.Pylon) continue;
            float d = Mathf.Sqrt((e.x - playerX) * (e.x - playerX) + (e.y - playerY) * (e.y - playerY));
            if (CountsForClear(e.kind) || e.kind == Kind.Bolt || e.kind == Kind.Hive || e.kind == Kind.Splitter)
                if (d < nd) { nd = d; near = e; }
            if (Harmful(e.kind) && d < td) { td = d; threat = e; }
        }
        float phase = tick / 60f;
        Vector2 move = new Vector2(Mathf.Cos(phase * 0.9f), Mathf.Sin(phase * 1.3f));
        // Room y points down, so y is negated here. The move vector points away from the threat,
        // and the fire vector toward the target, in a y-up frame.
        if (threat != null && td < 110)
            move = new Vector2(playerX - threat.x, threat.y - playerY).normalized;
        GameInput.ScriptMove = move;
        // Fires right when nothing is targetable.
        GameInput.ScriptFire = near != null
            ? new Vector2(near.x - playerX, playerY - near.y).normalized
            : Vector2.right;
    }

    // =============================================================== test runner
    void TestModes()
    {
        // The screenshot waits for 120 displayed frames of play. The self-test waits for 540 logic
        // steps (9 s) once out of the menu. Any automatic run quits after 60 s of real time.
        if (screenshotPath != null && !captureStarted && framesInGame >= 120)
        {
            captureStarted = true;
            StartCoroutine(CaptureAndQuit(screenshotPath));
        }
        if (selfTestPath != null && !captureStarted && state != State.Menu && tick >= 540)
        {
            captureStarted = true;
            WriteSelfTest(selfTestPath);
            Application.Quit();
        }
        if (autoMode && Time.realtimeSinceStartup > 60f) Application.Quit();
    }

    /// <summary>
    /// Waits for the end of the frame so ReadPixels copies the finished image. It then writes a
    /// PNG, creating the folder if needed, and quits whether or not the write worked.
    /// </summary>
    IEnumerator CaptureAndQuit(string path)
    {
        yield return new WaitForEndOfFrame();
        try
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            Texture2D tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
            tex.Apply();
            File.WriteAllBytes(path, tex.EncodeToPNG());
        }
        catch (Exception ex) { Debug.LogError("Screenshot failed: " + ex); }
        Application.Quit();
    }

    /// <summary>
    /// Quotes a string for JSON, escaping only backslashes and double quotes.
    /// </summary>
    static string J(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Writes four pass/fail steps as JSON: moved more than 1 unit (32 px), fired and killed at
    /// least once, painted all three HUD parts, and spawned at least one thing.
    /// </summary>
    void WriteSelfTest(string path)
    {
        bool moved = testDistance > 1f;
        bool acted = testShots > 0 && testKills > 0;
        bool hudOk = hudScore && hudLives && hudWave;
        var sb = new System.Text.StringBuilder();
        sb.Append("{\"version\": 1, \"steps\": [");
        sb.Append("{\"step\": \"move\", \"passed\": " + (moved ? "true" : "false")
            + ", \"detail\": " + J("player moved " + (testDistance * PxPerUnit).ToString("0", CultureInfo.InvariantCulture)
                + " px at 3 px per step with 8-way stick/WASD input") + "},");
        sb.Append("{\"step\": \"act\", \"passed\": " + (acted ? "true" : "false")
            + ", \"detail\": " + J("fired " + testShots + " shots (one per 10 steps) with 8-way right-stick/arrow input, destroyed " + testKills
                + " enemies, score " + points) + "},");
        sb.Append("{\"step\": \"hud\", \"passed\": " + (hudOk ? "true" : "false")
            + ", \"detail\": " + J("score " + (hudScore ? "drawn" : "missing") + ", reserve lives "
                + (hudLives ? "drawn" : "missing") + ", wave " + (hudWave ? "drawn" : "missing")) + "},");
        sb.Append("{\"step\": \"enemies\", \"passed\": " + (testSpawned > 0 ? "true" : "false")
            + ", \"detail\": " + J(testSpawned + " things spawned by the wave rules; wave " + wave
                + ", reserve lives " + extraLives) + "}");
        sb.Append("]}");
        try
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(path, sb.ToString());
        }
        catch (Exception ex) { Debug.LogError("Self-test write failed: " + ex); }
    }

    // ================================================================ drawing
    void RoomToScreen()
    {
        // Projects the room corners through the camera. GUI y counts down from the top, so it is
        // flipped against Screen.height. gs is screen px per room px: a 1024-px-wide window
        // showing the whole room gives gs 1.
        Vector3 a = cam.WorldToScreenPoint(W(0f, 0f));
        Vector3 b = cam.WorldToScreenPoint(W(RoomW, RoomH));
        gx0 = a.x;
        gy0 = Screen.height - a.y;
        gs = (b.x - a.x) / RoomW;
    }

    void Text(float x, float y, string s, float scale, Color c, int halign /*0 left,1 center,2 right*/)
    {
        // Font size is 7 px per unit of scale at gs 1, never below 8, so scale 4 in a 1024-wide
        // window gives 28.
        int fs = Mathf.Max(8, Mathf.RoundToInt(7 * scale * gs));
        st.fontSize = fs;
        st.alignment = halign == 1 ? TextAnchor.MiddleCenter : (halign == 0 ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight);
        // A 2000-px box anchored by its left, centre or right edge lets the alignment do the
        // placing; y is the text's vertical centre.
        float w = 2000f, h = fs * 1.6f;
        float px = gx0 + x * gs, py = gy0 + y * gs;
        float left = halign == 1 ? px - w / 2 : (halign == 0 ? px : px - w);
        st.normal.textColor = c;
        GUI.Label(new Rect(left, py - h / 2, w, h), s, st);
    }

    void OnGUI()
    {
        // GUI.skin is only usable inside OnGUI, so the style and scanline texture are built on the
        // first call.
        if (st == null)
        {
            st = new GUIStyle(GUI.skin.label);
            st.fontStyle = FontStyle.Bold;
            st.wordWrap = false;
            st.clipping = TextClipping.Overflow;
            // A 1×3 texture with one dark row. Tiled Screen.height/3 times, it darkens every third
            // screen row.
            scan = new Texture2D(1, 3);
            scan.filterMode = FilterMode.Point;
            scan.wrapMode = TextureWrapMode.Repeat;
            scan.SetPixels(new[] { new Color(0, 0, 0, 0.45f), new Color(0, 0, 0, 0), new Color(0, 0, 0, 0) });
            scan.Apply();
        }
        RoomToScreen();
        // The HUD flags are set only on Repaint, when something is really drawn, not on layout or
        // input passes.
        bool repaint = Event.current.type == EventType.Repaint;

        if (state == State.Menu)
        {
            DrawMenu();
        }
        else if (state == State.GameOver)
        {
            DrawGameOver();
        }
        else
        {
            if (transition) DrawTransition();
            else
            {
                Text(256, 32, points.ToString(CultureInfo.InvariantCulture), 4, C(scoreColor), 1);
                // Up to 30 reserve-life icons, 16 room px square and 18 px apart starting at x
                // 332.
                for (int i = 0; i < Mathf.Min(extraLives, 30); i++)
                {
                    float ex = 332 + i * 18, ey = 32;
                    GUI.DrawTexture(new Rect(gx0 + (ex - 8) * gs, gy0 + (ey - 16) * gs, 16 * gs, 16 * gs),
                        Art.Player.texture);
                }
                Text(488, 736, wave.ToString(CultureInfo.InvariantCulture), 4, C(waveColor1), 2);
                Text(550, 736, "WAVE", 4, C(waveColor2), 0);
                if (repaint) { hudScore = true; hudLives = true; hudWave = true; }

                foreach (Popup pu in popups)
                {
                    // Shows the thousands as a number in c1, right-aligned, next to "000" in c2
                    // left-aligned at the same point; 3000 shows as "3" and "000".
                    Text(pu.x - 8, pu.y, (pu.val / 1000).ToString(CultureInfo.InvariantCulture), 3, pu.c1, 2);
                    Text(pu.x - 8, pu.y, "000", 3, pu.c2, 0);
                }

                // Blinks on and off every 8 steps.
                if (extraLifeFlash > 0 && (extraLifeFlash / 8) % 2 == 0)
                    Text(712, 32, "EXTRA LIFE", 3, Color.white, 1);
            }

            if (paused)
            {
                Text(528, CY, "PAUSED", 6, Color.white, 1);
                Text(CX, 448, "ESC / START  RESUME     Q / BACK  MENU", 2.2f, new Color(.8f, .8f, .8f), 1);
            }
        }

        // retro scanlines (arcade FX option only)
        if (arcadeFx && repaint)
            GUI.DrawTextureWithTexCoords(new Rect(0, 0, Screen.width, Screen.height), scan,
                new Rect(0, 0, 1, Screen.height / 3f));
    }

    /// <summary>
    /// Draws 12 nested rectangle outlines that shrink toward the centre and wrap around, with
    /// colours stepping every 10 steps. Ring i's inset is ((i/12) + 2t) mod 1 of half the room
    /// height; at transitionT 60, t is 0.5 and ring 0 is back at the border. The x inset is scaled
    /// by 1024/768 so each ring keeps the room's shape.
    /// </summary>
    void DrawTransition()
    {
        float t = transitionT / 120f;
        for (int i = 0; i < 12; i++)
        {
            float h = ((i / 12f) + t * 2f) % 1f * RoomH / 2f;
            Color c = C(BorderColors[(i + transitionT / 10) % BorderColors.Length]);
            c.a = 0.85f;
            GUI.color = c;
            // rectangle of thickness 10 in room units
            float x0t = h * RoomW / RoomH;
            float rx = gx0 + x0t * gs, ry = gy0 + h * gs;
            float rw = (RoomW - 2 * x0t) * gs, rh = (RoomH - 2 * h) * gs;
            float th = 10 * gs;
            // Rings too small to hold their 10-unit edges are skipped.
            if (rw > th * 2 && rh > th * 2)
            {
                GUI.DrawTexture(new Rect(rx, ry, rw, th), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(rx, ry + rh - th, rw, th), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(rx, ry, th, rh), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(rx + rw - th, ry, th, rh), Texture2D.whiteTexture);
            }
        }
        // GUI.color persists across GUI calls, so it is reset for later drawing.
        GUI.color = Color.white;
    }

    void DrawMenu()
    {
        // The title hue completes a cycle about every 6.7 seconds.
        float hue = (Time.time * 0.15f) % 1f;
        Text(CX, 150, "BOTSTORM 3000", 9, Color.HSVToRGB(hue, 0.7f, 1f), 1);
        Text(CX, 215, "TWIN-STICK ARENA SHOOTER", 2.4f, new Color(0.7f, 0.7f, 0.9f), 1);
        Text(1000, 748, "V" + Application.version, 2f, new Color(0.5f, 0.5f, 0.6f), 2);

        if (showScores)
        {
            for (int i = 0; i < 10; i++)
            {
                Text(448, 260 + i * 40, hsNames[i], 4, Color.white, 1);
                Text(576, 260 + i * 40, hsValues[i].ToString(CultureInfo.InvariantCulture), 4, Color.white, 0);
            }
            return;
        }

        // The item order must match the menuSel cases in MenuTick.
        string[] items = { "PLAY", "HIGHSCORES", "ARCADE FX " + (arcadeFx ? "ON" : "OFF"),
                           "FULLSCREEN " + (Screen.fullScreenMode != FullScreenMode.Windowed ? "ON" : "OFF"), "EXIT GAME" };
        // Items sit 48 room px apart from CY+16, with the cursor 32 px to their left.
        for (int i = 0; i < items.Length; i++)
            Text(CX - 128, CY + 16 + i * 48, items[i], 5, i == menuSel ? new Color(1f, 0.9f, 0.3f) : Color.white, 0);
        Text(CX - 160, CY + 16 + menuSel * 48, ">", 5, new Color(1f, 0.9f, 0.3f), 1);

        Text(CX, 660, "MOVE  W A S D / LEFT STICK      FIRE  ARROWS / RIGHT STICK", 2.2f, new Color(0.5f, 1f, 1f), 1);
        // Rechecked on every GUI pass, so the prompt updates when a controller is plugged in.
        string pad = GameInput.ControllerName();
        Text(CX, 700, pad != null ? "CONTROLLER: " + pad.ToUpperInvariant() : "NO CONTROLLER FOUND - PLUG ONE IN ANY TIME",
            2, pad != null ? new Color(0.5f, 1f, 0.5f) : new Color(1f, 0.6f, 0.4f), 1);
    }

    void DrawGameOver()
    {
        if (goState == 1)
            Text(CX, 320, "GAME OVER", 6, Color.white, 1);
        if (goState == 2)
        {
            Text(CX, 192, "NEW HIGH SCORE", 5, Color.white, 1);
            Text(CX, 320, "ENTER YOUR INITIALS:", 5, Color.white, 1);
            // The pad letter blinks every 15 steps after the typed initials while a gamepad is
            // connected and fewer than 3 are typed.
            string typed = initials + ((initials.Length < 3 && Gamepad.all.Count > 0 && (tick / 15) % 2 == 0)
                ? padLetter.ToString() : "");
            Text(CX, CY, typed, 6, Color.white, 1);
            if (Gamepad.all.Count > 0)
                Text(CX, 480, "STICK UP/DOWN PICKS A LETTER, A ENTERS IT", 2, new Color(0.7f, 0.7f, 0.9f), 1);
        }
        if (goState == 3)
        {
            for (int i = 0; i < 10; i++)
            {
                // The new entry is drawn in C(0xFF), which is red.
                Color c = i == goPlace ? C(0xFF) : Color.white;
                Text(448, 128 + i * 48, hsNames[i], 4, c, 1);
                Text(576, 128 + i * 48, hsValues[i].ToString(CultureInfo.InvariantCulture), 4, c, 0);
            }
        }
    }
}
