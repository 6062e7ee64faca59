// Stand-in for the game: ZCursor, the game's cursor lock over Unity's Cursor.
using UnityEngine;

public static class ZCursor
{
    public static CursorLockMode LockState { get => Cursor.lockState; set => Cursor.lockState = value; }
    public static bool Visible { get => Cursor.visible; set => Cursor.visible = value; }
    public static bool IsRequested => Cursor.visible;
    public static void Show() => Cursor.visible = true;
    public static void Hide() => Cursor.visible = false;
}
