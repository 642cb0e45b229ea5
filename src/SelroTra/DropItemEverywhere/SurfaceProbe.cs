/*
 * Static holders for the last surface offset and its source label.
 */
using UnityEngine;

namespace SelroTra.DropItemEverywhere;

internal static class SurfaceProbe
{
    internal static float LastOffset;
    internal static string LastSource = "none";
}
