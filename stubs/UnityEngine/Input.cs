// Stand-in for the Unity engine's legacy Input: a keyboard whose keys the player's `key` command
// or a test presses through Devices (this stand-in's own surface). A press is down for one frame.
// The same presses reach the Input System keyboard (InputSystem.cs).
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> downThisFrame = new HashSet<KeyCode>();

        public static bool anyKeyDown => downThisFrame.Count > 0;
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => downThisFrame.Contains(key);
    }

    /// <summary>Key presses injected from outside; they take effect at the start of the next frame.</summary>
    public static class Devices
    {
        private static readonly List<(KeyCode key, bool down)> queued = new List<(KeyCode, bool)>();
        private static readonly List<KeyCode> releaseNextFrame = new List<KeyCode>();

        static Devices()
        {
            Engine.FrameStart += Apply;
        }

        /// <summary>Down on the next frame, up on the frame after.</summary>
        public static void PressKey(KeyCode key)
        {
            queued.Add((key, true));
            queued.Add((key, false));
        }

        public static void HoldKey(KeyCode key) => queued.Add((key, true));

        public static void ReleaseKey(KeyCode key) => queued.Add((key, false));

        /// <summary>Every key up again and nothing queued (Engine.Reset).</summary>
        internal static void Reset()
        {
            queued.Clear();
            releaseNextFrame.Clear();
            Input.held.Clear();
            Input.downThisFrame.Clear();
            foreach (var control in InputSystem.Keyboard.current.allControls.OfType<ButtonControl>())
            {
                control.isPressed = false;
                control.pressedFrame = -1;
            }
        }

        private static void SetButton(KeyCode code, bool pressed)
        {
            KeyControl control = InputSystem.InputSystem.KeyFor(code);
            if (control == null) return;
            control.isPressed = pressed;
            if (pressed) control.pressedFrame = Time.frameCount;
        }

        private static void Apply()
        {
            Input.downThisFrame.Clear();
            foreach (KeyCode key in releaseNextFrame.ToList())
            {
                Input.held.Remove(key);
                SetButton(key, false);
            }
            releaseNextFrame.Clear();

            var pending = queued.ToList();
            queued.Clear();
            foreach (var (key, down) in pending)
            {
                if (down)
                {
                    if (Input.held.Add(key))
                    {
                        Input.downThisFrame.Add(key);
                        SetButton(key, true);
                    }
                }
                else if (Input.downThisFrame.Contains(key))
                {
                    releaseNextFrame.Add(key);
                }
                else if (Input.held.Remove(key))
                {
                    SetButton(key, false);
                }
            }
        }
    }
}
