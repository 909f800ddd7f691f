using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

/// <summary>
/// Universal input: keyboard, gamepad (Xbox/PS via the new Input System), and USB joystick +
/// any HID-compliant controller. Movement and firing are digital 8-way readouts.
/// </summary>
public static class GameInput
{
    public struct Dirs
    {
        public bool up, down, left, right;
        public bool Any => up || down || left || right;
        /// <summary>
        /// Sources are OR-merged. Disagreeing devices can set opposite directions, such as up and
        /// down, at the same time.
        /// </summary>
        public void Or(Dirs o) { up |= o.up; down |= o.down; left |= o.left; right |= o.right; }
    }

    /// <summary>
    /// Each component must strictly exceed this value. A full diagonal (about 0.707 on each axis)
    /// therefore reports two directions.
    /// </summary>
    public const float DeadZone = 0.4f;

    /// <summary>When true GameInput reads from ScriptMove/ScriptFire/ScriptConfirm
    /// instead of real devices (same deadzone and output semantics as a physical stick).</summary>
    public static bool Scripted;
    public static Vector2 ScriptMove;
    public static Vector2 ScriptFire;
    public static bool ScriptConfirm;

    static Dirs FromVec(Vector2 v)
        => new Dirs { right = v.x > DeadZone, left = v.x < -DeadZone, up = v.y > DeadZone, down = v.y < -DeadZone };

    static readonly System.Collections.Generic.Dictionary<InputControl, float> axisRest = new System.Collections.Generic.Dictionary<InputControl, float>();

    /// <summary>Per-axis baseline: the first reading of an axis is taken as its resting value.
    /// A resting value near center (|x−0.5| &lt; 0.1) is treated as a 0..1 axis centred at 0.5
    /// and scaled to -1..+1; otherwise the reading is taken relative to the resting value.</summary>
    static float Axis(Joystick js, string name, out bool found)
    {
        found = false;
        var a = js.TryGetChildControl<AxisControl>(name);
        if (a == null) return 0f;
        found = true;
        float raw = a.ReadUnprocessedValue();
        if (!axisRest.TryGetValue(a, out float baseline)) { baseline = raw; axisRest[a] = baseline; }
        // Rest at about 0.5 means a 0..1 axis. Raw 0.75 gives 0.5 and raw 1.0 gives 1. Rest at 0
        // instead gives raw 0.6 → 0.6.
        if (Mathf.Abs(baseline - 0.5f) < 0.1f) return Mathf.Clamp((raw - 0.5f) * 2f, -1f, 1f);
        return Mathf.Clamp(raw - baseline, -1f, 1f);
    }

    static Vector2 JoyRight(Joystick js)
    {
        bool foundX, foundY;
        float x = Axis(js, "z", out foundX);
        float y = Axis(js, "rz", out foundY);
        // Y is negated so that up on the stick gives a positive value. The z/rz pair wins over
        // rx/ry, and a pair is used only when both of its axes exist.
        if (foundX && foundY) return new Vector2(x, -y);
        x = Axis(js, "rx", out foundX);
        y = Axis(js, "ry", out foundY);
        if (foundX && foundY) return new Vector2(x, -y);
        return Vector2.zero;
    }

    /// <summary>Movement: WASD, left stick, D-pad, joystick stick or hat. Digital 8-way.</summary>
    public static Dirs Move()
    {
        // In scripted mode no physical device is read at all.
        if (Scripted) return FromVec(ScriptMove);
        Dirs d = default;
        var k = Keyboard.current;
        if (k != null) { d.up = k.wKey.isPressed; d.down = k.sKey.isPressed; d.left = k.aKey.isPressed; d.right = k.dKey.isPressed; }
        foreach (var g in Gamepad.all)
        {
            d.Or(FromVec(g.leftStick.ReadUnprocessedValue()));
            d.Or(new Dirs { up = g.dpad.up.isPressed, down = g.dpad.down.isPressed, left = g.dpad.left.isPressed, right = g.dpad.right.isPressed });
        }
        foreach (var j in Joystick.all)
        {
            d.Or(FromVec(j.stick.ReadUnprocessedValue()));
            if (j.hatswitch != null) d.Or(FromVec(j.hatswitch.ReadValue()));
        }
        return d;
    }

    /// <summary>Fire: arrow keys, gamepad right stick, joystick right-stick axes. Digital 8-way.</summary>
    public static Dirs Fire()
    {
        // Any vector longer than 0.1 is normalized, so a short aim still crosses the deadzone. For
        // example, (0.2, 0.1) becomes about (0.894, 0.447), which reads as right and up.
        if (Scripted) return FromVec(ScriptFire.sqrMagnitude > 0.01f ? ScriptFire.normalized : Vector2.zero);
        Dirs d = default;
        var k = Keyboard.current;
        if (k != null) { d.up = k.upArrowKey.isPressed; d.down = k.downArrowKey.isPressed; d.left = k.leftArrowKey.isPressed; d.right = k.rightArrowKey.isPressed; }
        foreach (var g in Gamepad.all) d.Or(FromVec(g.rightStick.ReadUnprocessedValue()));
        foreach (var j in Joystick.all) d.Or(FromVec(JoyRight(j)));
        return d;
    }

    /// <summary>Menu/start confirmation (Space / Enter / Z / A / Start / joystick trigger).</summary>
    public static bool ConfirmPressed()
    {
        // The flag is cleared as it is read, so setting it once gives exactly one press.
        if (Scripted) { bool s = ScriptConfirm; ScriptConfirm = false; return s; }
        var k = Keyboard.current;
        if (k != null && (k.spaceKey.wasPressedThisFrame || k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame || k.zKey.wasPressedThisFrame)) return true;
        foreach (var g in Gamepad.all)
            if (g.startButton.wasPressedThisFrame || g.buttonSouth.wasPressedThisFrame) return true;
        foreach (var j in Joystick.all)
            if (j.trigger != null && j.trigger.wasPressedThisFrame) return true;
        return false;
    }

    /// <summary>Pause toggle (Esc / Start).</summary>
    public static bool PausePressed()
    {
        if (Scripted) return false;
        var k = Keyboard.current;
        if (k != null && k.escapeKey.wasPressedThisFrame) return true;
        foreach (var g in Gamepad.all) if (g.startButton.wasPressedThisFrame) return true;
        return false;
    }

    /// <summary>Quit to the main menu (Q / Select).</summary>
    public static bool QuitToMenuPressed()
    {
        if (Scripted) return false;
        var k = Keyboard.current;
        if (k != null && k.qKey.wasPressedThisFrame) return true;
        foreach (var g in Gamepad.all) if (g.selectButton.wasPressedThisFrame) return true;
        return false;
    }

    /// <summary>Menu navigation: -1 up / +1 down (arrow keys / W / S).</summary>
    public static int MenuKeyVertical()
    {
        var k = Keyboard.current;
        if (k == null) return 0;
        // Down is checked first, so pressing both keys returns 1.
        if (k.downArrowKey.wasPressedThisFrame || k.sKey.wasPressedThisFrame) return 1;
        if (k.upArrowKey.wasPressedThisFrame || k.wKey.wasPressedThisFrame) return -1;
        return 0;
    }

    public static int MenuStickVertical()
    {
        // This reads held state rather than presses, so it repeats every frame while held. The
        // first gamepad showing any input decides the result.
        foreach (var g in Gamepad.all)
        {
            float y = g.leftStick.ReadUnprocessedValue().y;
            if (g.dpad.down.isPressed || y <= -0.5f) return 1;
            if (g.dpad.up.isPressed || y >= 0.5f) return -1;
        }
        return 0;
    }

    /// <summary>Menu navigation: -1 left / +1 right (gamepad d-pad/stick).</summary>
    public static int MenuStickHorizontal()
    {
        foreach (var g in Gamepad.all)
        {
            float x = g.leftStick.ReadUnprocessedValue().x;
            if (g.dpad.right.isPressed || x >= 0.5f) return 1;
            if (g.dpad.left.isPressed || x <= -0.5f) return -1;
        }
        return 0;
    }

    /// <summary>Delete one character back (Backspace / gamepad B).</summary>
    public static bool BackspacePressed()
    {
        var k = Keyboard.current;
        if (k != null && k.backspaceKey.wasPressedThisFrame) return true;
        foreach (var g in Gamepad.all) if (g.buttonEast.wasPressedThisFrame) return true;
        return false;
    }

    /// <summary>F11 pressed this frame (fullscreen toggle).</summary>
    public static bool FullscreenTogglePressed()
    {
        var k = Keyboard.current;
        return k != null && k.f11Key.wasPressedThisFrame;
    }

    /// <summary>vibration on gamepads (no-op if unsupported).</summary>
    public static void Rumble(float amount)
    {
        if (Scripted) return;
        foreach (var g in Gamepad.all)
            try { g.SetMotorSpeeds(amount, amount); } catch { }
    }

    /// <summary>Display name of the first connected gamepad or joystick.</summary>
    public static string ControllerName()
    {
        // The first gamepad wins, then the first joystick. Returns null when none is connected.
        foreach (var g in Gamepad.all) return g.displayName;
        foreach (var j in Joystick.all) return j.displayName;
        return null;
    }
}
