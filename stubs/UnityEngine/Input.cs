// Stand-in for UnityEngine's legacy Input and KeyCode. The host holds and releases keys and sets axes
// (Hold, Release, SetAxis are not part of Unity's API).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, A, B, D, E, G, N, R, S, W, Space, LeftShift, Keypad2, Keypad8, LeftBracket, RightBracket, Mouse0,
        JoystickButton0, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5
    }

    public static class Input
    {
        // Key -> the first frame in which it is held.
        static readonly Dictionary<KeyCode, int> held = new Dictionary<KeyCode, int>();
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        /// <summary>True while the key is held.</summary>
        public static bool GetKey(KeyCode key) { return held.ContainsKey(key); }

        /// <summary>True only in the first frame that the key is held.</summary>
        public static bool GetKeyDown(KeyCode key)
        {
            int first;
            return held.TryGetValue(key, out first) && first == Time.frameCount;
        }

        public static float GetAxis(string axisName)
        {
            float v;
            return axes.TryGetValue(axisName, out v) ? v : 0f;
        }

        /// <summary>Holds the key from the next frame on, until released.</summary>
        public static void Hold(KeyCode key) { if (!held.ContainsKey(key)) held[key] = Time.frameCount + 1; }
        public static void Release(KeyCode key) { held.Remove(key); }
        public static void SetAxis(string axisName, float value) { axes[axisName] = value; }

        internal static void Clear()
        {
            held.Clear();
            axes.Clear();
        }
    }
}
