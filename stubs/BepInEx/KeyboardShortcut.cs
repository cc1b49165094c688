// Stand-in for BepInEx's KeyboardShortcut: the mod loader can't be had here. A main key and the
// modifier keys held with it, read from the engine's key state, written as "N + LeftControl".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        // The main key first, then the modifiers; empty when the main key is None.
        private readonly KeyCode[] allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            allKeys = mainKey == KeyCode.None ? new KeyCode[0]
                : new[] { mainKey }.Concat(modifiers.Where(k => k != mainKey && k != KeyCode.None).Distinct()).ToArray();
        }

        public KeyCode MainKey => allKeys != null && allKeys.Length > 0 ? allKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => (allKeys ?? new KeyCode[0]).Skip(1);

        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && Modifiers.All(Input.GetKey);
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() => MainKey == KeyCode.None ? "None" : string.Join(" + ", allKeys);

        // Key names split by spaces or '+'; text that names no key gives Empty.
        public static KeyboardShortcut Deserialize(string text)
        {
            try
            {
                KeyCode[] keys = text.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(name => (KeyCode)Enum.Parse(typeof(KeyCode), name, true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (ArgumentException)
            {
                return Empty;
            }
        }

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => allKeys == null ? 0 : allKeys.Aggregate(17, (hash, key) => hash * 31 + (int)key);
    }
}
