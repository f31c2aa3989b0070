// Stand-in for Unity's Input System package: one mouse and one keyboard whose buttons the host presses;
// a press is seen only in the next frame that the engine runs.
using System.Collections.Generic;

namespace UnityEngine.InputSystem;

/// <summary>Keyboard keys by name, as the Ping Key setting names them.</summary>
public enum Key
{
    None, Space, Enter, Tab, Escape, Backspace, Delete, Insert, CapsLock,
    LeftShift, RightShift, LeftCtrl, RightCtrl, LeftAlt, RightAlt,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
}

public class ButtonControl
{
    private int pressedFrame = -1;

    /// <summary>True only in the frame in which the button went down.</summary>
    public bool wasPressedThisFrame => pressedFrame == Engine.frame;

    /// <summary>The host presses the button; the next frame sees it.</summary>
    public void Press() => pressedFrame = Engine.frame + 1;
}

public class Mouse
{
    public static Mouse current { get; } = new Mouse();

    public readonly ButtonControl leftButton = new(), rightButton = new(), middleButton = new(),
        forwardButton = new(), backButton = new();
}

public class Keyboard
{
    private readonly Dictionary<Key, ButtonControl> keys = new();

    public static Keyboard current { get; } = new Keyboard();

    public ButtonControl this[Key key] => keys.TryGetValue(key, out var control) ? control : keys[key] = new ButtonControl();
}
