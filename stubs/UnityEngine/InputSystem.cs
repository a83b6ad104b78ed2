// Stand-in for Unity's Input System package: one keyboard device whose keys are button controls.
// Keys are pressed through Devices (Input.cs), together with the legacy Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public sealed class InputSettings
    {
        public enum BackgroundBehavior { IgnoreFocus }

        public BackgroundBehavior backgroundBehavior { get; set; }
    }

    public struct InputDeviceDescription
    {
        public string product { get; set; }
    }

    public class InputControl
    {
        public string name { get; protected set; }
        public string displayName { get; protected set; }
        public string layout { get; protected set; }
        public InputDevice device { get; protected set; }
        public bool synthetic => false;
        public bool noisy => false;
        public string path => device == null || device == this ? "/" + name : device.path + "/" + name;
        public virtual IReadOnlyList<InputControl> children => new InputControl[0];

        public virtual float EvaluateMagnitude() => 0f;
        public virtual object ReadValueAsObject() => 0f;
    }

    public class InputDevice : InputControl
    {
        protected readonly List<InputControl> controls = new List<InputControl>();

        public IReadOnlyList<InputControl> allControls => controls;
        public override IReadOnlyList<InputControl> children => controls;
        public InputDeviceDescription description { get; protected set; }

        /// <summary>
        /// Only the name of a direct control is matched, ignoring case and outer slashes, while the
        /// package resolves nested control paths relative to this control.
        /// </summary>
        public InputControl TryGetChildControl(string path) =>
            controls.FirstOrDefault(c => string.Equals(c.name, path.Trim('/'), StringComparison.OrdinalIgnoreCase));
    }

    public sealed class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        /// <summary>
        /// Always the one keyboard instance here; in the package, current is null when no keyboard
        /// is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        private Keyboard()
        {
            name = "Keyboard";
            displayName = "Keyboard";
            layout = "Keyboard";
            device = this;
            foreach (Key key in Enum.GetValues(typeof(Key)))
            {
                if (key == Key.None) continue;
                keys[key] = new KeyControl(this, key);
                controls.Add(keys[key]);
            }
        }

        public KeyControl this[Key key] => keys[key];
        public KeyControl f11Key => keys[Key.F11];
    }

    public sealed class Mouse : InputDevice { }
    public sealed class Touchscreen : InputDevice { }
    public sealed class Pen : InputDevice { }

    public static class InputSystem
    {
        public static InputSettings settings { get; } = new InputSettings();
        public static IReadOnlyList<InputDevice> devices { get; } = new InputDevice[] { Keyboard.current };

        /// <summary>The keyboard key a legacy KeyCode stands for (same names; Return is Enter, AlphaN is DigitN).</summary>
        internal static KeyControl KeyFor(KeyCode code)
        {
            string name = code == KeyCode.Return ? "Enter" : code.ToString().Replace("Alpha", "Digit").Replace("Control", "Ctrl");
            return Enum.TryParse(name, out Key key) && key != Key.None ? Keyboard.current[key] : null;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        internal int pressedFrame = -1;

        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;

        public override float EvaluateMagnitude() => isPressed ? 1f : 0f;
        public override object ReadValueAsObject() => isPressed ? 1f : 0f;
    }

    public sealed class KeyControl : ButtonControl
    {
        internal KeyControl(InputDevice keyboard, Key key)
        {
            device = keyboard;
            // Key names are fully lower-cased, such as "leftshift", while the package names key
            // controls in camel case, such as "leftShift".
            name = key.ToString().ToLowerInvariant();
            displayName = key.ToString();
            layout = "Key";
        }
    }
}
