// Plain stand-in for Unity's Input System package: a keyboard whose keys the host presses and holds
// through InputState, and a mouse and gamepad that stay idle.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>Keys in the engine's order: the number row runs Digit1..Digit9 then Digit0; the numpad runs Numpad0..Numpad9.</summary>
    public enum Key
    {
        /// <summary>
        /// This enum has far fewer keys than the package's, so only the names match and the numbers
        /// behind them differ from the engine's.
        /// </summary>
        None, Space, Enter, Tab, Minus,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace,
        NumpadEnter, NumpadMinus,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9
    }

    public class ButtonControl
    {
        internal bool pressed;
        internal int pressedFrame = -1;
        internal float holdUntil = float.NegativeInfinity;

        public bool isPressed => pressed;
        public bool wasPressedThisFrame => pressed && pressedFrame == Time.frameCount;
    }

    public sealed class KeyControl : ButtonControl
    {
    }

    /// <summary>The host feeds no mouse motion or stick, so these read zero.</summary>
    public class Vector2Control
    {
        public Vector2 ReadValue()
        {
            return Vector2.zero;
        }
    }

    public sealed class StickControl : Vector2Control
    {
    }

    public sealed class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        /// <summary>
        /// Never null in this stub, unlike the package, where Keyboard.current is null with no
        /// keyboard attached; the same holds for Mouse.current and Gamepad.current below.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        private Keyboard()
        {
            foreach (Key key in Enum.GetValues(typeof(Key)))
            {
                keys[key] = new KeyControl();
            }
        }

        internal IEnumerable<KeyControl> All => keys.Values;

        public KeyControl this[Key key] => keys[key];

        public KeyControl wKey => keys[Key.W];
        public KeyControl aKey => keys[Key.A];
        public KeyControl dKey => keys[Key.D];
        public KeyControl rKey => keys[Key.R];
        public KeyControl xKey => keys[Key.X];
        public KeyControl spaceKey => keys[Key.Space];
        public KeyControl enterKey => keys[Key.Enter];
        public KeyControl escapeKey => keys[Key.Escape];
        public KeyControl backspaceKey => keys[Key.Backspace];
        public KeyControl minusKey => keys[Key.Minus];
        public KeyControl upArrowKey => keys[Key.UpArrow];
        public KeyControl leftArrowKey => keys[Key.LeftArrow];
        public KeyControl rightArrowKey => keys[Key.RightArrow];
        public KeyControl numpadEnterKey => keys[Key.NumpadEnter];
        public KeyControl numpadMinusKey => keys[Key.NumpadMinus];
    }

    public sealed class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        /// <summary>
        /// Never pressed here, because InputState only drives the keyboard, while the package
        /// reports the real mouse button.
        /// </summary>
        public ButtonControl rightButton { get; } = new ButtonControl();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
    }

    public sealed class Gamepad
    {
        public static Gamepad current { get; } = new Gamepad();

        public StickControl leftStick { get; } = new StickControl();
        public StickControl rightStick { get; } = new StickControl();
    }

    /// <summary>
    /// The host's side of the devices: a press shows as wasPressedThisFrame in the next frame
    /// stepped; a tap is released after that frame, a hold after its seconds.
    /// </summary>
    public static class InputState
    {
        public static void Press(Key key)
        {
            Hold(Keyboard.current[key], 0f);
        }

        public static void Hold(Key key, float seconds)
        {
            Hold(Keyboard.current[key], seconds);
        }

        public static void Release(Key key)
        {
            Keyboard.current[key].pressed = false;
        }

        private static void Hold(ButtonControl control, float seconds)
        {
            if (!control.pressed)
            {
                control.pressed = true;
                control.pressedFrame = Time.frameCount + 1;
            }
            control.holdUntil = Time.time + seconds;
        }

        internal static void EndFrame()
        {
            foreach (KeyControl key in Keyboard.current.All)
            {
                if (key.pressed && key.pressedFrame <= Time.frameCount && Time.time >= key.holdUntil)
                {
                    key.pressed = false;
                }
            }
        }

        internal static void Clear()
        {
            foreach (KeyControl key in Keyboard.current.All)
            {
                key.pressed = false;
            }
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    public sealed class InputSystemUIInputModule : UnityEngine.EventSystems.BaseInputModule
    {
    }
}
