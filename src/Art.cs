/*
 * Builds all of the game's sprites at run time from text pixel art: each string row is a line of
 * palette letters, and Make turns the rows into a point-filtered texture and sprite. Init must run
 * once before any sprite field is read. It fills the static fields that Game assigns to renderers,
 * and it also builds a 1×1 white Pixel and a tiling Grid. The same file defines Box, an
 * axis-aligned rectangle in room pixels used for the hit and wall tests. It also defines the plain
 * data records Ent, Shot, Particle and Popup, which Game creates, steps each fixed step and
 * destroys.
 */
using UnityEngine;
using UnityEngine.Audio;
using System.Collections.Generic;
using static UnityEngine.Mathf;

/// <summary>
/// All members are static; every sprite field stays null until Init has run.
/// </summary>
public static class Art
{
    /// <summary>
    /// Pixels per world unit for every sprite Make creates, so a 12-px-tall sprite is one world
    /// unit before Game rescales it. Game itself uses 32 room px per unit, and its SetVisualHeight
    /// converts between the two scales.
    /// </summary>
    public const float PPU = 12f;

    /// <summary>
    /// Keys are case-sensitive, so 'g' and 'G' are different colours. Any character not in this
    /// table, including '.', becomes a fully transparent pixel in Make.
    /// </summary>
    static readonly Dictionary<char, Color32> Pal = new Dictionary<char, Color32>
    {
        {'c', new Color32(60, 230, 255, 255)},    // cyan
        {'w', new Color32(255, 255, 255, 255)},   // white
        {'b', new Color32(40, 110, 255, 255)},    // blue
        {'B', new Color32(20, 50, 160, 255)},     // dark blue
        {'r', new Color32(255, 50, 60, 255)},     // red
        {'y', new Color32(255, 230, 40, 255)},    // yellow
        {'K', new Color32(20, 20, 30, 255)},      // near-black
        {'o', new Color32(255, 150, 30, 255)},    // orange
        {'O', new Color32(220, 80, 10, 255)},     // dark orange
        {'g', new Color32(80, 255, 90, 255)},     // green
        {'G', new Color32(20, 140, 40, 255)},     // dark green
        {'W', new Color32(255, 255, 220, 255)},   // pale
        {'L', new Color32(200, 255, 60, 255)},    // lime
        {'p', new Color32(200, 70, 255, 255)},    // purple
        {'P', new Color32(255, 60, 200, 255)},    // magenta
        {'C', new Color32(170, 250, 255, 255)},   // pale cyan
        {'S', new Color32(255, 120, 80, 255)},    // salmon
        {'e', new Color32(150, 150, 165, 255)},   // gray
        {'E', new Color32(95, 95, 110, 255)},     // dark gray
    };

    /// <summary>
    /// Filled by Init and read by Game whenever it creates a renderer.
    /// </summary>
    public static Sprite Player;
    public static Sprite Aim;
    /// <summary>
    /// SyncVisuals alternates these two frames while a swarmer is moving.
    /// </summary>
    public static Sprite SwarmA, SwarmB; // swarmer walk frames
    public static Sprite Mine;
    public static Sprite Brute;
    public static Sprite Sniper;
    public static Sprite Splitter;
    public static Sprite Mini;
    public static Sprite Hive;
    public static Sprite Crystal, Shot, Bolt, Pixel, Grid;
    /// <summary>
    /// Game picks one index with rng.Next(Pylons.Length) in PickWaveLook, so the pylons created
    /// after that call share one shape.
    /// </summary>
    public static Sprite[] Pylons;     // four pylon variants
    public static Sprite Shell;
    public static Sprite Marker;
    /// <summary>
    /// CrystalB is the second walk frame for crystals, swapped in every other 8 steps while they
    /// move.
    /// </summary>
    public static Sprite PlayerDie, CrystalB;
    /// <summary>
    /// Second player walk frame, swapped in every 6 steps while the player moves.
    /// </summary>
    public static Sprite PlayerB;

    // Rows are written top-to-bottom and Make() flips them, since Unity
    // textures are bottom-up. '.' (or any unknown letter) is transparent;
    // short rows are padded with transparent pixels.
    public static Sprite Make(string name, string[] rows)
    {
        // Width comes from the first row only. Later rows longer than that are cut at that width,
        // and shorter ones are padded. An empty rows array throws on rows[0].
        int height = rows.Length;
        int width = rows[0].Length;
        // There are no mipmaps, and point filtering keeps pixels hard-edged when scaled up. Clamp
        // stops pixels from one edge being sampled at the opposite edge.
        Texture2D tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Point;
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.name = name;
        Color32[] px = new Color32[width * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                char ch = x < rows[y].Length ? rows[y][x] : '.';
                Color32 col;
                // Text row y lands in texture row height-1-y. For the 3-row aim sprite, text row 0
                // becomes texture row 2, the top row. The index row*width+x is the row-major
                // layout that SetPixels32 expects.
                px[(height - 1 - y) * width + x] = Pal.TryGetValue(ch, out col) ? col : new Color32(0, 0, 0, 0);
            }
        }
        // SetPixels32 only changes the CPU-side copy; Apply uploads it so the sprite shows these
        // pixels.
        tex.SetPixels32(px);
        tex.Apply();
        // The pivot is the centre, so Game places sprites by their middle. At PPU 12, a 13×15
        // sprite is 13/12 by 15/12 units before scaling.
        Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), PPU);
        sprite.name = name;
        return sprite;
    }

    /// <summary>
    /// Called from Game.Awake before anything reads a sprite field.
    /// </summary>
    public static void Init()
    {
        if (Player != null) return; // already built; a rebuild would leak textures
        // This sprite is 13 columns by 15 rows. With PlayerB it forms the two walk frames, which
        // differ only in the lower leg rows.
        Player = Make("player", new[] {
            "....ooooo....",
            "...oyyyyyo...",
            "...gggoggg...",
            "...gKgogKg...",
            "....oSSSo....",
            ".....www.....",
            "...wwwpwww...",
            ".ppwwwpwwwpp.",
            ".pp.wwpww.pp.",
            ".pp.wwpww.pp.",
            ".pp.wwwww.pp.",
            "....ww.ww....",
            "....ww.ww....",
            "....ww.ww....",
            "...eww.wwe...",
        });
        PlayerB = Make("playerB", new[] {
            "....ooooo....",
            "...oyyyyyo...",
            "...gggoggg...",
            "...gKgogKg...",
            "....oSSSo....",
            ".....www.....",
            "...wwwpwww...",
            ".ppwwwpwwwpp.",
            ".pp.wwpww.pp.",
            ".pp.wwpww.pp.",
            ".pp.wwwww.pp.",
            "....ww.ww....",
            "...ww...ww...",
            "...ww...ww...",
            "..eww...wwe..",
        });
        Aim = Make("aim", new[] {
            ".w.",
            "www",
            ".w.",
        });
        // Sprite pixel sizes differ from kind to kind. Game rescales each one to its own visH
        // through SetVisualHeight, so the drawn size does not depend on the row count.
        SwarmA = Make("swarmA", new[] {
            "r...r...r",
            ".r.rrr.r.",
            "..rryrr..",
            ".rryyyrr.",
            "rrryKyrrr",
            ".rryyyrr.",
            "..rryrr..",
            ".r.rrr.r.",
            "r...r...r",
        });
        SwarmB = Make("swarmB", new[] {
            "....r....",
            "..r.r.r..",
            "...rrr...",
            ".rryyyrr.",
            "rrryKyrrr",
            ".rryyyrr.",
            "...rrr...",
            "..r.r.r..",
            "....r....",
        });
        Mine = Make("mine", new[] {
            "..y.y..",
            ".yyyyy.",
            "yyoooyy",
            ".yoKoy.",
            "yyoooyy",
            ".yyyyy.",
            "..y.y..",
        });
        Brute = Make("brute", new[] {
            "...ggggggg...",
            "..gGGGGGGGg..",
            ".gGGgggggGGg.",
            "gGGg.....gGGg",
            "gGg.WW.WW.gGg",
            "gGg.WW.WW.gGg",
            "gGg.......gGg",
            "gGg.LLLLL.gGg",
            "gGGg.....gGGg",
            ".gGGgggggGGg.",
            "..gGGGGGGGg..",
            "...ggggggg...",
            ".gg.......gg.",
        });
        Sniper = Make("sniper", new[] {
            "...ppppp...",
            "..pPPPPPp..",
            ".pP.....Pp.",
            "pP..www..Pp",
            "pP.wwKww.Pp",
            "pP.wKKKw.Pp",
            "pP.wwKww.Pp",
            "pP..www..Pp",
            ".pP.....Pp.",
            "..pPPPPPp..",
            "...ppppp...",
        });
        Splitter = Make("splitter", new[] {
            "..oo...oo..",
            ".oOOo.oOOo.",
            "oOOOOoOOOOo",
            "oOyOOoOOyOo",
            "oOOOOoOOOOo",
            ".oOOo.oOOo.",
            "..oo...oo..",
        });
        Mini = Make("mini", new[] {
            ".oOo.",
            "oOyOo",
            "oOOOo",
            ".oOo.",
            "..o..",
        });
        Hive = Make("hive", new[] {
            "....bbbbb....",
            "..bbBBBBBbb..",
            ".bBBbBBBbBBb.",
            ".bBbbbBbbbBb.",
            "bBBbBbbbBbBBb",
            "bBBBbbWbbBBBb",
            "bBBbbWWWbbBBb",
            "bBBBbbWbbBBBb",
            "bBBbBbbbBbBBb",
            ".bBbbbBbbbBb.",
            ".bBBbBBBbBBb.",
            "..bbBBBBBbb..",
            "....bbbbb....",
        });
        Crystal = Make("survivorA", new[] {
            "...yyy...",
            "..yyyyy..",
            "..yySSy..",
            "..ySSSS..",
            "...SSS...",
            "..bbbbb..",
            ".bbbbbbb.",
            ".bSbbbSb.",
            ".bSbbbSb.",
            "..rrrrr..",
            "..bbbbb..",
            "..bb.bb..",
            "..ee.ee..",
            "..ee.ee..",
            "..ee.ee..",
            ".rrE.Err.",
        });
        CrystalB = Make("survivorB", new[] {
            "...yyy...",
            "..yyyyy..",
            "..yySSy..",
            "..ySSSS..",
            "...SSS...",
            "..bbbbb..",
            ".bbbbbbb.",
            ".bSbbbSb.",
            ".bSbbbSb.",
            "..rrrrr..",
            "..bbbbb..",
            ".bb...bb.",
            ".ee...ee.",
            ".ee...ee.",
            "ee.....ee",
            "rE.....Er",
        });
        Shot = Make("shot", new[] {
            ".c.",
            "cwc",
            "cwc",
            "cwc",
            "cwc",
            "cwc",
            "cwc",
            ".c.",
        });
        Bolt = Make("bolt", new[] {
            "..P..",
            ".PwP.",
            "PwwwP",
            ".PwP.",
            "..P..",
        });
        // All four variants are 8×8, so swapping the shape per wave does not change a pylon's
        // drawn size or its hit box.
        Pylons = new Sprite[] {
            Make("pylonA", new[] {
                "...ww...",
                "..wwww..",
                ".ww..ww.",
                "ww.ww.ww",
                "ww.ww.ww",
                ".ww..ww.",
                "..wwww..",
                "...ww...",
            }),
            Make("pylonB", new[] {
                "wwwwwwww",
                "w......w",
                "w.wwww.w",
                "w.w..w.w",
                "w.w..w.w",
                "w.wwww.w",
                "w......w",
                "wwwwwwww",
            }),
            Make("pylonC", new[] {
                "w..ww..w",
                ".w.ww.w.",
                "..wwww..",
                "wwwwwwww",
                "wwwwwwww",
                "..wwww..",
                ".w.ww.w.",
                "w..ww..w",
            }),
            Make("pylonD", new[] {
                "..w..w..",
                "..w..w..",
                "wwwwwwww",
                "..w..w..",
                "..w..w..",
                "wwwwwwww",
                "..w..w..",
                "..w..w..",
            }),
        };
        Shell = Make("shell", new[] {
            ".ggg.",
            "gGwGg",
            "gwwwg",
            "gGwGg",
            ".ggg.",
        });
        Marker = Make("marker", new[] {
            "r...r",
            ".r.r.",
            "..r..",
            ".r.r.",
            "r...r",
        });
        PlayerDie = Make("playerdie", new[] {
            "c...c...c",
            ".c..w..c.",
            "..c.w.c..",
            "...www...",
            "cwwwcwwwc",
            "...www...",
            "..c.w.c..",
            ".c..w..c.",
            "c...c...c",
        });

        // The Pixel texture is built directly. At 1 pixel per unit the sprite is exactly one world
        // unit square, so a transform scale is its size in units; walls and particles depend on
        // this.
        Texture2D pixelTex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        pixelTex.filterMode = FilterMode.Point;
        pixelTex.SetPixel(0, 0, Color.white);
        pixelTex.Apply();
        Pixel = Sprite.Create(pixelTex, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 1f);

        // A 24×24 tile whose row 0 and column 0 use the line colour. With Repeat wrap, tiling it
        // draws a grid line every 24 texels.
        Texture2D gridTex = new Texture2D(24, 24, TextureFormat.RGBA32, false);
        gridTex.filterMode = FilterMode.Point;
        gridTex.wrapMode = TextureWrapMode.Repeat;
        Color32 line = new Color32(18, 26, 60, 255);
        Color32 fill = new Color32(4, 4, 12, 255);
        Color32[] cells = new Color32[24 * 24];
        for (int y = 0; y < 24; y++)
        {
            for (int x = 0; x < 24; x++)
            {
                cells[y * 24 + x] = (x == 0 || y == 0) ? line : fill;
            }
        }
        gridTex.SetPixels32(cells);
        gridTex.Apply();
        // The FullRect mesh keeps the whole quad, which tiled sprite drawing needs. At PPU 12 one
        // tile is 2 world units, or 64 room px in Game's scale.
        Grid = Sprite.Create(gridTex, new Rect(0f, 0f, 24f, 24f), new Vector2(0.5f, 0.5f), PPU, 0u, SpriteMeshType.FullRect);
    }
}

/// <summary>
/// Axis-aligned rectangle in room pixels. Room y grows downward, so t is the smaller y and b the
/// larger. KindBox values are offsets from an entity's centre, and At turns them into room
/// coordinates.
/// </summary>
public struct Box
{
    public float l;
    public float t;
    public float r;
    public float b;

    public Box(float l, float t, float r, float b)
    {
        this.l = l;
        this.t = t;
        this.r = r;
        this.b = b;
    }

    /// <summary>
    /// Example: offsets (-8,-16,8,16) moved to (100,200) give l 92, t 184, r 108, b 216.
    /// </summary>
    public Box At(float x, float y)
    {
        return new Box(x + l, y + t, x + r, y + b);
    }

    /// <summary>
    /// The comparisons are strict, so boxes that only share an edge do not hit: a box with r 16
    /// misses one with l 16. A zero-size box can still hit a box that strictly contains its point.
    /// </summary>
    public bool Hits(Box o)
    {
        return l < o.r && r > o.l && t < o.b && b > o.t;
    }
}

/// <summary>
/// One arena object of any Kind. Which fields matter depends on the kind, and Game.EntTick reads
/// them. Positions are room pixels, and dir is in degrees, with 90 pointing up the screen.
/// </summary>
public class Ent
{
    public Kind kind;
    public GameObject go;
    public SpriteRenderer sr;
    public float x;
    public float y;
    /// <summary>
    /// Position before this step's move. Minis restore it when their move ends inside a wall.
    /// </summary>
    public float xprev;
    public float yprev;
    public float speed;
    public float dir;
    /// <summary>
    /// Steps left of the appear animation. When it reaches zero, EntTick runs kind-specific
    /// start-up: swarmer and brute timers begin, and snipers and minis become active.
    /// </summary>
    public int spawnAnim;
    public bool dead;
    /// <summary>
    /// Swarmer only. It grows to at most 19 and shortens the wait between lunges.
    /// </summary>
    public int haste;
    /// <summary>
    /// Walk direction for brutes and crystals, always 0, 90, 180 or 270.
    /// </summary>
    public int wdir;
    /// <summary>
    /// Steps of pale flash left after a brute is hit.
    /// </summary>
    public int flash;
    /// <summary>
    /// Shell bounce cooldown in steps.
    /// </summary>
    public int cool;
    /// <summary>
    /// Pylon colour index, cycling 0, 1, 2.
    /// </summary>
    public int colorStep;
    /// <summary>
    /// Steps lived. Bolts use it for spin, and shells use it to aim once on their first step.
    /// </summary>
    public int life;
    /// <summary>
    /// Shell velocity in room px per step; every other kind moves by speed and dir instead.
    /// </summary>
    public float vx;
    public float vy;
    /// <summary>
    /// Drawn height in room pixels, passed to SetVisualHeight.
    /// </summary>
    public float visH;
    /// <summary>
    /// Countdowns stepped by Game.Dec, where -1 means off. What each one triggers depends on the
    /// kind.
    /// </summary>
    public int alarm0 = -1;
    public int alarm1 = -1;
    public int alarm2 = -1;
    public int alarm3 = -1;
    /// <summary>
    /// Snipers and minis fire only while this is true. Create clears it, and it is set again when
    /// spawnAnim ends.
    /// </summary>
    public bool active = true;
    /// <summary>
    /// Only brutes are given more than one hit, at 4.
    /// </summary>
    public int hp = 1;
    /// <summary>
    /// -1 means not dying. A pylon that is shot counts down from 12, fading, and is marked dead at
    /// 0.
    /// </summary>
    public int dying = -1;
}

/// <summary>
/// Player bullet. Its position is the tail, and ShotBox extends 15 px ahead of it along dir.
/// </summary>
internal class Shot
{
    public GameObject go;
    public SpriteRenderer sr;
    public float x;
    public float y;
    public float dir;
    public float speed;
    public bool dead;
    /// <summary>
    /// speed stays 0 until ShotsTick counts this down, and Collisions skips shots whose speed is 0.
    /// </summary>
    public int wait = 1;
}

/// <summary>
/// life counts up from 0. At max the particle is destroyed, and its alpha falls linearly from 1 to
/// 0 along the way.
/// </summary>
internal class Particle
{
    public GameObject go;
    public SpriteRenderer sr;
    public float x;
    public float y;
    public float vx;
    public float vy;
    public int life;
    public int max;
    public Color c;
}

/// <summary>
/// Score popup drawn by OnGUI as text; it has no GameObject.
/// </summary>
internal class Popup
{
    /// <summary>
    /// Drawn as val/1000 followed by a fixed "000".
    /// </summary>
    public int val;
    public float x;
    public float y;
    /// <summary>
    /// Steps shown so far; the popup is removed at 60.
    /// </summary>
    public int t;
    /// <summary>
    /// Both colours are re-picked every time this reaches 6.
    /// </summary>
    public int colT;
    /// <summary>
    /// c1 colours the thousands digits, and c2 colours the "000".
    /// </summary>
    public Color c1;
    public Color c2;
}
