/*
 * Name and version constants that Plugin reuses for its BepInEx metadata.
 */
namespace EchoMimics;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "EchoMimics";
    public const string PLUGIN_NAME = "EchoMimics";
    public const string PLUGIN_VERSION = "0.1.1";
}
