// Stand-in for Unity's Input System package: the keyboard, its keys and their controls. The
// host presses and releases keys through UnityEngine.Engine. Written for this project.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        Space, Enter, Tab, Backspace, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, Controls.KeyControl> _keys = new Dictionary<Key, Controls.KeyControl>();

        public static Keyboard current { get; } = new Keyboard();

        private Keyboard()
        {
            foreach (Key k in (Key[])Enum.GetValues(typeof(Key)))
            {
                if (k != Key.None) _keys[k] = new Controls.KeyControl(k);
            }
        }

        // Key.None has no control, as on a real device.
        public Controls.KeyControl this[Key key]
        {
            get
            {
                if (!_keys.TryGetValue(key, out Controls.KeyControl control))
                    throw new ArgumentOutOfRangeException(nameof(key), "No key control for " + key);
                return control;
            }
        }

        public Controls.KeyControl f9Key
        {
            get { return this[Key.F9]; }
        }

        public Controls.KeyControl escapeKey
        {
            get { return this[Key.Escape]; }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        private int _pressedFrame = -1;

        internal KeyControl(Key key)
        {
            // Control names are the key's name with a lower-case first letter: "g", "f9", "leftCtrl".
            string n = key.ToString();
            name = char.ToLowerInvariant(n[0]) + n.Substring(1);
        }

        public string name { get; }
        public bool isPressed { get; private set; }

        public bool wasPressedThisFrame
        {
            get { return _pressedFrame == Time.frameCount; }
        }

        internal void Press(int frame)
        {
            if (!isPressed) _pressedFrame = frame;
            isPressed = true;
        }

        internal void Release()
        {
            isPressed = false;
        }
    }
}
