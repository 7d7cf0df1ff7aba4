namespace BasedItemSaving;

/// <summary>
/// Thin wrappers over the plugin log source; calling any of these before Plugin.Awake sets Mls
/// throws.
/// </summary>
internal static class Log {
    internal static void Debug(string message) => Plugin.Mls.LogDebug(message);
    internal static void Info(string message) => Plugin.Mls.LogInfo(message);
    internal static void Warn(string message) => Plugin.Mls.LogWarning(message);
    internal static void Error(string message) => Plugin.Mls.LogError(message);
    internal static void Fatal(string message) => Plugin.Mls.LogFatal(message);
}
