using System;
namespace SelroTra.DropItemEverywhere;

/// <summary>One live item of the swept item id within reach of the drop position.</summary>
internal readonly struct LeftoverCandidate
{
    internal LeftoverCandidate(int instanceId, float ammo, int slot, float distance)
    {
        InstanceId = instanceId;
        Ammo = ammo;
        Slot = slot;
        Distance = distance;
    }

    internal int InstanceId { get; }
    internal float Ammo { get; }
    internal int Slot { get; }
    internal float Distance { get; }
}

/// <summary>What the leftover sweep after a failed spawn concluded.</summary>
internal enum LeftoverVerdict
{
    /// <summary>No new object appeared.</summary>
    NoCandidate,

    /// <summary>Exactly one new object matches this call's amount, slot and position: removable as provably this call's drop.</summary>
    RemoveOne,

    /// <summary>The snapshot was unusable, or a new object appeared whose ownership cannot be proven.</summary>
    Unknown,
}

internal readonly struct LeftoverDecision
{
    internal LeftoverDecision(LeftoverVerdict verdict, int instanceId, string reason)
    {
        Verdict = verdict;
        InstanceId = instanceId;
        Reason = reason;
    }

    internal LeftoverVerdict Verdict { get; }

    /// <summary>The object to remove when <see cref="Verdict"/> is <see cref="LeftoverVerdict.RemoveOne"/>.</summary>
    internal int InstanceId { get; }
    internal string Reason { get; }
}

/// <summary>
/// Decides whether an object near the drop position after a failed spawn provably belongs to that
/// spawn.
/// </summary>
internal static class LeftoverOwnershipPolicy
{
    // Largest ammo difference at which a new object still counts as this call's drop.
    private const float AmmoTolerance = 0.51f;

    /// <summary>
    /// Decides what to do about the object(s) near the drop position after a native spawn failed.
    /// <para>
    /// <see cref="LeftoverVerdict.Unknown"/> means only: the pre-spawn snapshot was not usable, OR a new
    /// object appeared whose ownership could not be proven (more than one new object, or a mismatching
    /// distance, slot or ammo). It must never be read as "a drop exists".
    /// </para>
    /// </summary>
    internal static LeftoverDecision Decide(int[] knownInstanceIds, bool snapshotComplete, LeftoverCandidate[] candidates, float expectedAmmo, int expectedSlot, float maxDistance)
    {
        // Checked before the empty case, so a truncated or failed snapshot gives Unknown even when
        // nothing is near.
        if (!snapshotComplete)
            return new LeftoverDecision(LeftoverVerdict.Unknown, 0, "the pre-spawn snapshot was truncated or could not be taken, so an existing item could be mistaken for a new one");
        if (candidates == null || candidates.Length == 0)
            return new LeftoverDecision(LeftoverVerdict.NoCandidate, 0, "no object of this item id is near the drop position");
        // Contains below needs a non-null known list; this guard provides it.
        if (knownInstanceIds == null)
            return new LeftoverDecision(LeftoverVerdict.Unknown, 0, "the pre-spawn snapshot of existing drops was not available, so a new object cannot be told apart from an old one");
        if (!float.IsFinite(expectedAmmo) || expectedAmmo <= 0f)
            return new LeftoverDecision(LeftoverVerdict.Unknown, 0, "the expected dropped amount is not usable as an identity check");

        var newCount = 0;
        var chosen = default(LeftoverCandidate);
        var chosenQualifies = false;
        string chosenRejection = null;
        // Each distinct id is stored at most once, so the array never needs more slots than there
        // are candidates.
        var uniqueSeen = new int[candidates.Length];
        var uniqueCount = 0;
        for (var i = 0; i < candidates.Length; i++)
        {
            var candidate = candidates[i];
            if (candidate.InstanceId == 0) continue;                      // nothing to compare
            if (Contains(knownInstanceIds, candidate.InstanceId)) continue; // was already there
            if (Contains(uniqueSeen, candidate.InstanceId)) continue;
            uniqueSeen[uniqueCount++] = candidate.InstanceId;
            newCount++;
            // A second new object already makes the verdict Unknown, so the scan stops without
            // checking it.
            if (newCount > 1) break;
            chosen = candidate;
            var delta = Math.Abs(candidate.Ammo - expectedAmmo);
            var distanceOk = float.IsFinite(candidate.Distance) && candidate.Distance <= maxDistance;
            var slotOk = candidate.Slot == expectedSlot;
            // With the 0.51 tolerance, an expected 12 accepts 12.5 but rejects 12.6; a NaN or
            // infinite amount fails this check.
            var ammoOk = float.IsFinite(candidate.Ammo) && delta <= AmmoTolerance;
            // All three must hold; a single mismatch turns the only new object into Unknown
            // instead of a removal.
            chosenQualifies = distanceOk && slotOk && ammoOk;
            if (!chosenQualifies)
                chosenRejection = "the only new object does not match the request (distance=" + candidate.Distance.ToString("F2") + "m, slot=" + candidate.Slot + " (expected " + expectedSlot + "), ammo=" + candidate.Ammo.ToString("F1") + " (expected " + expectedAmmo.ToString("F1") + "))";
        }

        if (newCount == 0)
            return new LeftoverDecision(LeftoverVerdict.NoCandidate, 0, "no object appeared that was not already there before the call");
        if (newCount > 1)
            return new LeftoverDecision(LeftoverVerdict.Unknown, 0, "more than one new object of this item id appeared, so none of them can be identified as this drop");
        if (!chosenQualifies)
            return new LeftoverDecision(LeftoverVerdict.Unknown, 0, chosenRejection ?? "the only new object could not be verified");
        return new LeftoverDecision(LeftoverVerdict.RemoveOne, chosen.InstanceId, "exactly one new object matches the requested amount, slot and position");
    }

    private static bool Contains(int[] values, int value)
    {
        for (var i = 0; i < values.Length; i++) if (values[i] == value) return true;
        return false;
    }
}
