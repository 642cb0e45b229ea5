// Stand-in for the game's level, player, network and HUD (LevelGeneration, Player, SNetwork,
// Localization, TMPro, global namespace): resource containers with storage slots, pickups whose
// sync moves them and changes their state, the local player with its world interaction, and the
// interaction prompt layer. The methods the plugin patches run when the game would call them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Player;
using UnityEngine;

namespace LevelGeneration
{
    public sealed class AIG_CourseNode
    {
    }

    public enum eResourceContainerStatus
    {
        Closed,
        Opened
    }

    public sealed class LG_WeakResourceContainer_Graphics : MonoBehaviour
    {
        public eResourceContainerStatus m_status { get; set; }
    }

    public sealed class LG_WeakResourceContainer : MonoBehaviour
    {
        public bool ISOpen { get; set; }
        public bool m_isLocker { get; set; }
        public LG_WeakResourceContainer_Graphics m_graphics { get; set; }
        public LG_ResourceContainer_Storage m_storage { get; set; }
        public AIG_CourseNode SpawnNode { get; set; }

        // Run by the level build once the container and its storage exist.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup()
        {
            m_graphics ??= gameObject.AddComponent<LG_WeakResourceContainer_Graphics>();
            m_graphics.m_status = ISOpen ? eResourceContainerStatus.Opened : eResourceContainerStatus.Closed;
        }
    }

    public sealed class StorageSlot
    {
        public Transform ResourcePack { get; set; }
        public Transform Consumable { get; set; }
        public Transform Keycard { get; set; }
    }

    public sealed class LG_ResourceContainer_Storage : MonoBehaviour
    {
        public StorageSlot[] m_storageSlots { get; set; } = new StorageSlot[0];

        // What the level build puts into the storage: slot index, item id and amount.
        public List<(int Slot, uint ItemId, float Ammo)> m_content { get; } = new();

        // Spawns the planned content at its slot's anchor for the item's kind.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnContent()
        {
            foreach (var (slot, itemId, ammo) in m_content)
            {
                var block = GameData.ItemDataBlock.GetBlock(itemId);
                var s = m_storageSlots[slot];
                var anchor = block.inventorySlot switch
                {
                    InventorySlot.ResourcePack => s.ResourcePack,
                    InventorySlot.Consumable => s.Consumable,
                    _ => s.Keycard,
                };
                var data = new pItemData { slot = block.inventorySlot, custom = new pItemData_Custom { ammo = ammo } };
                ItemSpawnManager.SpawnItem(itemId, ItemMode.Pickup, anchor.position, anchor.rotation, true, data, anchor);
            }
        }
    }

    public enum ePickupItemStatus
    {
        Idle,
        PlacedInLevel,
        PickedUp
    }

    public enum ePickupItemInteractionType
    {
        Pickup,
        Place
    }

    public struct pPickupPlacement
    {
        public Vector3 position;
        public Quaternion rotation;
    }

    public struct pPickupItemState
    {
        public ePickupItemStatus status;
        public pPickupPlacement placement;
        public bool updateCustomDataOnly;
    }

    public abstract class iPickupItemSync : MonoBehaviour
    {
        public abstract pItemData_Custom GetCustomData();
        public abstract pPickupItemState GetCurrentState();

        public abstract void AttemptPickupInteraction(ePickupItemInteractionType type, SNetwork.SNet_Player player, pItemData_Custom custom,
            Vector3 position, Quaternion rotation, AIG_CourseNode node, bool droppedOnFloor, bool forceUpdate);
    }

    public sealed class LG_PickupItem_Sync : iPickupItemSync
    {
        private pPickupItemState _state;
        private pItemData_Custom _custom;

        public Item item { get; internal set; }

        public override pItemData_Custom GetCustomData() => _custom;
        public override pPickupItemState GetCurrentState() => _state;

        internal void SetCustomData(pItemData_Custom custom) => _custom = custom;

        // The freshly spawned state, before Setup.
        internal void Place(pItemData_Custom custom, Vector3 position, Quaternion rotation)
        {
            _custom = custom;
            _state = new pPickupItemState { status = ePickupItemStatus.PlacedInLevel, placement = { position = position, rotation = rotation } };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup()
        {
        }

        public override void AttemptPickupInteraction(ePickupItemInteractionType type, SNetwork.SNet_Player player, pItemData_Custom custom,
            Vector3 position, Quaternion rotation, AIG_CourseNode node, bool droppedOnFloor, bool forceUpdate)
        {
            _custom = custom;
            OnStateChange(new pPickupItemState
            {
                status = type == ePickupItemInteractionType.Place ? ePickupItemStatus.PlacedInLevel : ePickupItemStatus.PickedUp,
                placement = { position = position, rotation = rotation },
            });
        }

        // Applies a new state: placed items are shown where they were put, picked-up ones are
        // hidden and go to the local player's backpack.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnStateChange(pPickupItemState newState)
        {
            _state = newState;
            if (newState.updateCustomDataOnly || item is not ItemInLevel inLevel)
            {
                return;
            }

            var backpack = PlayerBackpackManager.LocalBackpack;
            transform.SetParent(null, true);
            if (newState.status == ePickupItemStatus.PlacedInLevel)
            {
                transform.position = newState.placement.position;
                transform.rotation = newState.placement.rotation;
                gameObject.SetActive(true);
                backpack?.Release(inLevel);
            }
            else if (newState.status == ePickupItemStatus.PickedUp)
            {
                gameObject.SetActive(false);
                backpack?.Take(inLevel, _custom.ammo);
            }
        }
    }

    public sealed class ItemInLevel : Item
    {
        public LG_ResourceContainer_Storage container { get; set; }
        public AIG_CourseNode CourseNode { get; set; }

        public iPickupItemSync GetSyncComponent() => GetComponent<LG_PickupItem_Sync>();

        public pItemData_Custom GetCustomData() => GetComponent<LG_PickupItem_Sync>().GetCustomData();

        public void SetCustomData(pItemData_Custom custom, bool sync) => GetComponent<LG_PickupItem_Sync>().SetCustomData(custom);

        public void OnDespawn()
        {
            PlayerBackpackManager.LocalBackpack?.Release(this);
            Object.Destroy(gameObject);
        }
    }
}

namespace Player
{
    public sealed class FPSCamera
    {
        public Vector3 Position { get; set; }
        public Vector3 Forward { get; set; } = Vector3.forward;
    }

    public enum FocusState
    {
        FPS
    }

    public class PlayerAgent : MonoBehaviour
    {
        public PlayerInventory Inventory { get; protected set; }
        public SNetwork.SNet_Player Owner { get; } = new();
        public LevelGeneration.AIG_CourseNode CourseNode { get; set; }
        public FPSCamera FPSCamera { get; } = new();
    }

    public sealed class LocalPlayerAgent : PlayerAgent
    {
        public bool IsLocallyOwned { get; private set; }
        public PlayerInteraction Interaction { get; private set; }
        public FocusState InputFilter => FocusState.FPS;

        // Run when the player spawns into the level.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup()
        {
            IsLocallyOwned = true;
            Inventory = new PlayerInventory(this);
            PlayerBackpackManager.LocalBackpack = new PlayerBackpack(this);
            Interaction = gameObject.AddComponent<PlayerInteraction>();
            Interaction.m_owner = this;
        }
    }

    // The player's world interaction: every frame it selects the pickup aimed at.
    public sealed class PlayerInteraction : MonoBehaviour
    {
        private const float Reach = 2.5f;

        // How often the game's own world interaction ran, for the host to show.
        public static int UpdateWorldInteractionsRuns;

        public LocalPlayerAgent m_owner { get; set; }
        public LevelGeneration.iPickupItemSync m_bestSelectedInteract { get; private set; }
        public bool HasWorldInteraction => m_bestSelectedInteract != null;

        public void UnSelectCurrentBestInteraction() => m_bestSelectedInteract = null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateWorldInteractions()
        {
            UpdateWorldInteractionsRuns++;
            var camera = m_owner.FPSCamera;
            m_bestSelectedInteract = Physics.Raycast(camera.Position, camera.Forward, out var hit, Reach, 1 << LayerManager.LAYER_PICKUP, QueryTriggerInteraction.Ignore)
                ? hit.collider.GetComponentInParent<LevelGeneration.LG_PickupItem_Sync>()
                : null;
        }

        private void Update() => UpdateWorldInteractions();
    }
}

namespace SNetwork
{
    public sealed class SNet_Player
    {
    }

    public static class SNet
    {
        /// <summary>
        /// Fixed at true unless a test sets it; in the game it is true only for the session's host.
        /// </summary>
        public static bool IsMaster { get; set; } = true;
    }

    public static class SNet_SyncManager
    {
        // Run when a checkpoint recall has restored the level.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnRecallDone()
        {
        }
    }
}

namespace Localization
{
    public static class Text
    {
        private static readonly Dictionary<uint, string> Texts = new() { [864] = "Drop {0}", [827] = "Hold {0}" };

        public static string Get(uint id) => Texts.TryGetValue(id, out var text) ? text : string.Empty;
    }
}

namespace TMPro
{
    public sealed class TextMeshPro
    {
        public string text { get; set; }
    }
}

public enum ePUIMessageStyle
{
    Default
}

public enum InputAction
{
    Use
}

public static class InputMapper
{
    public static string GetBindingName(InputAction action) => action == InputAction.Use ? "E" : string.Empty;
}

public sealed class PUI_InteractionPrompt
{
    public StringBuilder m_charBuffer { get; internal set; }
    public TMPro.TextMeshPro m_headerText { get; } = new();
    public string ButtonText { get; internal set; }
}

// The HUD's interaction prompt: message, button hint and hold timer, as last set.
public sealed class InteractionGuiLayer
{
    private bool _promptVisible;

    public PUI_InteractionPrompt m_interactPrompt { get; } = new();
    public float Timer { get; private set; }
    public float m_timerAlpha { get; private set; }
    public bool TimerVisible => _promptVisible && m_timerAlpha > 0f;

    public bool InteractPromptVisible
    {
        get => _promptVisible;
        set
        {
            _promptVisible = value;
            if (!value)
            {
                m_timerAlpha = 0f;
            }
        }
    }

    public void SetInteractPrompt(string message, string button, ePUIMessageStyle style)
    {
        m_interactPrompt.m_headerText.text = message;
        m_interactPrompt.m_charBuffer = new StringBuilder(message);
        m_interactPrompt.ButtonText = button;
    }

    public void SetTimer(float progress)
    {
        Timer = progress;
        m_timerAlpha = 1f;
    }
}

public static class GuiManager
{
    public static InteractionGuiLayer InteractionLayer { get; } = new();
}
