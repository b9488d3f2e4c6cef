// Stand-in for the game's input, world and UI state: ZInput (buttons read keys: Forward W, Backward S,
// Left A, Right D, Use E; gamepad axes and the mouse come from the stand-in Input), ZoneSystem (ground
// height and water level, set by the host) and the UI checks, whose state the host sets.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Forward", KeyCode.W }, { "Backward", KeyCode.S }, { "Left", KeyCode.A }, { "Right", KeyCode.D },
        { "Use", KeyCode.E }, { "JoyUse", KeyCode.JoystickButton0 }
    };

    public static ZInput instance = new ZInput();
    /// <summary>Whether the player plays with a gamepad.</summary>
    public static bool m_gamepadActive;

    public static bool GetButton(string name) { KeyCode k; return s_buttons.TryGetValue(name, out k) && Input.GetKey(k); }
    public static bool GetKey(KeyCode key) { return Input.GetKey(key); }
    public static bool GetKeyDown(KeyCode key) { return Input.GetKeyDown(key); }
    public static bool IsGamepadActive() { return m_gamepadActive; }

    public string GetBoundKeyString(string name, bool emptyNoneKey)
    {
        KeyCode k;
        return s_buttons.TryGetValue(name, out k) ? k.ToString() : (emptyNoneKey ? "" : "None");
    }

    public static float GetJoyRTrigger() { return Input.GetAxis("JoyRTrigger"); }
    public static float GetJoyLTrigger() { return Input.GetAxis("JoyLTrigger"); }
    public static float GetJoyLeftStickX(bool smooth) { return Input.GetAxis("JoyLeftStickX"); }
    public static float GetJoyLeftStickY(bool smooth) { return Input.GetAxis("JoyLeftStickY"); }
    public static float GetJoyRightStickX(bool smooth) { return Input.GetAxis("JoyRightStickX"); }
    public static float GetJoyRightStickY(bool smooth) { return Input.GetAxis("JoyRightStickY"); }
    public static Vector2 GetMouseDelta() { return new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y")); }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel;
    /// <summary>Terrain height at a point; flat at 0 unless the host sets it.</summary>
    public Func<Vector3, float> m_groundHeight = p => 0f;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public float GetGroundHeight(Vector3 p) { return m_groundHeight(p); }
}

public class Chat
{
    public static Chat instance;
    public bool m_hasFocus;
    public bool HasFocus() { return m_hasFocus; }
}

public class Console { public static bool m_visible; public static bool IsVisible() { return m_visible; } }
public class TextInput { public static bool m_visible; public static bool IsVisible() { return m_visible; } }
public class Menu { public static bool m_visible; public static bool IsVisible() { return m_visible; } }
public class InventoryGui { public static bool m_visible; public static bool IsVisible() { return m_visible; } }
public class StoreGui { public static bool m_visible; public static bool IsVisible() { return m_visible; } }
public class Minimap { public static bool m_open; public static bool IsOpen() { return m_open; } }
public class GameCamera { public static bool m_freeFly; public static bool InFreeFly() { return m_freeFly; } }
public class Hud { public static bool m_radial; public static bool InRadial() { return m_radial; } }
