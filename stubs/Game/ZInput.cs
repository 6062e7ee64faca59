// Stand-in for the game: ZInput, the game's input layer over keys and buttons; reads the Unity Input stand-in.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZInput
{
    public static ZInput instance = new ZInput();
    static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode> { { "Use", KeyCode.E }, { "Jump", KeyCode.Space }, { "Run", KeyCode.LeftShift }, { "Crouch", KeyCode.LeftControl } };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out var key) && Input.GetKey(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out var key) && Input.GetKeyDown(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    /// <summary>
    /// Stick axes always read 0 and no gamepad is ever active here, whatever the argument; the
    /// game's input layer reads a real pad.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetJoyLeftStickX(bool smooth = false) => 0f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetJoyLeftStickY(bool smooth = true) => 0f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsGamepadActive() => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsGamepadMouseActive() => false;
    public string GetBoundKeyString(string name, bool emptyStringOnMissingInput = false) => s_buttons.TryGetValue(name, out var key) ? key.ToString() : emptyStringOnMissingInput ? "" : name;
}
