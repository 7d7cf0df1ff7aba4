/*
 * Thin wrappers that send messages at each BepInEx level through the plugin's shared log source,
 * which Plugin.Awake must create before any call.
 */
namespace BasedItemSaving;

internal static class Log {
    internal static void Debug(string message) {
        Plugin.Mls.LogDebug(message);
    }

    internal static void Info(string message) {
        Plugin.Mls.LogInfo(message);
    }

    internal static void Warn(string message) {
        Plugin.Mls.LogWarning(message);
    }

    internal static void Error(string message) {
        Plugin.Mls.LogError(message);
    }

    internal static void Fatal(string message) {
        Plugin.Mls.LogFatal(message);
    }
}
