/*
 * Marks a resource container slot object and unregisters it from SlotRegistry when Unity destroys
 * it.
 */
using System;
using Gear;
using Player;
using UnityEngine;

namespace SelroTra.DropItemEverywhere;

public sealed class ResourceContainerSlot : MonoBehaviour
{
    public ResourceContainerSlot(IntPtr pointer) : base(pointer)
    {
    }

    void OnDestroy()
    {
        SlotRegistry.Unregister(this);
    }
}
