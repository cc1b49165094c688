// Stand-in for Unity's Input: key state is plain state that a test or the start sets with
// SetKey; a key counts as just pressed or released in the frame it was set.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly Dictionary<KeyCode, int> s_changed = new Dictionary<KeyCode, int>();

        // Stand-in helper: presses (true) or releases (false) a key in the current frame.
        public static void SetKey(KeyCode key, bool down)
        {
            if (down ? s_held.Add(key) : s_held.Remove(key)) s_changed[key] = Time.frameCount;
        }

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_held.Contains(key) && ChangedNow(key);
        public static bool GetKeyUp(KeyCode key) => !s_held.Contains(key) && ChangedNow(key);
        // A key set between frames is also seen by the frame that comes next, as Unity reads input as a frame begins.
        private static bool ChangedNow(KeyCode key) => s_changed.TryGetValue(key, out int frame) && (frame == Time.frameCount || frame == Time.frameCount - 1);
    }
}
