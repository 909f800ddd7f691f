/*
 * Builds every sound effect at startup from generated sample arrays and plays them through a fixed
 * ring of AudioSources. Init must run first, because it attaches the sources to the host and fills
 * the public clip fields; until then Play returns without sound. Data renders one frequency glide
 * with a chosen waveform and a squared decay. Sweep wraps one glide, Seq joins fixed-pitch notes
 * end to end, and Mix sums two finished clips. The file also declares the Kind enumeration.
 */
using UnityEngine;

public enum Kind
{
    Swarmer, Brute, Hive, Sniper, Splitter, Mini, Pylon, Crystal, Bolt, Shell,
    Marker,
}

/// <summary>
/// Procedural audio: tiny synthesized sound effects (no asset files). Oscillator + simple
/// envelope per effect, played through a small pool of AudioSources created at runtime.
/// </summary>
public static class Sfx
{
    const int Rate = 44100;
    static AudioSource[] pool;
    /// <summary>
    /// Index of the pool slot for the next Play. It cycles 0..11, so the thirteenth call lands on
    /// slot 0 again.
    /// </summary>
    static int next;

    public static AudioClip Footstep, Shoot, EnemyDeath, Death, BigScore, Chatter1, Chatter2;
    public static AudioClip Crystal, WaveClear, Crushed, Hit, ExtraLife, Split;

    /// <summary>host: any live GameObject to host the AudioSources.</summary>
    public static void Init(GameObject host)
    {
        pool = new AudioSource[12];
        for (int i = 0; i < pool.Length; i++)
        {
            pool[i] = host.AddComponent<AudioSource>();
            pool[i].playOnAwake = false;
        }

        Footstep = Sweep("footstep", 180, 90, 0.035f, 2, 0.12f);
        Shoot = Sweep("shoot", 1100, 300, 0.07f, 0, 0.16f);
        EnemyDeath = Sweep("enemydeath", 2400, 300, 0.25f, 2, 0.4f);
        Death = Mix("death", Sweep("d1", 1800, 80, 1.6f, 2, 0.6f), Sweep("d2", 700, 40, 1.6f, 0, 0.25f));
        BigScore = Seq("bigscore", new float[] { 523, 784, 1046, 1568 }, 0.07f, 0, 0.25f);
        Chatter1 = Sweep("chatter1", 300, 900, 0.18f, 1, 0.18f);
        Chatter2 = Sweep("chatter2", 900, 250, 0.22f, 1, 0.18f);
        Crystal = Seq("crystal", new float[] { 660, 880, 1320, 1760 }, 0.06f, 1, 0.45f);
        WaveClear = Seq("waveclear", new float[] { 392, 523, 659, 784, 1046, 1318 }, 0.1f, 0, 0.22f);
        Crushed = Sweep("crushed", 400, 60, 0.4f, 0, 0.3f);
        Hit = Sweep("hit", 220, 140, 0.05f, 0, 0.25f);
        ExtraLife = Seq("extralife", new float[] { 784, 988, 1175, 1568, 1175, 1568 }, 0.07f, 0, 0.25f);
        Split = Sweep("split", 600, 1500, 0.1f, 0, 0.2f);
    }

    public static void Play(AudioClip c, float pitch = 1f, float vol = 1f)
    {
        if (pool == null || c == null) return;
        var s = pool[next]; next = (next + 1) % pool.Length;
        // Pitch is a property of the shared source, so setting it also changes any one-shot still
        // sounding from that slot.
        s.pitch = pitch; s.PlayOneShot(c, vol);
    }

    // ---------------- synthesis ----------------
    // wave: 0 = square, 1 = triangle, 2 = noise
    static float[] Data(float f0, float f1, float dur, int wave, float vol, int seed)
    {
        // Sample count is duration times 44100, with at least one sample; 0.035 s gives 1543
        // samples.
        int n = Mathf.Max(1, (int)(dur * Rate));
        var d = new float[n];
        double phase = 0;
        var rnd = new System.Random(seed);
        float noiseVal = 0; int noiseStep = -1;
        for (int i = 0; i < n; i++)
        {
            float t = (float)i / n;
            float f = Mathf.Lerp(f0, f1, t);
            // Phase accumulates cycles, so the pitch glides from f0 to f1 without jumps. Only its
            // fractional part p shapes the square and triangle waves.
            phase += f / Rate;
            float s;
            float p = (float)(phase - System.Math.Floor(phase));
            if (wave == 0) s = p < 0.5f ? 1f : -1f;
            else if (wave == 1) s = 4f * Mathf.Abs(p - 0.5f) - 1f;
            else
            {
                // Noise holds one random value per half cycle, so the swept frequency sets how
                // fast the noise changes. The seed makes a clip repeat the same samples each time.
                int step = (int)(phase * 2);
                if (step != noiseStep) { noiseStep = step; noiseVal = (float)(rnd.NextDouble() * 2 - 1); }
                s = noiseVal;
            }
            float env = (1f - t) * (1f - t);                      // decay
            float att = Mathf.Clamp01(i / (Rate * 0.002f));       // quick attack
            // The product ramps up over 88.2 samples (2 ms), then falls with the square of the
            // remaining time; at the midpoint it is a quarter of vol.
            d[i] = s * vol * env * att;
        }
        return d;
    }

    static AudioClip Clip(string name, float[] d)
    {
        var c = AudioClip.Create(name, d.Length, 1, Rate, false);
        c.SetData(d, 0);
        return c;
    }

    static AudioClip Sweep(string name, float f0, float f1, float dur, int wave, float vol)
        => Clip(name, Data(f0, f1, dur, wave, vol, name.Length * 7919));

    static AudioClip Seq(string name, float[] notes, float noteDur, int wave, float vol)
    {
        // BigScore's four 0.07 s notes give 4 × 3087 samples. Each note decays on its own, so the
        // result is separate blips.
        int n = (int)(noteDur * Rate);
        var all = new float[n * notes.Length];
        for (int k = 0; k < notes.Length; k++)
        {
            var part = Data(notes[k], notes[k], noteDur, wave, vol, k);
            // Min covers n = 0, where Data still returns one sample but the slot holds none.
            System.Array.Copy(part, 0, all, k * n, Mathf.Min(n, part.Length));
        }
        return Clip(name, all);
    }

    static AudioClip Mix(string name, AudioClip a, AudioClip b)
    {
        var da = new float[a.samples]; a.GetData(da, 0);
        var db = new float[b.samples]; b.GetData(db, 0);
        // The shorter clip is padded with silence. Death's parts peak at 0.6 and 0.25, so their
        // sum stays inside the clamp.
        var d = new float[Mathf.Max(da.Length, db.Length)];
        for (int i = 0; i < d.Length; i++)
            d[i] = Mathf.Clamp((i < da.Length ? da[i] : 0) + (i < db.Length ? db[i] : 0), -1f, 1f);
        return Clip(name, d);
    }
}
