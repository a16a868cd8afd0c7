// Stand-in for UnityEngine.Input and KeyCode: the host sets mouse and keys on a user's behalf.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, C, E, R, S, W, X, Y, Z, LeftShift, LeftControl, LeftAlt, Mouse0
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; set; }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        public static void Press(KeyCode key)
        {
            if (held.Add(key)) down.Add(key);
        }

        public static void Release(KeyCode key) => held.Remove(key);

        // Called by the frame step after every frame: down lasts one frame.
        public static void EndFrame() => down.Clear();

        public static void Reset()
        {
            held.Clear();
            mousePosition = default;
            EndFrame();
        }
    }
}
