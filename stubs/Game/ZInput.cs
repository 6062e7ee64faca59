// Stand-in for the game: ZInput, the game's input layer over keys and buttons; reads the Unity Input stand-in.
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    public static ZInput instance = new ZInput();
    static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode> { { "Use", KeyCode.E }, { "Jump", KeyCode.Space }, { "Run", KeyCode.LeftShift }, { "Crouch", KeyCode.LeftControl } };

    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out var key) && Input.GetKey(key);
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out var key) && Input.GetKeyDown(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static float GetJoyLeftStickX(bool smooth = false) => 0f;
    public static float GetJoyLeftStickY(bool smooth = true) => 0f;
    public static bool IsGamepadActive() => false;
    public static bool IsGamepadMouseActive() => false;
    public string GetBoundKeyString(string name, bool emptyStringOnMissingInput = false) => s_buttons.TryGetValue(name, out var key) ? key.ToString() : emptyStringOnMissingInput ? "" : name;
}
