using System;
using BepInEx.Configuration;

namespace MidgardPlus
{
    // One option the player can change for themselves.
    //
    // While options follow the server, the value is the server's, or the default
    // until the server has sent one; otherwise it is the player's own setting.
    public sealed class PlayerOption<T> : ConfigSync.IPlayerOption
    {
        private readonly ConfigEntry<T> _entry;
        private readonly T _vanilla;

        private T _serverValue;
        private bool _hasServerValue;

        // What this will do right now: the server's answer while that is the rule,
        // the player's own setting otherwise.
        public T Value
        {
            get
            {
                // Following the server overrides the player's own setting even when the server has
                // not answered yet.
                if (ConfigSync.OptionsFollowServer)
                {
                    // Until a server value arrives, the default is used, not the local setting.
                    if (!_hasServerValue) return _vanilla;
                    return _serverValue;
                }
                return _entry.Value;
            }
            // Setting always writes the player's own entry. While following the server, Value does
            // not reflect the write.
            set { _entry.Value = value; }
        }

        // What the player set here, untouched by the rule they are under.
        public T LocalValue => _entry.Value;

        internal bool Aside =>
            StepAside.IsAside(_entry.Definition.Section + "/" + _entry.Definition.Key);

        public ConfigEntry<T> Entry => _entry;

        string ConfigSync.IPlayerOption.Key =>
            _entry.Definition.Section + "/" + _entry.Definition.Key;

        internal PlayerOption(ConfigEntry<T> entry, T vanilla)
        {
            _entry = entry;
            _vanilla = vanilla;
        }

        public static implicit operator T(PlayerOption<T> option) => option.Value;

        string ConfigSync.IPlayerOption.SerializeLocal() =>
            TomlTypeConverter.ConvertToString(_entry.Value, typeof(T));

        string ConfigSync.IPlayerOption.SerializeEffective() =>
            TomlTypeConverter.ConvertToString(Value, typeof(T));

        string ConfigSync.IPlayerOption.SerializeVanilla() =>
            TomlTypeConverter.ConvertToString(_vanilla, typeof(T));

        void ConfigSync.IPlayerOption.ApplyServerValue(string raw)
        {
            try
            {
                // A value that cannot be read is logged, and the previous server value and its
                // flag are left as they were.
                _serverValue = (T)TomlTypeConverter.ConvertToValue(raw, typeof(T));
                _hasServerValue = true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(
                    $"Could not read server value '{raw}' for {((ConfigSync.IPlayerOption)this).Key}: {ex.Message}");
            }
        }

        void ConfigSync.IPlayerOption.ClearServerValue()
        {
            _hasServerValue = false;
            // Clearing makes Value fall back to the default while the player follows the server.
            _serverValue = default;
        }
    }
}
