/*
 * Names three cleanup choices; None is the default zero value.
 */
#pragma warning disable CS1591

namespace SelroTra.DropItemEverywhere
{
    internal enum PromptCleanupAction
    {
        None,
        Relinquish,
        Clear,
    }
}
