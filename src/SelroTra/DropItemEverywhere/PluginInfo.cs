/*
 * Holds the plugin's identifier, display name and version as compile-time constants.
 */
namespace SelroTra.DropItemEverywhere;

internal static class PluginInfo
{
    internal const string Guid = "SelroTra.DropItemEverywhere";
    internal const string Name = "DropItemEverywhere";
    internal const string Version = "1.0.12";
}
