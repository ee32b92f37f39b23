// Stand-in for BepInEx.Configuration.KeyboardShortcut and TomlTypeConverter: a main key with
// modifier keys read through UnityEngine.Input, and the text form the config file uses for values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] modifiers;

        public KeyCode MainKey { get; }
        /// <summary>The keys that must be held with the main key, in the order given.</summary>
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = mainKey == KeyCode.None || modifiers == null
                ? Array.Empty<KeyCode>()
                : modifiers.Where(m => m != KeyCode.None && m != mainKey).Distinct().ToArray();
        }

        /// <summary>True on the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        /// <summary>"F10 + LeftControl": the main key, then the modifiers; "None" for no key.</summary>
        public string Serialize() => string.Join(" + ", Modifiers.Prepend(MainKey));

        /// <summary>Reads the Serialize form; empty text or "None" is Empty. An unknown key name throws FormatException.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            if (string.IsNullOrWhiteSpace(str)) return Empty;
            // An unknown key name lets a FormatException escape from here, while BepInEx's own
            // Deserialize catches the error, logs it and returns Empty.
            KeyCode[] keys = str.Split('+').Select(part => Key(part.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        private static KeyCode Key(string name)
        {
            if (Enum.TryParse(name, true, out KeyCode key) && Enum.IsDefined(typeof(KeyCode), key) && !char.IsDigit(name[0])) return key;
            throw new FormatException("Unknown key name: \"" + name + "\"");
        }

        public override string ToString() => Serialize();

        public bool Equals(KeyboardShortcut other)
            => MainKey == other.MainKey && Modifiers.OrderBy(k => k).SequenceEqual(other.Modifiers.OrderBy(k => k));
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode()
        {
            int hash = (int)MainKey;
            foreach (KeyCode m in Modifiers) hash ^= (int)m * 397;
            return hash;
        }
        public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);
        public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);
    }

    /// <summary>Turns setting values into the text the config file holds and back, with the invariant culture.</summary>
    public static partial class TomlTypeConverter
    {
        private static readonly Type[] Numbers =
        {
            typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
            typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal)
        };

        /// <summary>
        /// Only these types convert in this stub, while BepInEx's converter also supports types
        /// such as Color, Vector3 and Quaternion and takes more through AddConverter.
        /// </summary>
        internal static bool CanConvert(Type type)
            => type == typeof(string) || type == typeof(bool) || type.IsEnum || type == typeof(KeyboardShortcut) || Numbers.Contains(type);

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == null) throw new ArgumentNullException(nameof(valueType));
            if (!CanConvert(valueType)) throw new InvalidOperationException("Cannot convert from type " + valueType);
            if (valueType == typeof(string)) return Escape((string)value ?? "");
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (valueType.IsEnum) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == null) throw new ArgumentNullException(nameof(valueType));
            if (!CanConvert(valueType)) throw new InvalidOperationException("Cannot convert to type " + valueType);
            if (valueType == typeof(string)) return Unescape(value ?? "");
            if (value == null) throw new ArgumentNullException(nameof(value));
            value = value.Trim();
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        // Strings keep line breaks, tabs and backslashes on one line of the file.
        private static string Escape(string text)
            => text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0) return text;
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length) { sb.Append(c); continue; }
                char n = text[++i];
                switch (n)
                {
                    case '\\': sb.Append('\\'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    default: sb.Append(c).Append(n); break;
                }
            }
            return sb.ToString();
        }
    }
}
