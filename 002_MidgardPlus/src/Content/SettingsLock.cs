using System;
using System.IO;
using BepInEx.Configuration;

namespace MidgardPlus.Content
{
    /// <summary>
    /// "Lock settings between updates": with the lock on, each save also writes a copy of the settings
    /// beside the file (.locked), which an update leaves alone; with it off, the file is only followed
    /// as it is, and a copy left from before is dropped.
    /// </summary>
    internal static class SettingsLock
    {
        public static string LockPath(ConfigFile file) => file != null ? file.ConfigFilePath + ".locked" : null;

        public static void Follow(ConfigFile file)
        {
            string path = LockPath(file);
            try
            {
                if (path != null && File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not drop the settings lock: " + ex.Message);
            }
        }

        public static bool Write(ConfigFile file)
        {
            string path = LockPath(file);
            if (path == null) return false;
            try
            {
                file.Save();
                File.Copy(file.ConfigFilePath, path, true);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not write the settings lock: " + ex.Message);
                return false;
            }
        }
    }
}
