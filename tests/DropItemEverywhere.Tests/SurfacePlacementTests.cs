/*
 * Tests holding G to put the carried item on the surface under the aim. The feature is off until
 * the config enables it, so the sessions first set EnableSurfacePlacement and wait. The session
 * tests read the log and the placed item's renderer bounds. For the wall case a collider is added
 * that blocks the clearance search but not the aim ray. The last test calls DropPolicy's surface
 * rules directly.
 */
using SelroTra.DropItemEverywhere;
using UnityEngine;
using Xunit;

namespace DropItemEverywhere.Tests;

public class SurfacePlacementTests
{
    [Fact]
    public void HoldingGPlacesTheCarriedPackOnTheFloorOnceTheConfigEnablesIt()
    {
        var session = new Session();
        session.Run("set Placement EnableSurfacePlacement true", "wait 1", "wield pack 40", "look floor", "hold G 0.5");

        // The placement completes 0.25 s into the 0.5 s hold, with the item lifted 0.10 m above
        // the hit point.
        Assert.Contains("placed the carried item on a surface after 0.25s (G) at (0.00, 0.10, -0.20) lift=0.10m mask=tripmine-mask.", session.Log);
        var pack = session.PlacedItem("Resource Pack", 40f);
        var bounds = pack.GetComponent<Renderer>().bounds;
        // Resting on the floor's top at y = 0, not sunk into it.
        Assert.True(bounds.center.y - bounds.extents.y >= -0.001f);
        // The bottom of the item may also be no more than 0.05 above the floor.
        Assert.True(bounds.center.y - bounds.extents.y < 0.05f);
        Assert.Null(session.Game.Player.Inventory.WieldedItem);
    }

    [Fact]
    public void GDoesNothingWhileTheConfigKeepsSurfacePlacementOff()
    {
        var session = new Session();
        // With placement off, no G press is logged at all.
        session.Run("wield pack 40", "look floor", "hold G 0.5");

        Assert.DoesNotContain("G pressed", session.Log);
        Assert.Equal(40f, session.CarriedAmount());
    }

    [Theory]
    [InlineData(false, "G hold cancelled: no surface in reach (probe=none)")]
    [InlineData(true, "G hold cancelled: no clear space within 1.00 m of the surface, the item would clip")]
    public void GKeepsTheItemWhenThereIsNoSurfaceOrNoClearSpace(bool wallBesideTheSpot, string expected)
    {
        var session = new Session();
        if (wallBesideTheSpot)
        {
            // Out of the aim ray's way, but across every box the clearance search tries.
            var wall = new GameObject("Wall").AddComponent<BoxCollider>();
            wall.center = new Vector3(0.3f, 1.5f, -0.2f);
            wall.size = new Vector3(0.56f, 3f, 0.6f);
        }

        // Without the wall the aim goes to the sky, where no surface is in reach.
        session.Run("set Placement EnableSurfacePlacement true", "wait 1", "wield pack 40", wallBesideTheSpot ? "look floor" : "look sky", "hold G 0.5");

        Assert.Contains(expected, session.Log);
        Assert.Equal(40f, session.CarriedAmount());
    }

    [Fact]
    public void SurfaceRulesRejectDegenerateHiddenAndBlockedSurfaces()
    {
        Assert.True(DropPolicy.IsValidSurfaceNormal(0f, 1f, 0f));
        // A normal whose components are all near zero is rejected as degenerate.
        Assert.False(DropPolicy.IsValidSurfaceNormal(0.005f, 0.005f, 0f));
        // The surface counts as visible when the view looks against its normal. A near-horizontal
        // view of -0.04 fails, and so does a view from the same side as the normal.
        Assert.True(DropPolicy.IsSurfaceVisible(0f, 1f, 0f, 0f, -1f, 0f));
        Assert.False(DropPolicy.IsSurfaceVisible(0f, 1f, 0f, 1f, -0.04f, 0f));
        Assert.False(DropPolicy.IsSurfaceVisible(0f, 1f, 0f, 0f, 1f, 0f));
        // The first argument passes at 5 and fails at 1. The third and last flags must be false.
        Assert.True(DropPolicy.CanPlaceOnSurface(5, true, true, false, true, false));
        Assert.False(DropPolicy.CanPlaceOnSurface(1, true, true, false, true, false));
        Assert.False(DropPolicy.CanPlaceOnSurface(5, true, true, true, true, false));
        Assert.False(DropPolicy.CanPlaceOnSurface(5, true, true, false, true, true));
        // Half extents are clamped to the range from 0.03 to 0.35.
        Assert.Equal(0.03f, DropPolicy.ClampHalfExtent(0.01f));
        Assert.Equal(0.35f, DropPolicy.ClampHalfExtent(0.5f));
        Assert.StartsWith("G disabled: surface placement is off", DropPolicy.DescribeSurfacePlacementDisabled(false, "x"));
    }
}
