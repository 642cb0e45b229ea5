/*
 * Tests storing the carried item in a resource container slot by holding E. Full sessions are
 * used, along with the separate pieces behind them: the ContainerStoreIntent press-edge latch,
 * DropPolicy's deposit and hold-timing rules, and the guard that picks which PlayerInteraction is
 * held back. The session tests check the log, where the item ends up in the scene hierarchy, and
 * the static run counters of the vanilla interaction updates. Every test builds a fresh Session.
 * The refusal cases rely on an earlier store in the same session that keeps a slot occupied.
 */
using System.Linq;
using Gear;
using Player;
using SelroTra.DropItemEverywhere;
using SelroTra.DropItemEverywhere.Host;
using Xunit;

namespace DropItemEverywhere.Tests;

public class ContainerStoreTests
{
    [Fact]
    public void HoldingEStoresTheCarriedPackInTheSlotAndHoldsVanillaBackMeanwhile()
    {
        var session = new Session();
        session.Run("wield pack 60", "look locker 0");
        // The counters are static and keep counting across calls, so they are read as a baseline
        // just before the hold.
        var worldRuns = PlayerInteraction.UpdateWorldInteractionsRuns;
        var packRuns = ResourcePackFirstPerson.UpdateInteractionRuns;

        session.Run("hold E 0.6");

        // Part way into the hold the prompt is already showing, with a 0.50 timer and a ghost
        // position for the placement.
        Assert.Contains("[E held 0.2s] prompt='Drop Resource Pack' button='Hold E' timer=0.50 visible=True ghost=(0.28, 1.75, -1.25)", session.Log);
        Assert.Contains("stored the carried item in container slot 0 after 0.40s (E).", session.Log);
        var pack = session.PlacedItem("Resource Pack", 60f);
        var anchor = session.SlotAnchor(session.Game.Locker, 0);
        // The stored pack must sit within a millimetre of slot 0's anchor, be parented to that
        // slot's object and be registered in the locker's storage.
        Assert.True((pack.transform.position - anchor.position).magnitude < 0.001f);
        Assert.Equal("DropItemEverywhere_Slot0", pack.transform.parent.gameObject.name);
        Assert.Same(session.Game.Locker.m_storage, pack.container);
        Assert.Null(session.Game.Player.Inventory.WieldedItem);
        // Held back for the 0.6 s of the hold, then running again for the 0.3 s after E is up.
        Assert.Equal(worldRuns + 18, PlayerInteraction.UpdateWorldInteractionsRuns);
        // The pack's own first-person interaction update must not run at all during the hold or
        // afterwards.
        Assert.Equal(packRuns, ResourcePackFirstPerson.UpdateInteractionRuns);
    }

    [Fact]
    public void PickingUpFreesTheSlotAndARecallKeepsEveryOccupant()
    {
        var session = new Session();
        // Picking up brings all 60 units back to the hands and leaves no active pack in the world.
        session.Run("wield pack 60", "look locker 0", "hold E 0.6", "pickup");
        Assert.Equal(60f, session.CarriedAmount());
        Assert.DoesNotContain(HostGame.Items(), i => i.gameObject.activeInHierarchy && i.PublicName == "Resource Pack");

        // The freed slot 0 accepts a second store. The recall that follows rebuilds the registry
        // of 12 slots.
        session.Run("wait 1", "hold E 0.6", "recall");

        // The split count minus one is the number of times the message occurs, here two stores
        // into slot 0.
        Assert.Equal(2, session.Log.Split("stored the carried item in container slot 0").Length - 1);
        Assert.Contains("container slot registry rebuilt after recall (12 slots).", session.Log);
        // The consumable that the level spawned into the box, and the pack, are still tracked:
        // storing into either slot is refused as occupied.
        var spawned = session.PlacedItem("Glow Stick", 1f);
        Assert.Equal("DropItemEverywhere_Slot2", spawned.transform.parent.gameObject.name);
        // Both tries with a new 30-unit pack aim at occupied slots, so the pack stays in hand.
        session.Run("wait 1", "wield pack 30", "look locker 0", "hold E 0.6", "look box 2", "hold E 0.6");
        Assert.Equal(30f, session.CarriedAmount());
    }

    [Theory]
    [InlineData("wield pack 30", "look locker 0", "hold E 0.6")] // occupied by the first pack
    [InlineData("wield pack 30", "look locker 1", "hold E 0.1")] // released before the hold completes
    [InlineData("wield weapon 1", "look locker 1", "hold E 0.6")] // not a storable item
    [InlineData("wield pack 30", "look closedbox 0", "hold E 0.6")] // the box is closed
    public void EStoresNothingWhereTheRulesSayNo(params string[] actions)
    {
        var session = new Session();
        // Every case starts with a 60-unit pack stored in locker slot 0 and then wields something
        // new, so the only store line in the log must be this first one.
        session.Run("wield pack 60", "look locker 0", "hold E 0.6", "wait 1");
        var before = session.Game.Player.Inventory.WieldedItem;

        session.Run(actions);

        Assert.Single(session.Log.Split('\n'), l => l.Contains("stored the carried item"));
        Assert.NotNull(session.Game.Player.Inventory.WieldedItem);
        // The item the case wielded stays in hand, and it is a different object from the first
        // pack.
        Assert.NotSame(before, session.Game.Player.Inventory.WieldedItem);
    }

    [Fact]
    public void StoreIntentLatchesOnThePressEdgeFromEligibilitySeenWhileTheKeyWasUp()
    {
        // One intent object is fed a run of frames, and its state carries over between calls. The
        // first argument is the frame number, and the result says whether a store is latched on
        // that frame.
        var intent = new ContainerStoreIntent();
        // Wielding an eligible item mid-hold never starts a store.
        Assert.False(intent.Observe(1, false, true, false));
        Assert.False(intent.Observe(2, true, true, true));
        Assert.False(intent.Observe(3, true, true, true));

        // The item is eligible while the key is up, so pressing the key on the next frame latches
        // a store.
        Assert.False(intent.Observe(4, false, true, true));
        Assert.True(intent.Observe(5, true, true, true));
        // Losing the target ends the suppression unless the latched hold is preserved.
        Assert.False(intent.Observe(6, true, false, true));
        Assert.True(intent.Observe(7, true, false, true, preserveLatchedHold: true));
        // A skipped frame drops the latch.
        Assert.False(intent.Observe(9, true, true, true));
        // A refused store (cooldown) latches no intent on the press edge.
        Assert.False(intent.Observe(10, false, true, true));
        Assert.False(intent.Observe(11, true, true, true, canAcceptStore: false));
    }

    [Fact]
    public void DepositNeedsEveryConditionAndHoldsFollowTheirGrace()
    {
        // The first argument passes at 4 and 7 and fails at 1. Each of the next four flags must be
        // true and the last flag must be false.
        Assert.True(DropPolicy.CanDeposit(4, true, true, true, true, false));
        Assert.True(DropPolicy.CanDeposit(7, true, true, true, true, false));
        Assert.False(DropPolicy.CanDeposit(1, true, true, true, true, false));
        Assert.False(DropPolicy.CanDeposit(5, false, true, true, true, false));
        Assert.False(DropPolicy.CanDeposit(5, true, false, true, true, false));
        Assert.False(DropPolicy.CanDeposit(5, true, true, false, true, false));
        Assert.False(DropPolicy.CanDeposit(5, true, true, true, false, false));
        Assert.False(DropPolicy.CanDeposit(5, true, true, true, true, true));

        // A hold counts as cancelled once the first value reaches the 0.25 s grace; reaching it
        // exactly also cancels.
        Assert.False(DropPolicy.IsHoldCancelled(0.24f, 0.25f));
        Assert.True(DropPolicy.IsHoldCancelled(0.25f, 0.25f));
        // Progress is elapsed time over duration, capped at 1. A zero duration counts as complete,
        // and 0.3 / 1.2 gives 0.25.
        Assert.Equal(1f, DropPolicy.ProgressFraction(0.1f, 0f));
        Assert.Equal(0.25f, DropPolicy.ProgressFraction(0.3f, 1.2f), 4);
        Assert.Equal(1f, DropPolicy.ProgressFraction(2f, 1f));
        Assert.True(DropPolicy.ShouldWaitForRelease(true, true, true));
        Assert.True(DropPolicy.ShouldEndFinishedPress(true, true, false));
        Assert.False(DropPolicy.ShouldEndFinishedPress(true, false, false));
    }

    [Fact]
    public void OnlyTheLocalPlayersOwnInteractionIsHeldBack()
    {
        var session = new Session();
        // A second PlayerInteraction whose owner is a different LocalPlayerAgent must not be
        // treated as the local player's one.
        var other = new UnityEngine.GameObject("Other player").AddComponent<PlayerInteraction>();
        other.m_owner = new UnityEngine.GameObject("Other agent").AddComponent<LocalPlayerAgent>();

        Assert.True(VanillaInteractionGuard.IsLocalInteractionInstance(session.Game.Player.Interaction));
        Assert.False(VanillaInteractionGuard.IsLocalInteractionInstance(other));
        Assert.False(DropPolicy.IsLocalInteractionOwner(true, false, true, true));
        Assert.False(DropPolicy.IsLocalInteractionOwner(true, true, false, false));
    }
}
