/*
 * Holds constant identity strings for the plugin; CS1591 is disabled because these members have no
 * doc comments.
 */
#pragma warning disable CS1591

namespace SelroTra.DropItemEverywhere
{
    internal static class PluginInfo
    {
        internal const string Guid = "SelroTra.DropItemEverywhere";
        internal const string Name = "DropItemEverywhere";
        internal const string Version = "1.0.7";
    }
}
