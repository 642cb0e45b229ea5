using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LevelGeneration;
using SelroTra.DropItemEverywhere;
using SelroTra.DropItemEverywhere.Host;
using SNetwork;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DropItemEverywhere.Tests;

/// <summary>
/// A fresh game session: the previous scene unloaded, the plugin unpatched, then loaded again by
/// the host into its level, with the log captured.
/// </summary>
internal sealed class Session
{
    private readonly StringWriter _log = new();

    internal Session()
    {
        EngineLoop.Reset();
        new Harmony(DropItemApi.ModGuid).UnpatchAll(DropItemApi.ModGuid);
        // The split block lasts for a game session, which a new process would start afresh.
        typeof(DropItemApi).GetField("_splitBlocked", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        SNet.IsMaster = true;
        ItemSpawnManager.SpawnResultFilter = null;
        Game = new HostGame(Directory.CreateTempSubdirectory("DropItemEverywhere-tests-").FullName, _log);
    }

    internal HostGame Game { get; }
    internal string Log => _log.ToString();

    internal void Run(params string[] actions)
    {
        foreach (var action in actions)
        {
            Game.Run(action);
        }
    }

    internal ItemInLevel PlacedItem(string name, float ammo) =>
        HostGame.Items().Single(i => i.PublicName == name && i.gameObject.activeInHierarchy && i.GetCustomData().ammo == ammo);

    internal float CarriedAmount()
    {
        DropItemApi.TryGetHeldAmount(out var amount, out _);
        return amount;
    }

    internal Transform SlotAnchor(LG_WeakResourceContainer container, int slot) =>
        container.m_storage.m_storageSlots[slot].ResourcePack;
}
