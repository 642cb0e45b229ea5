/*
 * Tests the public drop API, which places part or all of the carried resource pack on the aimed
 * surface. The tests check session log lines and the items left in the world. In one test
 * ItemSpawnManager.SpawnResultFilter is swapped in so that spawns report no result.
 * LeftoverOwnershipPolicy must then decide either that exactly one new object is provably this
 * call's leftover and can be removed, or that the world state is unknown and later splits are
 * refused. The last test checks that policy directly with hand-built candidates.
 */
using System.Linq;
using LevelGeneration;
using SelroTra.DropItemEverywhere;
using SelroTra.DropItemEverywhere.Host;
using SNetwork;
using UnityEngine;
using Xunit;

namespace DropItemEverywhere.Tests;

public class DropItemApiTests
{
    [Fact]
    public void DroppingPartOfTheStackSpawnsThatAmountOnTheFloorAndKeepsTheRest()
    {
        var session = new Session();
        session.Run("wield pack 60", "api amount", "look floor", "api drop 20");

        Assert.Contains("api amount: True 60", session.Log);
        Assert.Contains("api drop: True dropped=20", session.Log);
        var drop = session.PlacedItem("Resource Pack", 20f);
        // The floor's top is at y = 0, so the spawned pack's renderer centre must sit at least 0.1
        // above it.
        Assert.True(drop.GetComponent<Renderer>().bounds.center.y - 0.1f >= -0.001f);
        // Of the 60 carried, 20 were dropped, so 40 stay in the hands.
        Assert.Equal(40f, session.CarriedAmount());
    }

    [Fact]
    public void DroppingAllOfTheStackPutsThePackItselfDown()
    {
        var session = new Session();
        session.Run("wield pack 60", "look floor", "api drop 100");

        // A request above the carried amount is capped at the 60 carried, and the wielded pack
        // itself is put down, leaving the hands empty.
        Assert.Contains("api drop: True dropped=60", session.Log);
        session.PlacedItem("Resource Pack", 60f);
        Assert.Null(session.Game.Player.Inventory.WieldedItem);
    }

    [Fact]
    public void AClientThatIsNotTheHostCannotDropPartOfAStack()
    {
        var session = new Session();
        // A client that is not the host is refused a partial drop, so the stack stays whole and
        // nothing is placed.
        SNet.IsMaster = false;
        session.Run("wield pack 60", "look floor", "api drop 20");

        Assert.Contains("api drop: False dropped=0 only the expedition host can place part of a stack", session.Log);
        Assert.Equal(60f, session.CarriedAmount());
        Assert.DoesNotContain(HostGame.Items(), i => i.gameObject.activeInHierarchy && i.PublicName == "Resource Pack");
    }

    [Fact]
    public void AFailedSpawnRemovesOnlyItsProvableLeftoverAndAnUnknownStateBlocksLaterSplits()
    {
        var session = new Session();
        session.Run("wield pack 60", "look floor");
        // The filter makes the spawn report null even though a drop was created, so that leftover
        // has to be found and removed.
        ItemSpawnManager.SpawnResultFilter = spawned => null;
        session.Run("api drop 20");

        Assert.Contains("one provably new drop was removed again", session.Log);
        Assert.DoesNotContain(HostGame.Items(), i => i.gameObject.activeInHierarchy && i.PublicName == "Resource Pack");
        Assert.Equal(60f, session.CarriedAmount());

        // Two new drops appear, so neither can be told to be this call's.
        ItemSpawnManager.SpawnResultFilter = spawned =>
        {
            ItemSpawnManager.SpawnResultFilter = null;
            ItemSpawnManager.SpawnItem(spawned.pItemData.itemID_gearCRC, ItemMode.Pickup, spawned.transform.position, spawned.transform.rotation, true, spawned.pItemData, null);
            return null;
        };
        // The second request, for 10, is refused outright because the unknown state turned
        // splitting off for the rest of the session.
        session.Run("api drop 20", "api drop 10");

        Assert.Contains("the world state is UNKNOWN (more than one new object", session.Log);
        // Both 20-unit objects stay in the world, since neither can be proven to be the leftover
        // and removed.
        Assert.Equal(2, HostGame.Items().Count(i => i.gameObject.activeInHierarchy && i.GetCustomData().ammo == 20f));
        Assert.Contains("api drop: False dropped=0 splitting is disabled for this session", session.Log);
        Assert.Equal(60f, session.CarriedAmount());
    }

    [Fact]
    public void TheApiRefusesBadAmountsEmptyHandsAndNoSurface()
    {
        var session = new Session();
        // NaN and 0 are both refused as non-positive. Aiming at the sky finds no surface, and a
        // pack holding 0 is refused as empty.
        session.Run("look floor", "api drop NaN", "api drop 0", "look sky", "api drop 5", "wield pack 0", "api drop 5");

        Assert.Equal(2, session.Log.Split('\n').Count(l => l.Contains("api drop: False dropped=0 the requested amount is not a positive number")));
        Assert.Contains("api drop: False dropped=0 no drop position on a surface: no surface in reach", session.Log);
        Assert.Contains("api drop: False dropped=0 the carried stack holds nothing", session.Log);

        // A weapon is not a stack, so the amount query fails and names the item.
        session.Game.Wield(HostGame.Weapon, 1f);
        session.Run("api amount");
        Assert.Contains("api amount: False 0 the carried item is not a resource pack or consumable (item=Pistol)", session.Log);
    }

    [Fact]
    public void LeftoverOwnershipIsProvenOnlyForOneNewMatchingObject()
    {
        // The defaults describe a fully matching candidate: 20 units, slot 4 and 0.1 from the
        // spot, against an expected 20 units, slot 4 and a maximum distance of 0.6.
        LeftoverCandidate New(int id, float ammo = 20f, int slot = 4, float distance = 0.1f) => new(id, ammo, slot, distance);
        LeftoverVerdict Decide(bool complete, int[] known, params LeftoverCandidate[] candidates) =>
            LeftoverOwnershipPolicy.Decide(known, complete, candidates, 20f, 4, 0.6f).Verdict;

        // An incomplete scan is always Unknown. A complete scan with nothing new gives
        // NoCandidate.
        Assert.Equal(LeftoverVerdict.Unknown, Decide(false, new int[0]));
        Assert.Equal(LeftoverVerdict.NoCandidate, Decide(true, new int[0]));
        // A null list of known ids turns even a single candidate into Unknown.
        Assert.Equal(LeftoverVerdict.Unknown, Decide(true, null, New(1)));
        Assert.Equal(LeftoverVerdict.NoCandidate, Decide(true, new[] { 1 }, New(1)));
        // An id that is already known is not new. Two entries for id 2 count as one object, so the
        // result is still RemoveOne.
        Assert.Equal(LeftoverVerdict.RemoveOne, Decide(true, new[] { 1 }, New(1), New(2), New(2)));
        Assert.Equal(LeftoverVerdict.Unknown, Decide(true, new int[0], New(2), New(3)));
        // A difference of 0.5 in ammo still matches, but 0.6 does not. A new object that fails any
        // match test makes the state Unknown rather than leaving nothing to remove.
        Assert.Equal(LeftoverVerdict.RemoveOne, Decide(true, new int[0], New(2, ammo: 20.5f)));
        Assert.Equal(LeftoverVerdict.Unknown, Decide(true, new int[0], New(2, ammo: 20.6f)));
        Assert.Equal(LeftoverVerdict.Unknown, Decide(true, new int[0], New(2, slot: 5)));
        Assert.Equal(LeftoverVerdict.Unknown, Decide(true, new int[0], New(2, distance: 0.7f)));
        // Id 0 is never taken as a candidate.
        Assert.Equal(LeftoverVerdict.NoCandidate, Decide(true, new int[0], New(0)));
        Assert.Equal(2, LeftoverOwnershipPolicy.Decide(new int[0], true, new[] { New(2) }, 20f, 4, 0.6f).InstanceId);
        // A NaN expected amount matches no candidate, so the verdict is Unknown.
        Assert.Equal(LeftoverVerdict.Unknown, LeftoverOwnershipPolicy.Decide(new int[0], true, new[] { New(2) }, float.NaN, 4, 0.6f).Verdict);
    }
}
