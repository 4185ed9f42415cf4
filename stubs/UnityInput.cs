// Stand-in for Unity's Input System (keyboard, mouse, input actions): plain .NET code that lets the toolkit run without the engine; StandIn.Game feeds the device state.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Holds only some of the Input System's keys (there are no numpad keys, for example), so the
    /// underlying numbers of later members need not match the real Key enum.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Keyboard
    {
        /// <summary>
        /// Keyboard.current and Mouse.current always hold a device here, while in the Input System
        /// they are null when no such device is connected.
        /// </summary>
        public static Keyboard current { get; } = new();
        readonly Dictionary<Key, KeyControl> keys = Enum.GetValues<Key>().ToDictionary(k => k, k => new KeyControl());
        Keyboard() { ctrlKey = new EitherControl(this[Key.LeftCtrl], this[Key.RightCtrl]); }
        public KeyControl this[Key key] => keys[key];
        public ButtonControl ctrlKey { get; }
        public KeyControl f5Key => this[Key.F5]; public KeyControl f7Key => this[Key.F7]; public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9]; public KeyControl f10Key => this[Key.F10];
        public KeyControl pageUpKey => this[Key.PageUp]; public KeyControl pageDownKey => this[Key.PageDown];
        public KeyControl cKey => this[Key.C]; public KeyControl eKey => this[Key.E]; public KeyControl pKey => this[Key.P];
        public KeyControl qKey => this[Key.Q]; public KeyControl zKey => this[Key.Z];
        public KeyControl deleteKey => this[Key.Delete]; public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl leftArrowKey => this[Key.LeftArrow]; public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow]; public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl enterKey => this[Key.Enter]; public KeyControl escapeKey => this[Key.Escape];

        sealed class EitherControl(ButtonControl a, ButtonControl b) : ButtonControl
        {
            public override bool isPressed => a.isPressed || b.isPressed;
            public override bool wasPressedThisFrame => a.wasPressedThisFrame || b.wasPressedThisFrame;
        }
    }

    public class Mouse
    {
        public static Mouse current { get; } = new();
        public Vector2Control position { get; } = new();
        public ButtonControl leftButton { get; } = new();
    }


    // A game input action; a "<Keyboard>/key" or "<Mouse>/leftButton" binding makes it read that control.
    public class InputAction : Il2CppSystem.Object
    {
        static readonly List<InputAction> actions = new();
        public InputAction() { lock (actions) actions.Add(this); }
        public bool enabled { get; private set; }
        /// <summary>
        /// Enable and Disable only flip this flag and nothing is bound or triggered, while the
        /// Input System resolves an action's bindings on Enable and starts it responding to input.
        /// </summary>
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        internal static InputAction[] All() { lock (actions) return actions.ToArray(); }
    }

    public static class InputSystem
    {
        public static Il2CppSystem.Collections.Generic.List<InputAction> ListEnabledActions() => new(InputAction.All().Where(a => a.enabled));
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal bool down, edge;
        public virtual bool isPressed => down;
        public virtual bool wasPressedThisFrame => edge;
    }

    public class KeyControl : ButtonControl
    {
    }

    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }

    // Presses queued by StandIn.Game: down and "pressed this frame" during exactly the next frame, released after it.
    internal static class InputState
    {
        static readonly List<ButtonControl> queued = new(), held = new();
        internal static void Queue(ButtonControl control) { lock (queued) queued.Add(control); }
        internal static void BeginFrame()
        {
            lock (queued) { held.AddRange(queued); queued.Clear(); }
            foreach (var b in held) b.down = b.edge = true;
        }
        internal static void EndFrame()
        {
            foreach (var b in held) b.down = b.edge = false;
            held.Clear();
        }
    }
}
