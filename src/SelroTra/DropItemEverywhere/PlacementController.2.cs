/*
 * Runs two hold-to-act gestures for the locally owned player: holding the container key stores the
 * wielded item in a container slot in reach, and holding the place key sets it down on a surface
 * under the camera ray. Update calls UpdateFrame, which runs UpdateContainer and then UpdatePlace,
 * and the interaction prompt is pumped afterwards even if that fails. Each gesture keeps its own
 * armed, consumed, held and release state: a press arms it, brief key releases within a grace
 * window keep it alive, progress builds up to the configured hold time, and then the action fires
 * once and the hold is marked consumed. The live controller sits in a static field so
 * VanillaInteractionGuard can read the agent and the container hold state through static members.
 * Surface targets come from a camera raycast, checks on the normal and line of sight, and a
 * stepped box clearance search sized from the item's renderer bounds.
 */
using System;
using Agents;
using GameData;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using UnityEngine;

namespace SelroTra.DropItemEverywhere;

public sealed class PlacementController : MonoBehaviour
{
    /// <summary>
    /// Configured hold times are clamped into these bounds; the place hold uses MinHoldSeconds as
    /// its floor, while the container hold is clamped from zero instead.
    /// </summary>
    const float MinHoldSeconds = 0.05f;
    const float MaxHoldSeconds = 3.0f;
    /// <summary>
    /// How long a released key is tolerated before an armed hold is cancelled. TryGetSurfaceTarget
    /// also uses this value as the minimum ray reach.
    /// </summary>
    const float ReleaseGraceSeconds = 0.25f;
    /// <summary>
    /// Set when a container deposit fires, whether it succeeds or not. While it is positive no new
    /// container hold can arm, and CanAcceptContainerIntent is false.
    /// </summary>
    const float AttemptCooldownSeconds = 0.75f;
    const float ClearanceStepMeters = 0.05f;
    /// <summary>
    /// Half extent used when no renderer bounds can be measured, which gives a 0.24 m cube for the
    /// clearance box.
    /// </summary>
    const float FallbackHalfExtent = 0.12f;

    /// <summary>
    /// The controller that most recently awoke or updated. The static accessors report false or
    /// null when it is missing.
    /// </summary>
    static PlacementController? _instance;
    /// <summary>
    /// Static, so the per-frame exception is logged once per process; later failures are swallowed
    /// without logging.
    /// </summary>
    static bool _updateFailed;
    static bool _inputProbed;

    /// <summary>
    /// Container gesture state. Armed means a press started a hold. Consumed means the hold already
    /// fired or was rejected and must not act again until it is reset. The two float fields count
    /// key-down progress and time spent with the key up.
    /// </summary>
    bool _containerArmed;
    bool _containerConsumed;
    float _containerCooldown;
    float _containerHeldSeconds;
    float _containerReleaseSeconds;

    /// <summary>
    /// Same meanings for the place gesture, which has no cooldown.
    /// </summary>
    bool _placeArmed;
    bool _placeConsumed;
    float _placeHeldSeconds;
    float _placeReleaseSeconds;

    /// <summary>
    /// Assigned from outside after the component is added; UpdateFrame checks it for null every
    /// frame.
    /// </summary>
    public LocalPlayerAgent Agent = null!;

    public PlacementController(IntPtr pointer) : base(pointer)
    {
    }

    internal static bool TryGetAgent(out LocalPlayerAgent? agent)
    {
        agent = _instance == null ? null : _instance.Agent;
        return agent != null;
    }

    /// <summary>
    /// True only if a controller exists, no cooldown is running, and the current hold is not an
    /// armed one that was already consumed. This is fed to the store-intent tracker on each
    /// observation.
    /// </summary>
    internal static bool CanAcceptContainerIntent
    {
        get
        {
            var controller = _instance;
            return controller != null
                && controller._containerCooldown <= 0f
                && (!controller._containerArmed || !controller._containerConsumed);
        }
    }

    /// <summary>
    /// True while the current container hold is armed but consumed, so the tracker can tell a
    /// finished hold apart from a fresh one.
    /// </summary>
    internal static bool KeepConsumedContainerHoldSuppressed
    {
        get
        {
            var controller = _instance;
            return controller != null && controller._containerArmed && controller._containerConsumed;
        }
    }

    internal static bool ContainerCooldownActive
    {
        get
        {
            var controller = _instance;
            return controller != null && controller._containerCooldown > 0f;
        }
    }

    void Awake()
    {
        _instance = this;
    }

    void OnDestroy()
    {
        // Cleared only when this instance is the registered one, so destroying an older controller
        // does not clear a newer one.
        if (_instance == this)
        {
            _instance = null;
        }

        // Whatever the preview or the prompt were showing is gone with the controller that drove them.
        HideAllFeedback();
        ResetContainer();
        ResetPlace();
        VanillaInteractionGuard.ResetIntent();
    }

    void Update()
    {
        try
        {
            UpdateFrame();
        }
        finally
        {
            // Runs even when UpdateFrame bails out early or throws.
            InteractionPrompt.Pump();
        }
    }

    /// <summary>
    /// Takes back the static slot if it was cleared, for example after another controller was
    /// destroyed.
    /// </summary>
    void UpdateFrame()
    {
        if (_instance == null)
        {
            _instance = this;
        }

        var agent = Agent;
        // No agent, a remote agent, or a zero frame delta (such as a paused game) drops both holds
        // and all feedback, so progress never carries across those frames.
        if (agent == null || !agent.IsLocallyOwned || Time.deltaTime <= 0f)
        {
            if (_containerArmed || _placeArmed)
            {
                Plugin.Diag($"hold reset: agent={(agent != null)} owned={(agent != null && agent.IsLocallyOwned)} deltaTime={Time.deltaTime:F4}");
            }
            HideAllFeedback();
            ResetContainer();
            ResetPlace();
            VanillaInteractionGuard.ResetIntent();
            return;
        }

        // One-shot probe: is UnityEngine.Input reachable from this IL2CPP runtime, and what does each key resolve to.
        if (!_inputProbed)
        {
            _inputProbed = true;
            Plugin.Diag($"input probe: UnityEngine.Input reachable={DropItemKeys.Probe()} containerKey={(int)DropItemKeys.Container}/{DropItemKeys.Container} placeKey={(int)DropItemKeys.Place}/{DropItemKeys.Place}.");
            Plugin.ReportUiProbe("in-game");
        }

        // An exception from either gesture only skips the rest of this frame; the hold fields keep
        // their values.
        try
        {
            UpdateContainer(agent);
            UpdatePlace(agent);
        }
        catch (Exception ex)
        {
            if (!_updateFailed)
            {
                _updateFailed = true;
                Plugin.Logger?.LogError("Placement loop failed for this frame: " + ex);
            }
        }
    }

    /// <summary>
    /// Works out eligibility, the deposit target and the vanilla intent every frame before looking
    /// at hold state, so the tracker sees every key-up as well as every key-down.
    /// </summary>
    void UpdateContainer(LocalPlayerAgent agent)
    {
        // The cooldown counts down whether or not the key is held.
        if (_containerCooldown > 0f)
        {
            _containerCooldown -= Time.deltaTime;
        }

        var keyHeld = DropItemKeys.IsHeld(DropItemKeys.Container);
        var wielded = agent.Inventory == null ? null : agent.Inventory.WieldedItem;
        bool eligibleStoreItem;
        bool validDepositTarget;
        ContainerSlotState? state;
        Transform? anchor;
        string? emptyReason;

        eligibleStoreItem = ItemDropper.TryGetInventorySlot(wielded!, out _) && ItemDropper.IsItemUsable(wielded!);
        validDepositTarget = TryGetDepositTarget(
            agent,
            wielded!,
            out state,
            out anchor,
            out emptyReason);
        // Only a hold for which the tracker returns true can arm below.
        var vanillaLookBlocked = VanillaInteractionGuard.ObserveStoreIntent(
            keyHeld,
            validDepositTarget,
            eligibleStoreItem);

        // While armed, key-up time is summed and checked against the 0.25 s grace. Until the grace
        // runs out the hold counts as still held, so a one-frame key flicker keeps its progress.
        var heldActive = keyHeld;
        if (heldActive)
        {
            _containerReleaseSeconds = 0f;
        }
        else if (_containerArmed)
        {
            _containerReleaseSeconds += Time.deltaTime;
            if (DropPolicy.IsHoldCancelled(_containerReleaseSeconds, ReleaseGraceSeconds))
            {
                if (DropPolicy.ShouldReportHoldCancelled(_containerConsumed))
                {
                    Plugin.Diag($"E hold cancelled: the key stayed up {_containerReleaseSeconds:F2}s (progress {_containerHeldSeconds:F2}s).");
                }
                CancelContainer();
                return;
            }
            heldActive = true;
        }

        if (heldActive)
        {
            if (!_containerArmed)
            {
                // When the gesture cannot arm, the frame returns before the idle preview branch at
                // the end, so nothing is shown for that frame.
                if (_containerCooldown <= 0f && vanillaLookBlocked)
                {
                    _containerArmed = true;
                    _containerConsumed = false;
                    _containerHeldSeconds = 0f;
                    DescribePress(agent, "E");
                }
                else
                {
                    return;
                }
            }

            if (_containerCooldown > 0f)
            {
                // A consumed trigger was suppressed above. Keep no preview or progress while the operation is
                // pending or cooling down.
                return;
            }

            if (_containerConsumed)
            {
                return;
            }

            // With no valid target the hold is consumed right away and the vanilla hold is
            // cancelled. It stays consumed until the key stays up past the grace.
            if (!validDepositTarget)
            {
                _containerConsumed = true;
                VanillaInteractionGuard.CancelCurrentHold();
                HideAllFeedback();
                Plugin.Diag("E hold cancelled: " + emptyReason!);
                return;
            }

            // A configured value of 0 makes the deposit fire on the first armed frame, because the
            // held time is already above zero after one delta.
            var holdSeconds = Mathf.Clamp(Plugin.ContainerHoldSeconds.Value, 0f, MaxHoldSeconds);
            _containerHeldSeconds += Time.deltaTime;
            var fraction = DropPolicy.ProgressFraction(_containerHeldSeconds, holdSeconds);
            DropPreview.Show(wielded!, anchor!.position, anchor.rotation);
            // During the grace window the preview stays visible but the progress prompt is hidden.
            if (keyHeld)
            {
                InteractionPrompt.Show(ItemName(wielded), UseBindingName(), fraction);
            }
            else
            {
                InteractionPrompt.Hide();
            }

            if (_containerHeldSeconds < holdSeconds)
            {
                return;
            }

            // The hold is consumed and the cooldown started before the attempt runs, so a failed
            // deposit also waits 0.75 s before a new hold can arm.
            _containerConsumed = true;
            _containerCooldown = AttemptCooldownSeconds;
            HideAllFeedback();
            if (ItemDropper.TryDropToContainer(agent, state!, out var failure))
            {
                Plugin.Diag($"stored the carried item in container slot {state!.SlotIndex} after {_containerHeldSeconds:F2}s (E).");
            }
            else
            {
                Plugin.Diag("container deposit failed: " + failure);
            }
            return;
        }

        // Idle state: with the key up and a valid target, the placement preview is shown without a
        // prompt.
        if (_containerCooldown <= 0f && validDepositTarget)
        {
            DropPreview.Show(wielded!, anchor!.position, anchor.rotation);
            InteractionPrompt.Hide();
        }
        else
        {
            HideAllFeedback();
        }
    }

    void UpdatePlace(LocalPlayerAgent agent)
    {
        var wielded = agent.Inventory == null ? null : agent.Inventory.WieldedItem;
        // With placement disabled, or with a wielded item that has no inventory slot, any armed
        // place hold is dropped silently or with a diagnostic.
        if (!DropPolicy.IsSurfacePlacementAllowed(
                Plugin.EnableSurfacePlacement.Value,
                ItemDropper.TryGetInventorySlot(wielded!, out _)))
        {
            if (_placeArmed)
            {
                if (DropPolicy.ShouldReportHoldCancelled(_placeConsumed))
                {
                    Plugin.Diag(DropPolicy.DescribeSurfacePlacementDisabled(
                        Plugin.EnableSurfacePlacement.Value,
                        ItemName(wielded)));
                }
                HidePlacementFeedback();
                ResetPlace();
            }
            return;
        }

        var keyHeldValue = DropItemKeys.IsHeld(DropItemKeys.Place);

        // These two DropPolicy decisions, based on armed, consumed and the raw key state, can end
        // the frame or close a finished press before the grace timing below runs.
        if (DropPolicy.ShouldWaitForRelease(_placeArmed, _placeConsumed, keyHeldValue))
        {
            return;
        }

        if (DropPolicy.ShouldEndFinishedPress(_placeArmed, _placeConsumed, keyHeldValue))
        {
            _placeReleaseSeconds = 0f;
            HidePlacementFeedback();
            ResetPlace();
            return;
        }

        var keyHeld = keyHeldValue;
        if (keyHeld)
        {
            _placeReleaseSeconds = 0f;
        }
        else if (_placeArmed)
        {
            // Same release grace as the container gesture. Unlike that gesture, the cancel is
            // logged whether or not the hold was consumed.
            _placeReleaseSeconds += Time.deltaTime;
            if (DropPolicy.IsHoldCancelled(_placeReleaseSeconds, ReleaseGraceSeconds))
            {
                Plugin.Diag($"G hold cancelled: the key stayed up {_placeReleaseSeconds:F2}s (progress {_placeHeldSeconds:F2}s).");
                CancelPlace();
                return;
            }
            keyHeld = true;
        }

        if (!keyHeld)
        {
            return;
        }

        if (!_placeArmed)
        {
            _placeArmed = true;
            _placeConsumed = false;
            _placeHeldSeconds = 0f;
            DescribePress(agent, "G");
        }

        // The wielded item is read again after arming and used for the target and the preview.
        wielded = agent.Inventory == null ? null : agent.Inventory.WieldedItem;
        // A missing target consumes the hold without a cooldown. A new hold starts only after the
        // press is ended.
        if (!TryGetSurfaceTarget(agent, wielded!, out var position, out var rotation, out var reason))
        {
            _placeConsumed = true;
            HidePlacementFeedback();
            Plugin.Diag("G hold cancelled: " + reason);
            return;
        }

        // Clamped to 0.05–3 s, so a surface drop always needs at least one frame of holding.
        var holdSeconds = Mathf.Clamp(Plugin.PlaceHoldSeconds.Value, MinHoldSeconds, MaxHoldSeconds);
        _placeHeldSeconds += Time.deltaTime;
        var fraction = DropPolicy.ProgressFraction(_placeHeldSeconds, holdSeconds);
        DropPreview.Show(wielded!, position, rotation);
        InteractionPrompt.Show(ItemName(wielded), PlaceBindingName(), fraction);

        if (_placeHeldSeconds < holdSeconds)
        {
            return;
        }

        // One drop per press.
        _placeConsumed = true;
        HideAllFeedback();
        if (ItemDropper.TryDropToSurface(agent, position, rotation, out var failure))
        {
            Plugin.Diag($"placed the carried item on a surface after {_placeHeldSeconds:F2}s (G) at {position} lift={SurfaceProbe.LastOffset:F2}m mask={SurfaceProbe.LastSource}.");
        }
        else
        {
            Plugin.Diag("surface placement failed: " + failure);
        }
    }

    static string ItemName(ItemEquippable? item)
    {
        return item == null ? string.Empty : item.PublicName;
    }

    /// <summary>
    /// Config text is trimmed and uppercased for the prompt, so " f " shows as "F". Null or empty
    /// falls back to "E".
    /// </summary>
    static string UseBindingName()
    {
        var configured = Plugin.ContainerKey.Value;
        return string.IsNullOrEmpty(configured) ? "E" : configured.Trim().ToUpperInvariant();
    }

    static string PlaceBindingName()
    {
        var configured = Plugin.PlaceKey.Value;
        return string.IsNullOrEmpty(configured) ? "G" : configured.Trim().ToUpperInvariant();
    }

    static void HideAllFeedback()
    {
        DropPreview.Hide();
        InteractionPrompt.Hide();
    }

    static void HidePlacementFeedback()
    {
        DropPreview.Hide();
        InteractionPrompt.Hide();
    }

    /// <summary>
    /// Logs one diagnostic line about the press: the input focus, the item, its slot as data and as
    /// recognized, world interaction, and pack use.
    /// </summary>
    void DescribePress(LocalPlayerAgent agent, string key)
    {
        var wielded = agent.Inventory == null ? null : agent.Inventory.WieldedItem;
        var known = ItemDropper.TryGetInventorySlot(wielded!, out var slot);
        var name = wielded == null ? "null" : wielded.PublicName;
        var dataSlot = wielded == null || wielded.ItemDataBlock == null
            ? "n/a"
            : ((int)wielded.ItemDataBlock.inventorySlot).ToString();
        var slotName = known ? slot.ToString() : "n/a";
        var worldInteraction = agent.Interaction != null && agent.Interaction.HasWorldInteraction;
        Plugin.Diag($"{key} pressed: focus={agent.InputFilter} item={name} itemDataSlot={dataSlot} recognized={known} " +
                    $"worldInteraction={worldInteraction} packUseActive={ItemDropper.IsPackUseActive(wielded!)} carried={slotName}");
    }

    /// <summary>
    /// Checks run in order: a slot target in reach, then a storable item, then the DropPolicy
    /// deposit rules. Each failure sets a reason string that the caller logs. The state and anchor
    /// stay null unless the method succeeds.
    /// </summary>
    static bool TryGetDepositTarget(
        LocalPlayerAgent agent,
        ItemEquippable item,
        out ContainerSlotState? state,
        out Transform? anchor,
        out string? reason)
    {
        state = null;
        anchor = null;
        if (!SlotRegistry.TryGetSlotTarget(agent, out var target, out var hit))
        {
            reason = "no container slot in reach";
            return false;
        }

        if (!ItemDropper.TryGetInventorySlot(item, out var slot))
        {
            reason = "the wielded item cannot be stored (item=" + (item == null ? "null" : item.PublicName) + ")";
            return false;
        }

        var hasAnchor = target.TryGetAnchor(slot, out anchor);
        if (!DropPolicy.CanDeposit(
                (int)slot,
                hasAnchor,
                target.IsOpen,
                target.IsEmptyFor(null),
                item != null && item.AllowPlayerInteraction,
                ItemDropper.IsPackUseActive(item!)))
        {
            // The reason combines the slot's own description with the ray hit distance.
            reason = target.Describe(slot) + $" distance={hit.distance:F2}";
            return false;
        }

        state = target;
        reason = null;
        return true;
    }

    /// <summary>
    /// Finds a pose from the view ray: a surface hit, a valid normal that faces the player, a clear
    /// direct path, an item allowed by policy, a stable rotation, and a clear spot. Each rejection
    /// records a tagged probe source in SurfaceProbe.LastSource.
    /// </summary>
    static bool TryGetSurfaceTarget(LocalPlayerAgent agent, ItemEquippable item, out Vector3 position, out Quaternion rotation, out string? reason)
    {
        position = Vector3.zero;
        rotation = Quaternion.identity;

        if (agent == null || agent.FPSCamera == null)
        {
            reason = "no camera";
            return false;
        }

        if (!ItemDropper.TryGetInventorySlot(item, out var slot))
        {
            reason = "the wielded item cannot be placed (item=" + (item == null ? "null" : item.PublicName) + ")";
            return false;
        }

        var eye = agent.FPSCamera.Position;
        var forward = agent.FPSCamera.Forward;
        // Configured reach is clamped to between 0.25 m and 8 m.
        var distance = Mathf.Clamp(Plugin.SurfaceReachMeters.Value, ReleaseGraceSeconds, 8.0f);

        var interactionMask = SlotRegistry.InteractionLayerMask;
        var mask = LayerManager.MASK_TRIPMINE_CAMERARAY;
        // The first ray uses the tripmine camera-ray layers minus the interaction layers, so
        // container slots do not count as surfaces.
        var signalSurfaceMask = mask & ~interactionMask;
        bool hitSurface;
        RaycastHit hit;
        string probeSource;

        hitSurface = Physics.Raycast(
            eye,
            forward,
            out hit,
            distance,
            signalSurfaceMask,
            QueryTriggerInteraction.Ignore);
        probeSource = hitSurface ? "tripmine-mask" : "none";

        if (!hitSurface)
        {
            // The fallback starts 0.6 m ahead on every layer except interaction layers. With a 3 m
            // reach it covers 0.6–3.0 m. With a 0.5 m reach its length is raised to 0.25 m, so it
            // covers 0.6–0.85 m.
            var fallbackStart = eye + forward * 0.6f;
            hitSurface = Physics.Raycast(
                fallbackStart,
                forward,
                out hit,
                Mathf.Max(ReleaseGraceSeconds, distance - 0.6f),
                ~interactionMask,
                QueryTriggerInteraction.Ignore);
            probeSource = hitSurface ? "all-layers-fallback" : "none";
        }

        // Trigger colliders are rejected even though the rays ignore triggers.
        if (!hitSurface || hit.collider == null || hit.collider.isTrigger)
        {
            SurfaceProbe.LastSource = probeSource + (hitSurface ? "(rejected)" : string.Empty);
            reason = "no surface in reach (probe=" + SurfaceProbe.LastSource + ")";
            return false;
        }

        var normal = hit.normal.normalized;
        if (!DropPolicy.IsValidSurfaceNormal(normal.x, normal.y, normal.z))
        {
            SurfaceProbe.LastSource = probeSource + "(bad-normal)";
            reason = "surface normal is degenerate (probe=" + SurfaceProbe.LastSource + ")";
            return false;
        }

        // The surface has to face back towards the player.
        if (!DropPolicy.IsSurfaceVisible(normal.x, normal.y, normal.z, forward.x, forward.y, forward.z))
        {
            SurfaceProbe.LastSource = probeSource + "(back-face)";
            reason = "the surface faces away from you, so it is the inside of something (probe=" + SurfaceProbe.LastSource + ")";
            return false;
        }

        // The point is pulled back 5 cm along the view from the hit. The blocker linecast runs
        // only when that point is more than 0.1 m from the eye, because sqrMagnitude is compared
        // against 0.01.
        var preliminaryPosition = hit.point - forward.normalized * 0.05f;
        var sameLayerDirectPathBlocked = (preliminaryPosition - eye).sqrMagnitude > 0.01f &&
            Physics.Linecast(
                eye,
                preliminaryPosition,
                LayerManager.MASK_TRIPMINE_PLACEMENT_BLOCKERS);
        if (!DropPolicy.CanPlaceOnSurface(
                (int)slot,
                true,
                true,
                sameLayerDirectPathBlocked,
                item != null && item.AllowPlayerInteraction,
                ItemDropper.IsPackUseActive(item!)))
        {
            SurfaceProbe.LastSource = probeSource + (sameLayerDirectPathBlocked ? "(blocked)" : "(item-gate)");
            reason = "surface placement rejected (probe=" + SurfaceProbe.LastSource + ")";
            return false;
        }

        // The item's forward axis is the view direction projected onto the surface. Looking
        // straight down at a floor, that projection is almost zero, so world forward is used, then
        // world right. Length below 0.01 counts as zero.
        var preferredUp = Vector3.ProjectOnPlane(forward, normal);
        if (preferredUp.sqrMagnitude < 0.0001f)
        {
            preferredUp = Vector3.ProjectOnPlane(Vector3.forward, normal);
        }
        if (preferredUp.sqrMagnitude < 0.0001f)
        {
            preferredUp = Vector3.ProjectOnPlane(Vector3.right, normal);
        }
        if (preferredUp.sqrMagnitude < 0.0001f)
        {
            SurfaceProbe.LastSource = probeSource + "(no-forward)";
            reason = "no stable rotation for this surface (probe=" + SurfaceProbe.LastSource + ")";
            return false;
        }

        // LookRotation with the normal as its up axis stands the item upright on the surface.
        rotation = Quaternion.LookRotation(preferredUp.normalized, normal);
        if (!TryFindClearSpot(hit.point, normal, rotation, EstimateItemHalfExtents(item), out position, out var lift, out reason))
        {
            return false;
        }
        SurfaceProbe.LastOffset = lift;
        SurfaceProbe.LastSource = probeSource;

        reason = null;
        return true;
    }

    /// <summary>
    /// Places the point just off the surface once a box the size of the carried item fits there, climbing in small
    /// steps to rise out of a crevice. An item that still would not fit is rejected.
    /// </summary>
    static bool TryFindClearSpot(Vector3 hitPoint, Vector3 normal, Quaternion rotation, Vector3 halfExtents, out Vector3 position, out float lift, out string? reason)
    {
        // Example: an offset of 0.05 and a search of 0.5 test lifts of 0.05, 0.10 and so on up to
        // 0.50, ten boxes in all. The 0.0001 margin keeps the last step despite float
        // accumulation. The search is never shorter than the base offset.
        var baseOffset = Mathf.Clamp(Plugin.SurfaceOffsetMeters.Value, 0.02f, 0.50f);
        var searchMeters = Mathf.Clamp(Plugin.ClearanceSearchMeters.Value, baseOffset, 2.5f);

        // The box is 10% smaller on each axis, so a 0.12 m half extent is probed as 0.108 m.
        var probeHalf = halfExtents * 0.90f;

        float step;
        Vector3 candidate;
        for (step = baseOffset; step <= searchMeters + 0.0001f; step += ClearanceStepMeters)
        {
            candidate = hitPoint + normal * step;

            bool overlaps;
            try
            {
                overlaps = Physics.CheckBox(
                    candidate,
                    probeHalf,
                    rotation,
                    LayerManager.MASK_TRIPMINE_PLACEMENT_BLOCKERS,
                    QueryTriggerInteraction.Ignore);
            }
            catch (Exception ex)
            {
                Plugin.Logger?.LogError("Clearance probe failed; falling back to the plain surface offset: " + ex);
                // A probe that throws counts as clear, so that candidate is returned.
                overlaps = false;
            }

            if (!overlaps)
            {
                position = candidate;
                lift = step;
                reason = null;
                return true;
            }
        }

        // The outputs are still filled on failure, but the caller discards them.
        position = hitPoint + normal * baseOffset;
        lift = baseOffset;
        reason = $"no clear space within {searchMeters:F2} m of the surface, the item would clip (probe={SurfaceProbe.LastSource})";
        return false;
    }

    /// <summary>
    /// Half extents of the carried item, from its renderer bounds, for the clearance box.
    /// </summary>
    static Vector3 EstimateItemHalfExtents(ItemEquippable item)
    {
        // Builds the union of world-space axis-aligned renderer bounds, including inactive
        // children; sum holds the size of that union. Example: x spans of −0.1..0.1 and 0.05..0.3
        // join to −0.1..0.3, size 0.4, half 0.2 before ClampHalfExtent.
        var sum = Vector3.zero;
        var measured = false;

        try
        {
            Il2CppArrayBase<Renderer> renderers = item.GetComponentsInChildren<Renderer>(true);
            var min = Vector3.zero;
            var max = Vector3.zero;
            for (var i = 0; i < renderers.Length; i += 1)
            {
                var renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }

                var bounds = renderer.bounds;
                var center = bounds.center;
                var extents = bounds.extents;
                var boundsMin = new Vector3(center.x - extents.x, center.y - extents.y, center.z - extents.z);
                var boundsMax = new Vector3(center.x + extents.x, center.y + extents.y, center.z + extents.z);

                // The first non-null renderer seeds the union; null renderers are skipped.
                if (!measured)
                {
                    min = boundsMin;
                    max = boundsMax;
                    measured = true;
                    continue;
                }

                min = new Vector3(Mathf.Min(min.x, boundsMin.x), Mathf.Min(min.y, boundsMin.y), Mathf.Min(min.z, boundsMin.z));
                max = new Vector3(Mathf.Max(max.x, boundsMax.x), Mathf.Max(max.y, boundsMax.y), Mathf.Max(max.z, boundsMax.z));
            }

            if (measured)
            {
                sum = new Vector3(max.x - min.x, max.y - min.y, max.z - min.z);
            }
        }
        catch (Exception ex)
        {
            measured = false;
            Plugin.Logger?.LogError("Failed to measure the carried item; using the default clearance box: " + ex);
        }

        // No renderers, or a failed measurement, gives the 0.12 m fallback cube.
        if (!measured)
        {
            return new Vector3(FallbackHalfExtent, FallbackHalfExtent, FallbackHalfExtent);
        }

        return new Vector3(
            DropPolicy.ClampHalfExtent(sum.x * 0.5f),
            DropPolicy.ClampHalfExtent(sum.y * 0.5f),
            DropPolicy.ClampHalfExtent(sum.z * 0.5f));
    }

    void CancelContainer()
    {
        HideAllFeedback();
        ResetContainer();
    }

    void CancelPlace()
    {
        HideAllFeedback();
        ResetPlace();
    }

    /// <summary>
    /// Leaves _containerCooldown running, so a reset or cancel never allows an early retry.
    /// </summary>
    void ResetContainer()
    {
        _containerArmed = false;
        _containerConsumed = false;
        _containerHeldSeconds = 0f;
        _containerReleaseSeconds = 0f;
    }

    void ResetPlace()
    {
        _placeArmed = false;
        _placeConsumed = false;
        _placeHeldSeconds = 0f;
        _placeReleaseSeconds = 0f;
    }
}

/// <summary>
/// Results of the last surface probe. LastSource carries rejection tags, and the success diagnostic
/// in UpdatePlace prints both fields.
/// </summary>
internal static class SurfaceProbe
{
    internal static float LastOffset;
    internal static string LastSource = "none";
}
