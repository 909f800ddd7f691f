using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Xunit;

// The engine is one per process, as in the player.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A game started as the player starts it, with its high scores in a file of its own,
/// run a frame (one step) at a time.</summary>
class Run
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    public readonly Game game;
    public readonly string prefs;

    public Run(string prefs = null)
    {
        this.prefs = prefs ?? Path.GetTempFileName();
        PlayerPrefs.path = this.prefs;
        GameInput.Scripted = false;
        Engine.Start(typeof(Game).Assembly);
        game = UnityEngine.Object.FindAnyObjectByType<Game>();
    }

    public static Keyboard Keys => Keyboard.current;
    public static List<string> Labels => GUI.labels;
    public List<Ent> Ents => Get<List<Ent>>("ents");

    /// <summary>False once the game has quit.</summary>
    public bool Frames(int n = 1)
    {
        for (int i = 0; i < n; i++)
            if (!Engine.Frame(1f / 60)) return false;
        return true;
    }

    /// <summary>One frame with the keys held, then one with them released.</summary>
    public bool Press(params ButtonControl[] keys)
    {
        foreach (ButtonControl k in keys) k.Set(true);
        bool live = Frames();
        foreach (ButtonControl k in keys) k.Set(false);
        return Frames() && live;
    }

    public T Get<T>(string field) => (T)typeof(Game).GetField(field, Any).GetValue(game);
    public void Set(string field, object value) => typeof(Game).GetField(field, Any).SetValue(game, value);
    public object Call(string method, params object[] args) => Call(typeof(Game), game, method, args);
    public static object Call(Type type, object target, string method, params object[] args) => type.GetMethod(method, Any).Invoke(target, args);

    /// <summary>Starts a game from the menu and plays until the player is in. Then the wave holds
    /// still and can't hurt, and only its swarmers are left, far off in a corner.</summary>
    public void Play()
    {
        Press(Keys.enterKey);
        foreach (Ent e in Ents)
        {
            if (e.kind != Kind.Swarmer) e.dead = true;
            e.x = 960;
            e.y = 640;
        }
        for (int i = 0; !Get<bool>("playerAlive"); i++)
        {
            Assert.True(i < 60, "no game started");
            Frames();
        }
        Set("graceAlarm", -1);
        Set("deadFlag", true);
    }

    public float PlayerX => Get<float>("playerX");
    public float PlayerY => Get<float>("playerY");

    /// <summary>A new thing of kind k, made as the game makes it, placed at (x, y).</summary>
    public Ent Add(Kind k, float x, float y)
    {
        Ent e = (Ent)Call("Create", k, 0f, 0f);
        e.x = x;
        e.y = y;
        Call("Flush");
        return e;
    }
}
