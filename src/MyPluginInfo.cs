/*
 * Holds the plugin's identifier, display name and version as compile-time constants.
 */
namespace BasedItemSaving;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "BasedItemSaving";
    public const string PLUGIN_NAME = "BasedItemSaving";
    public const string PLUGIN_VERSION = "1.1.1";
}
