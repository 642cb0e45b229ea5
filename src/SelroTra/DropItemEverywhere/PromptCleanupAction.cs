/*
 * Lists the prompt cleanup choices: do nothing, relinquish, or clear.
 */
using Gear;
using Player;

namespace SelroTra.DropItemEverywhere;

internal enum PromptCleanupAction
{
    None,
    Relinquish,
    Clear,
}
