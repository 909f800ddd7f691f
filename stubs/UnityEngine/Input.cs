// Stand-in for Unity's Input System package, which can't be had here: a keyboard, and gamepads and
// joysticks that a caller connects and whose controls it sets. What is set shows from the next
// frame on, as if the device had reported it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        internal static readonly List<ButtonControl> buttons = new List<ButtonControl>();

        public static void AddDevice(InputDevice device)
        {
            if (device is Gamepad g) Gamepad.connected.Add(g);
            if (device is Joystick j) Joystick.connected.Add(j);
        }

        internal static void Reset()
        {
            buttons.Clear();
            Gamepad.connected.Clear();
            Joystick.connected.Clear();
            Keyboard.current = new Keyboard();
        }

        internal static void Update()
        {
            foreach (ButtonControl b in buttons) b.Update();
            Keyboard.current.SendText();
        }
    }

    public class InputControl
    {
        public string name;
        public string displayName;
    }

    public class InputDevice : InputControl
    {
        protected readonly List<InputControl> children = new List<InputControl>();

        /// <summary>
        /// Matches only the exact name of a direct child, while the Input System reads the argument
        /// as a control path.
        /// </summary>
        public T TryGetChildControl<T>(string path) where T : InputControl => children.OfType<T>().FirstOrDefault(c => c.name == path);
    }

    public sealed class Keyboard : InputDevice
    {
        readonly Queue<char> typed = new Queue<char>();
        public static Keyboard current { get; internal set; }
        public event Action<char> onTextInput;

        public ButtonControl wKey { get; } = new ButtonControl();
        public ButtonControl aKey { get; } = new ButtonControl();
        public ButtonControl sKey { get; } = new ButtonControl();
        public ButtonControl dKey { get; } = new ButtonControl();
        public ButtonControl qKey { get; } = new ButtonControl();
        public ButtonControl zKey { get; } = new ButtonControl();
        public ButtonControl upArrowKey { get; } = new ButtonControl();
        public ButtonControl downArrowKey { get; } = new ButtonControl();
        public ButtonControl leftArrowKey { get; } = new ButtonControl();
        public ButtonControl rightArrowKey { get; } = new ButtonControl();
        public ButtonControl spaceKey { get; } = new ButtonControl();
        public ButtonControl enterKey { get; } = new ButtonControl();
        public ButtonControl numpadEnterKey { get; } = new ButtonControl();
        public ButtonControl escapeKey { get; } = new ButtonControl();
        public ButtonControl backspaceKey { get; } = new ButtonControl();
        public ButtonControl f11Key { get; } = new ButtonControl();

        /// <summary>The character reaches onTextInput in the next frame.</summary>
        public void Type(char c) => typed.Enqueue(c);

        internal void SendText()
        {
            while (typed.Count > 0) onTextInput?.Invoke(typed.Dequeue());
        }
    }

    public sealed class Gamepad : InputDevice
    {
        internal static readonly List<Gamepad> connected = new List<Gamepad>();
        public static IReadOnlyList<Gamepad> all => connected;

        public StickControl leftStick { get; } = new StickControl();
        public StickControl rightStick { get; } = new StickControl();
        public DpadControl dpad { get; } = new DpadControl();
        public ButtonControl startButton { get; } = new ButtonControl();
        public ButtonControl selectButton { get; } = new ButtonControl();
        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonEast { get; } = new ButtonControl();
        /// <summary>What SetMotorSpeeds last asked of the two motors.</summary>
        public float lowFrequencyMotor { get; private set; }
        public float highFrequencyMotor { get; private set; }

        public Gamepad(string displayName)
        {
            this.displayName = displayName;
        }

        /// <summary>
        /// Only stores the speeds, while the Input System sends them to the gamepad's motors.
        /// </summary>
        public void SetMotorSpeeds(float lowFrequency, float highFrequency)
        {
            lowFrequencyMotor = lowFrequency;
            highFrequencyMotor = highFrequency;
        }
    }

    public sealed class Joystick : InputDevice
    {
        internal static readonly List<Joystick> connected = new List<Joystick>();
        public static IReadOnlyList<Joystick> all => connected;

        public StickControl stick { get; } = new StickControl();
        public DpadControl hatswitch { get; }
        public ButtonControl trigger { get; }

        /// <summary>Every joystick has a stick; the hat, the trigger and the named axes only
        /// where asked for.</summary>
        public Joystick(string displayName, bool hat, bool trigger, params string[] axes)
        {
            this.displayName = displayName;
            if (hat) hatswitch = new DpadControl();
            if (trigger) this.trigger = new ButtonControl();
            foreach (string axis in axes) children.Add(new AxisControl { name = axis });
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        bool set, now, before;

        public ButtonControl()
        {
            InputSystem.buttons.Add(this);
        }

        public bool isPressed => now;
        public bool wasPressedThisFrame => now && !before;

        public void Set(bool pressed) => set = pressed;

        internal void Update()
        {
            before = now;
            now = set;
        }
    }

    public class AxisControl : InputControl
    {
        float value;

        public float ReadUnprocessedValue() => value;
        public void Set(float value) => this.value = value;
    }

    public class StickControl : InputControl
    {
        Vector2 value;

        public Vector2 ReadUnprocessedValue() => value;
        public void Set(Vector2 value) => this.value = value;
    }

    /// <summary>Reads as a vector from its four buttons: right and up are positive.</summary>
    public class DpadControl : InputControl
    {
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();

        public Vector2 ReadValue() => new Vector2((right.isPressed ? 1f : 0f) - (left.isPressed ? 1f : 0f), (up.isPressed ? 1f : 0f) - (down.isPressed ? 1f : 0f));
    }
}
