using System;
using System.Collections.Generic;

using GameData;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LevelGeneration;
using UnityEngine;

using Player;

namespace SelroTra.DropItemEverywhere;

/// <summary>
/// Public surface for dependent mods: reads the carried stack's amount and drops all or part of it
/// onto a surface in front of the local player.
/// </summary>
/// <remarks>
/// <para>
/// <b>Split granularity</b> is entirely the native ammo counter's. See <see cref="TryDropHeldAmount"/>.
/// </para>
/// </remarks>

public static partial class DropItemApi
{
    /// <summary>Version of this surface; bumps only for incompatible changes to it.</summary>
    public const int ApiVersionNumber = 2;

    /// <summary>
    /// Dependents compiled against the const get its value baked in at build time; this property
    /// returns the version of the build actually loaded.
    /// </summary>
    public static int ApiVersion => ApiVersionNumber;

    public static string ModVersion => "1.0.10";

    /// <summary>Stable identity of this mod (its BepInEx guid), usable as an optional dependency.</summary>
    public const string ModGuid = "SelroTra.DropItemEverywhere";

    /// <summary>The held stack's current amount of ammo, for the button tooltip.</summary>
    public static bool TryGetHeldAmount(out float heldAmount, out string error)
    {
        heldAmount = 0f;
        error = null;
        try
        {
            if (!TryResolveHeldStack(out _, out _, out var slot, out var sync, out error)) return false;
            if (!ItemDropper.TryReadHeldAmmo(sync, slot, out heldAmount, out error)) return false;
            return true;
        }
        catch (Exception ex)
        {
            error = "reading the carried amount failed: " + ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    // The game represents ammunition as float data.
    private const float AmountTolerance = 0.001f;

    // Radius of the pre-spawn snapshot and of the post-failure sweep around the drop position.
    private const float DropSnapshotRadius = 2f;

    /// <summary>
    /// A snapshot that would need more distinct instances than this is marked incomplete, and a
    /// failed spawn then ends as an unknown state instead of removing anything.
    /// </summary>
    private const int MaxTrackedDropInstances = 64;

    // Maximum distance at which a new object still counts as this call's drop.
    private const float LeftoverRadius = 0.6f;

    /// <summary>Set once a rollback did not complete or a spawn ended in an unknown state; blocks further splits for the session.</summary>
    private static bool _splitBlocked;

    /// <summary>Last UNKNOWN reason, for diagnostics only — never reset automatically.</summary>
    private static string _unknownDropState;
    /// <summary>
    /// Drops the requested amount of the wielded stack: resolves the held stack, reads its amount,
    /// asks <see cref="PlacementController.TryGetSurfaceTarget"/> for a surface target, and then
    /// either drops the whole stack through <see cref="ItemDropper.TryDropToSurface"/> or spawns
    /// the requested part and reduces the carried amount.
    /// </summary>
    public static bool TryDropHeldAmount(float ammoToDrop, out float actuallyDropped, out string error)
    {
        actuallyDropped = 0f;
        error = null;
        // This class only ever sets the flag and never clears it, so once blocked every later call
        // fails here before the request is even validated.
        if (_splitBlocked) { error = "splitting is disabled for this session after an incomplete rollback or an unknown spawn state" + (_unknownDropState == null ? string.Empty : " (" + _unknownDropState + ")") + "; nothing is retried automatically, see the earlier error in the log"; return false; }
        // NaN is tested explicitly because NaN <= 0 is false and would otherwise pass the sign
        // check.
        if (float.IsNaN(ammoToDrop) || float.IsInfinity(ammoToDrop) || ammoToDrop <= 0f)
        {
            error = "the requested amount is not a positive number";
            return false;
        }
        try
        {
            if (!TryResolveHeldStack(out var player, out var wielded, out var slot, out var sync, out error)) return false;
            if (!ItemDropper.TryReadHeldAmmo(sync, slot, out var heldAmmo, out error)) return false;
            if (heldAmmo <= 0f) { error = "the carried stack holds nothing"; return false; }
            // A request above the carried amount is clamped: asking for 50 while holding 30 drops
            // 30, which then takes the whole-stack path below.
            var dropAmount = System.Math.Min(ammoToDrop, heldAmmo);
            if (dropAmount <= 0f) { error = "nothing would be dropped"; return false; }

            if (!PlacementController.TryGetSurfaceTarget(player, wielded, out var position, out var rotation, out var reason))
            { error = "no drop position on a surface: " + reason; return false; }

            // Within the tolerance the request counts as the whole stack: holding 30 and asking
            // for 29.9995 drops everything instead of leaving 0.0005 behind.
            if (dropAmount >= heldAmmo - AmountTolerance)
            {
                // The whole stack goes through the native drop path.
                if (!ItemDropper.TryDropToSurface(player, position, rotation, out error)) return false;
                // Reports the amount read before the drop, not the requested one.
                actuallyDropped = heldAmmo;
                Plugin.Diag("[API] dropped the whole carried stack: slot=" + slot + ", ammo=" + heldAmmo.ToString("F0") + ", item=" + wielded.PublicName + ".");
                return true;
            }
            return TryDropPartial(player, wielded, slot, sync, heldAmmo, dropAmount, position, rotation, out actuallyDropped, out error);
        }
        catch (Exception ex)
        {
            error = "the drop failed: " + ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Drops exactly part of the carried stack through the native spawn path.
    ///
    /// <para>The world entity is created first, then the carried amount is reduced.</para>
    /// <list type="bullet">
    ///   <item><description>spawn threw or returned no entity: the leftover sweep decides — either exactly
    ///     one object of this item id appeared that was not already there before the call (matching
    ///     amount, slot and position), which is removed again, or nothing is touched.</description></item>
    ///   <item><description>the entity could not be initialised: it is destroyed again.</description></item>
    ///   <item><description>reduce failed: the previously read amount is written back and the drop stays
    ///     in the world; if the write-back failed too, splitting is disabled for the session.</description></item>
    ///   <item><description>verification failed: the just-spawned entity is destroyed again and the
    ///     previously read amount is written back; if that failed, splitting is disabled for the session.</description></item>
    /// </list>
    /// </summary>
    private static bool TryDropPartial(Player.PlayerAgent player, ItemEquippable wielded,
        Player.InventorySlot slot, LevelGeneration.iPickupItemSync sync,
        float heldAmmo, float dropAmount, Vector3 position, Quaternion rotation,
        out float actuallyDropped, out string error)
    {
        actuallyDropped = 0f;
        error = null;
        // Only the partial path requires the host; the whole-stack drop above does not check this.
        if (!SNetwork.SNet.IsMaster) { error = "only the expedition host can place part of a stack"; return false; }
        var itemId = wielded.pItemData.itemID_gearCRC;
        if (!ItemSpawnManager.ReadyToSpawnItems) { error = "the level is not ready to spawn items yet"; return false; }
        if (!ItemSpawnManager.ItemHasMode(itemId, ItemMode.Pickup)) { error = "the item has no pickup prefab"; return false; }

        // The drop carries the wielded item's data with only the slot and the amount replaced.
        var copy = wielded.pItemData;
        copy.slot = slot;
        copy.custom.ammo = dropAmount;

        // Snapshot every item of this id already present near the destination BEFORE the spawn, so a
        // failed spawn can prove which object (if any) it created.
        var knownDropInstances = CaptureExistingDropInstances(itemId, position, out var preSnapshotComplete);

        Item spawned = null;
        try
        {
            // The entity is spawned before the carried amount is touched, so every failure up to
            // the reduction leaves the inventory as it was.
            spawned = ItemSpawnManager.SpawnItem(itemId, ItemMode.Pickup, position, rotation, true, copy, null);
        }
        catch (Exception ex)
        {
            // The sweep runs even when the spawn threw, since a throw does not prove that no
            // entity was created.
            error = "spawning the dropped amount threw (" + ex.GetType().Name + ": " + ex.Message + "); " + ResolveFailedSpawn(itemId, slot, dropAmount, position, knownDropInstances, preSnapshotComplete)
                + "; the carried amount was not reduced, so the stack is unchanged.";
            return false;
        }
        if (spawned == null)
        {
            // A null return is not proof that nothing exists.
            error = "spawning the dropped amount returned no entity; " + ResolveFailedSpawn(itemId, slot, dropAmount, position, knownDropInstances, preSnapshotComplete)
                + "; the carried amount was not reduced, so the stack is unchanged.";
            return false;
        }
        try
        {
            var spawnedInLevel = spawned.TryCast<ItemInLevel>();
            if (spawnedInLevel == null)
            {
                DestroySpawned(spawned, "the spawned drop has no ItemInLevel component");
                error = "the spawned drop has no ItemInLevel component";
                return false;
            }
            // The player's course node is copied only when it has one; otherwise the spawn's own
            // value stays.
            if (player.CourseNode != null) spawnedInLevel.CourseNode = player.CourseNode;
            spawnedInLevel.SetCustomData(copy.custom, true);
            // LogSpawnedIdentity catches its own exceptions, so a logging failure cannot send this
            // drop into the destroy branch below.
            LogSpawnedIdentity(spawnedInLevel, itemId, slot, dropAmount);
        }
        catch (Exception ex)
        {
            // The entity already exists in the level: remove it before declaring the drop failed.
            DestroySpawned(spawned, "the dropped entity's course node or custom data could not be written");
            error = "the dropped entity could not be initialised (" + ex.GetType().Name + ": " + ex.Message + ")";
            return false;
        }

        // Holding 30 and dropping 12 leaves 18 to write.
        var remainingAmmo = heldAmmo - dropAmount;
        // On this path the drop stays in the world and the old amount is written back, so the drop
        // and the full amount can both exist.
        if (!ItemDropper.TryWriteHeldAmmo(sync, slot, remainingAmmo, out error))
        {
            var reductionFailure = error;
            // If the write-back fails as well, the carried amount is uncertain and further splits
            // are blocked.
            if (!RestoreHeldAmmo(sync, slot, heldAmmo))
                BlockFurtherSplits("the held amount could not be written back after a failed reduction: " + reductionFailure);
            error = "the carried amount could not be reduced, so the drop was left in the world (pick it up again to avoid a duplicate): " + reductionFailure;
            return false;
        }

        // Belt and braces: the inventory has to read back exactly what was asked, and nothing else.
        if (!ItemDropper.TryVerifyHeldAmmo(sync, slot, remainingAmmo, AmountTolerance, out var readBack, out error))
        {
            // The drop is removed before the old amount is restored, so a complete rollback leaves
            // neither a drop nor a changed stack.
            DestroySpawned(spawned, "the reduced amount did not stick");
            if (!RestoreHeldAmmo(sync, slot, heldAmmo))
                BlockFurtherSplits("the held amount could not be restored after a failed reduction read-back");
            error = "the reduced amount did not stick (" + readBack.ToString("F1") + " read back), so the drop was removed again: " + error;
            return false;
        }

        actuallyDropped = dropAmount;
        Plugin.Diag("[API] dropped part of the carried stack: slot=" + slot + ", dropped=" + dropAmount.ToString("F0") + ", kept=" + remainingAmmo.ToString("F0")
            + ", held=" + heldAmmo.ToString("F0") + ", item=" + wielded.PublicName
            + ", position=(" + position.x.ToString("F2") + ", " + position.y.ToString("F2") + ", " + position.z.ToString("F2") + ").");
        return true;
    }

    /// <summary>Writes the previously read amount back after a failed reduction, and says when it could not.</summary>
    private static bool RestoreHeldAmmo(LevelGeneration.iPickupItemSync sync, Player.InventorySlot slot, float amount)
    {
        try
        {
            if (ItemDropper.TryWriteHeldAmmo(sync, slot, amount, out var restoreError))
            {
                Plugin.Diag("[API] restored the carried amount to " + amount.ToString("F0") + " after a failed drop.");
                return true;
            }
            Plugin.Logger?.LogError("[API] the carried amount could not be restored after a failed partial drop; check the inventory: " + restoreError);
            return false;
        }
        catch (Exception ex)
        {
            Plugin.Logger?.LogError("[API] restoring the carried amount after a failed partial drop threw: " + ex);
            return false;
        }
    }

    /// <summary>
    /// After a rollback that did not complete, no further drop may be split by this mod for the rest
    /// of the session.
    /// </summary>
    private static void BlockFurtherSplits(string reason)
    {
        _splitBlocked = true;
        Plugin.Logger?.LogError("[API] splitting is disabled for the rest of this session because a rollback did not complete: " + reason);
    }

    /// <summary>
    /// Identities of every item of this id already present within the snapshot radius around the drop
    /// position, taken immediately before the spawn. The search stops once the cap of tracked drop
    /// instances is reached.
    /// </summary>
    /// <returns>Identities of the recorded items; <c>null</c> only when the snapshot could not run at
    /// all (and <c>complete</c> is <c>false</c> in that case too).</returns>
    private static int[] CaptureExistingDropInstances(uint itemId, Vector3 position, out bool complete)
    {
        complete = false;
        try
        {
            // Only objects with a collider overlapping the sphere are found, and one item can
            // appear several times through several colliders.
            var hits = Physics.OverlapSphere(position, DropSnapshotRadius);
            // No hits means an empty but complete snapshot: nothing of this id was near.
            if (hits == null) { complete = true; return new int[0]; }
            var list = new List<int>(System.Math.Min(hits.Length, MaxTrackedDropInstances));
            var truncated = false;
            for (var i = 0; i < hits.Length; i++)
            {
                var inLevel = FindDrop(hits[i], itemId);
                if (inLevel == null) continue;
                var instance = inLevel.GetInstanceID();
                // Repeats from several colliders of one item are skipped before the cap check, so
                // they never count towards the cap.
                if (list.Contains(instance)) continue;
                // The cap trips only on a distinct instance beyond the 64th; exactly 64 still
                // gives a complete snapshot.
                if (list.Count >= MaxTrackedDropInstances) { truncated = true; break; }
                list.Add(instance);
            }
            complete = !truncated;
            Plugin.Diag("[API] pre-spawn snapshot: itemId=" + itemId + ", existing instances within " + DropSnapshotRadius.ToString("F1")
                + "m=" + list.Count + (truncated ? " (TRUNCATED at " + MaxTrackedDropInstances + ")" : string.Empty));
            return list.ToArray();
        }
        catch (Exception ex)
        {
            complete = false;
            Plugin.Logger?.LogWarning("[API] the pre-spawn snapshot of existing drops could not be taken, so a failed spawn will not delete anything and will be reported as an unknown commit state: " + ex);
            // Null together with complete = false makes the policy return Unknown, so nothing gets
            // deleted.
            return null;
        }
    }

    /// <summary>
    /// After a drop spawn ended without a usable result, a dropped entity can exist in the world while
    /// the inventory still holds the amount. Collects the items of this id near the drop position and
    /// lets <see cref="LeftoverOwnershipPolicy"/> decide: a single provably new, matching object is
    /// removed; an unknown state blocks further splits for the session.
    /// </summary>
    /// <returns>A diagnostic sentence for the caller's error.</returns>
    private static string ResolveFailedSpawn(uint itemId, Player.InventorySlot slot, float expectedAmmo, Vector3 position, int[] knownDropInstances, bool snapshotComplete)
    {
        try
        {
            // Keeps the live objects, deduplicated across colliders, so the chosen one can later
            // be found again by instance id.
            var seen = new List<LevelGeneration.ItemInLevel>();
            var candidates = new List<LeftoverCandidate>();
            // Uses the same radius as the snapshot, so everything the snapshot could have recorded
            // is visible again; ownership is judged against the smaller LeftoverRadius.
            var hits = Physics.OverlapSphere(position, DropSnapshotRadius);
            if (hits != null)
            {
                for (var i = 0; i < hits.Length; i++)
                {
                    var inLevel = FindDrop(hits[i], itemId);
                    if (inLevel == null || seen.Contains(inLevel)) continue;
                    var distance = (inLevel.transform.position - position).magnitude;
                    float ammo;
                    int dropSlot;
                    // An item whose amount or slot cannot be read is left out of the candidates
                    // altogether.
                    try { ammo = inLevel.GetCustomData().ammo; dropSlot = (int)inLevel.pItemData.slot; }
                    catch { continue; }
                    seen.Add(inLevel);
                    candidates.Add(new LeftoverCandidate(inLevel.GetInstanceID(), ammo, dropSlot, distance));
                }
            }

            var decision = LeftoverOwnershipPolicy.Decide(knownDropInstances, snapshotComplete, candidates.ToArray(), expectedAmmo, (int)slot, LeftoverRadius);
            switch (decision.Verdict)
            {
                case LeftoverVerdict.NoCandidate:
                    Plugin.Diag("[API] leftover sweep after a failed spawn: no object appeared that was not already there before the call");
                    return "no new object appeared, and no existing item was touched";
                case LeftoverVerdict.RemoveOne:
                    for (var i = 0; i < seen.Count; i++)
                    {
                        // The verdict carries only an instance id, so the live object is looked up
                        // again among the swept ones.
                        if (seen[i].GetInstanceID() != decision.InstanceId) continue;
                        DestroySpawned(seen[i], "provably this call's leftover drop");
                        Plugin.Logger?.LogWarning("[API] the spawn call failed but created exactly one drop that was provably new (absent from the pre-spawn snapshot, matching amount/slot/position); it was removed again. Every other world item was left untouched.");
                        return "one provably new drop was removed again (no pre-existing item was touched)";
                    }
                    MarkUnknownDropState("the identified leftover disappeared before it could be removed");
                    return "the identified leftover could not be removed; a drop of this amount may exist at the drop position - check the ground before dropping again, and re-save only after verifying the world";
            }
            // Every verdict other than NoCandidate and RemoveOne falls through to here and blocks
            // further splits.
            MarkUnknownDropState(decision.Reason);
            return "the world state is UNKNOWN (" + decision.Reason + "); nothing was deleted, so existing ground items are intact, and splitting is now disabled for this session instead of retrying";
        }
        catch (Exception ex)
        {
            MarkUnknownDropState("the leftover sweep itself threw: " + ex.GetType().Name);
            Plugin.Logger?.LogError("[API] the post-failure sweep could not run: " + ex);
            return "the world state is UNKNOWN (the sweep could not run); nothing was deleted, so existing ground items are intact, and splitting is now disabled for this session instead of retrying";
        }
    }

    /// <summary>
    /// Matches the collider's parent ItemInLevel by its data block's persistentID against the gear
    /// id; any exception while reading counts as no match.
    /// </summary>
    private static ItemInLevel FindDrop(Collider hit, uint itemId)
    {
        if (hit == null) return null;
        var inLevel = hit.GetComponentInParent<ItemInLevel>();
        if (inLevel == null) return null;
        try
        {
            if (inLevel.ItemDataBlock == null || inLevel.ItemDataBlock.persistentID != itemId) return null;
            return inLevel;
        }
        catch { return null; }
    }

    /// <summary>
    /// Keeps only the latest reason; a null reason is stored as "unspecified".
    /// </summary>
    private static void MarkUnknownDropState(string reason)
    {
        _unknownDropState = reason ?? "unspecified";
        BlockFurtherSplits("a spawn failed with an unknown commit state: " + _unknownDropState);
    }

    /// <summary>
    /// Logs what this mod got from the native spawn: the instance, its sync component and pickup
    /// state, and whether a course node is assigned.
    /// </summary>
    private static void LogSpawnedIdentity(LevelGeneration.ItemInLevel spawnedInLevel, uint itemId, Player.InventorySlot slot, float ammo)
    {
        // Each part is read in its own try so one unreadable field still lets the rest be logged;
        // nothing escapes to the caller.
        try
        {
            string syncState = "null", statusState = "unknown";
            try
            {
                var sync = spawnedInLevel.GetSyncComponent();
                if (sync != null) { syncState = "present"; statusState = sync.GetCurrentState().status.ToString(); }
            }
            catch (Exception ex) { syncState = "<unreadable: " + ex.GetType().Name + ">"; }
            string courseNodeState = "null";
            try { courseNodeState = spawnedInLevel.CourseNode == null ? "null" : "set"; }
            catch (Exception ex) { courseNodeState = "<unreadable: " + ex.GetType().Name + ">"; }
            Plugin.Diag("[API] spawned drop identity: instanceId=" + spawnedInLevel.GetInstanceID() + ", itemId=" + itemId + ", "
                        + "slot=" + slot + ", ammo=" + ammo.ToString("F0")
                        + ", sync=" + syncState + ", status=" + statusState + ", courseNode=" + courseNodeState + ".");
        }
        catch (Exception ex) { Plugin.Diag("[API] spawned identity could not be logged: " + ex.GetType().Name); }
    }

    /// <summary>
    /// Removes a temporary drop through the game's own despawn when it can be reached as an
    /// <see cref="ItemInLevel"/>, clearing its container-slot bookkeeping first; falls back to
    /// <c>Destroy</c> otherwise. The <paramref name="stage"/> note is for the log.
    /// </summary>
    private static void DestroySpawned(Item spawned, string stage)
    {
        try
        {
            if (spawned == null) return;
            var inLevel = spawned.TryCast<ItemInLevel>();
            if (inLevel != null)
            {
                try
                {
                    // Slot bookkeeping is cleared before the despawn, and a failure there does not
                    // stop the removal.
                    var sync = inLevel.GetSyncComponent();
                    if (sync != null) SlotRegistry.OnItemDestroyed(sync.TryCast<LG_PickupItem_Sync>());
                }
                catch (Exception ex) { Plugin.Logger?.LogError("[API] the container-slot bookkeeping of a removed drop could not be cleared: " + ex); }

                // Returning after a successful native despawn keeps Destroy from also running on
                // the same object.
                try { inLevel.OnDespawn(); Plugin.Diag("[API] removed a temporary drop through the native despawn (" + stage + ")."); return; }
                catch (Exception ex) { Plugin.Logger?.LogWarning("[API] the native despawn failed (" + stage + "); falling back to Destroy: " + ex); }
            }
            // Reached when the item is not an ItemInLevel or the native despawn threw.
            UnityEngine.Object.Destroy(spawned.gameObject);
        }
        catch (Exception ex) { Plugin.Logger?.LogError("[API] the temporary drop could not be destroyed (" + stage + "); remove it manually so it is not duplicated: " + ex); }
    }
}
