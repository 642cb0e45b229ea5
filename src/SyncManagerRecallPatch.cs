/*
 * After the network sync manager finishes a recall, rebuilds the container-slot bookkeeping; any
 * exception is logged instead of propagating into the patched method.
 */
using System;
using SelroTra.DropItemEverywhere;
using HarmonyLib;
using SNetwork;

[HarmonyPatch(typeof(SNet_SyncManager), "OnRecallDone")]
internal static class SyncManagerRecallPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        try
        {
            SlotRegistry.RescanAfterRecall();
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"Failed to rebuild container-slot bookkeeping after recall: {e}");
        }
    }
}
