using System;
using BepInEx.Configuration;

namespace MidgardPlus
{
    // One setting the server rules while a client is connected to it.
    //
    // Off a server, or on the server itself, the value is the one in the file. On a client the
    // server's value is in force, or vanilla until the server has sent one. A setting held aside
    // for another mod doing the same job stays at vanilla.
    public sealed class Synced<T> : ConfigSync.ISyncedEntry
    {
        private readonly ConfigEntry<T> _entry;
        private readonly T _vanilla;

        private T _serverValue;
        private bool _hasServerValue;
        private bool _aside;

        internal Synced(ConfigEntry<T> entry, T vanilla)
        {
            _entry = entry;
            _vanilla = vanilla;
        }

        // What this will do right now.
        public T Value => _aside ? _vanilla : InUse;

        // What the rule puts in force, before any step aside: the server's value in a remote
        // session (vanilla until it arrives), the file's value otherwise.
        private T InUse
        {
            get
            {
                if (ConfigSync.RemoteSession)
                {
                    return _hasServerValue ? _serverValue : _vanilla;
                }

                return _entry.Value;
            }
        }

        // What the file holds, untouched by the server.
        public T LocalValue => _entry.Value;

        public T Vanilla => _vanilla;

        public ConfigEntry<T> Entry => _entry;

        public static implicit operator T(Synced<T> setting) => setting.Value;

        public string Key => _entry.Definition.Section + "/" + _entry.Definition.Key;

        bool ConfigSync.ISyncedEntry.HasServerValue => _hasServerValue;

        string ConfigSync.ISyncedEntry.SerializeLocal() =>
            TomlTypeConverter.ConvertToString(_entry.Value, typeof(T));

        string ConfigSync.ISyncedEntry.SerializeEffective() =>
            TomlTypeConverter.ConvertToString(Value, typeof(T));

        string ConfigSync.ISyncedEntry.SerializeInUse() =>
            TomlTypeConverter.ConvertToString(InUse, typeof(T));

        string ConfigSync.ISyncedEntry.SerializeVanilla() =>
            TomlTypeConverter.ConvertToString(_vanilla, typeof(T));

        bool ConfigSync.ISyncedEntry.SetLocalToVanilla()
        {
            if (Equals(_entry.Value, _vanilla))
            {
                return false;
            }

            _entry.Value = _vanilla;
            return true;
        }

        void ConfigSync.ISyncedEntry.ApplyServerValue(string raw)
        {
            try
            {
                // A value that cannot be read is logged, and the previous server value is kept.
                _serverValue = (T)TomlTypeConverter.ConvertToValue(raw, typeof(T));
                _hasServerValue = true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Could not read server value '{raw}' for {Key}: {ex.Message}");
            }
        }

        void ConfigSync.ISyncedEntry.ClearServerValue()
        {
            _hasServerValue = false;
            _serverValue = default;
        }

        void ConfigSync.ISyncedEntry.SetStepAside(bool on) => _aside = on;
    }
}
