/*
 * Constant plugin identity strings, usable wherever compile-time constants are required.
 */
namespace ValheimCheatMenu;

public static class PluginInfo
{
    public const string PLUGIN_GUID = "ValheimCheatMenu";
    public const string PLUGIN_NAME = "ValheimCheatMenu";
    public const string PLUGIN_VERSION = "0.3.0";
}
