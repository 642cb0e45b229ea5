/*
 * Harmony postfix on LG_WeakResourceContainer.Setup that creates the container's placement slots
 * once its setup has run.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using LevelGeneration;
using System;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SelroTra.DropItemEverywhere;

[HarmonyPatch(typeof(LG_WeakResourceContainer), nameof(LG_WeakResourceContainer.Setup))]
static class WeakResourceContainerSetupPatch
{
    [HarmonyPostfix]
    static void Postfix(LG_WeakResourceContainer __instance)
    {
        // Exceptions are logged and not rethrown, so a slot failure does not escape from Setup.
        try
        {
            SlotRegistry.CreateSlots(__instance);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Failed to create container placement slots: {ex}");
        }
    }
}
