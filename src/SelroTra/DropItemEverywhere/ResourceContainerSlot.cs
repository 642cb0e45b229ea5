using System;
using Player;
using UnityEngine;

namespace SelroTra.DropItemEverywhere
{
    /// <summary>
    /// Marks the enabled resource container interaction collider so aim handling
    /// can resolve the container from the exact storage slot that was hit.
    /// </summary>
    public sealed class ResourceContainerSlot : MonoBehaviour
    {
        public ResourceContainerSlot(IntPtr pointer) : base(pointer)
        {
        }

        /// <summary>
        /// Removes this slot from the registry so aim lookups never resolve a destroyed collider.
        /// </summary>
        private void OnDestroy()
        {
            SlotRegistry.Unregister(this);
        }
    }
}
