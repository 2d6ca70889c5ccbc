using BepInEx.Logging;

namespace FM27Plugins;

/// Static access to the plugin's BepInEx logger; messages are dropped until the plugin has loaded.
public static class PluginLog
{
    /// <summary>
    /// Only one logger is held; the last Use call wins.
    /// </summary>
    private static ManualLogSource _log;
    internal static void Use(ManualLogSource log) => _log = log;

    /// <summary>
    /// The ?. keeps early calls from throwing; they are dropped.
    /// </summary>
    public static void Info(string message) => _log?.LogInfo(message);
    public static void Warn(string message) => _log?.LogWarning(message);
    public static void Error(string message) => _log?.LogError(message);
}
