// A plain stand-in for the Unity engine: the Input System's keyboard and mouse, which a caller presses, holds and moves.
using System;
using UnityEngine.InputSystem.Controls;
namespace UnityEngine.InputSystem
{
    public enum Key
    {
        A, D, E, F, Q, R, S, W,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        Enter, NumpadEnter, Escape, Space, Tab, LeftShift, UpArrow, DownArrow, LeftArrow, RightArrow, F11
    }

    public partial class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        readonly KeyControl[] keys = new KeyControl[Enum.GetValues<Key>().Length];
        public readonly ButtonControl anyKey = new ButtonControl();
        Keyboard() { for (int i = 0; i < keys.Length; i++) keys[i] = new KeyControl(); }
        public KeyControl this[Key key] => keys[(int)key];
        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl f11Key => this[Key.F11];

        // Stand-in: the key named like the Input System's Key ("e", "digit1", "escape"; "shift" is LeftShift), or null.
        public static KeyControl Named(string name)
        {
            if (string.Equals(name, "shift", StringComparison.OrdinalIgnoreCase)) name = "LeftShift";
            foreach (var key in Enum.GetValues<Key>())
                if (key.ToString().Equals(name, StringComparison.OrdinalIgnoreCase)) return current[key];
            return null;
        }

        internal void Step()
        {
            bool any = false;
            foreach (var k in keys) { k.Step(); any |= k.isPressed; }
            anyKey.Set(any);
        }
    }

    public partial class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public readonly ButtonControl leftButton = new ButtonControl(), rightButton = new ButtonControl();
        public readonly Vector2Control position = new Vector2Control(), delta = new Vector2Control(), scroll = new Vector2Control();
        internal void Step() { leftButton.Step(); rightButton.Step(); delta.Step(); }
    }

    // Frame stepping, called by the loop once at the start of every frame.
    internal static class InputFrame
    {
        internal static void Next() { Keyboard.current.Step(); Mouse.current.Step(); }
    }
}
namespace UnityEngine.InputSystem.Controls
{
    public partial class ButtonControl
    {
        bool queued, held;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        // Stand-in: held down for the next frame the loop runs, released on the frame after.
        public void Press() => queued = true;
        // Stand-in: held down from the next frame the loop runs until it is let go, which it is at once.
        public void Hold(bool down) { held = down; if (!down) Set(false); }
        internal void Set(bool down) { wasPressedThisFrame = down && !isPressed; isPressed = down; }
        internal void Step() { bool down = held || queued && !isPressed; if (down) queued = false; Set(down); }
    }
    public partial class KeyControl : ButtonControl {}

    // The stand-in's mouse moves only when a caller moves it: the move reads for the next frame, then zero.
    public partial class Vector2Control
    {
        Vector2 queued, value;
        public Vector2 ReadValue() => value;
        public void Move(Vector2 by) => queued += by;
        internal void Step() { value = queued; queued = default; }
    }
}
