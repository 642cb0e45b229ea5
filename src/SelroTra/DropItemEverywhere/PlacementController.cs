using System;
using Player;
using UnityEngine;

namespace SelroTra.DropItemEverywhere
{
    /// <summary>
    /// Watches the held keys that store the carried item in an empty container
    /// or place it on a surface in front of the player.
    /// </summary>
    public sealed class PlacementController : MonoBehaviour
    {
        /// <summary>
        /// Applies only to the place hold. The container hold may be configured down to zero, which
        /// deposits on the first armed frame.
        /// </summary>
        private const float MinHoldSeconds = 0.05f;
        private const float MaxHoldSeconds = 3f;

        // A single Update can be a slow frame. This is only about how long the
        // key must stay up, it never decides whether the hold is real.
        private const float ReleaseGraceSeconds = 0.25f;

        // Small pause so one continuous hold does not retrigger after a
        // container has closed again.
        private const float AttemptCooldownSeconds = 0.75f;

        /// <summary>
        /// Lift added per clearance probe. An offset of 0.05 and a search range of 0.30 probe at
        /// 0.05, 0.10, and so on up to 0.30 m: six boxes.
        /// </summary>
        private const float ClearanceStepMeters = 0.05f;
        /// <summary>
        /// Used when no renderer can be measured. It gives a 0.24 m cube, which is shrunk by 0.9
        /// before probing.
        /// </summary>
        private const float FallbackHalfExtent = 0.12f;

        /// <summary>
        /// The static accessors below read this one instance. They report no intent, no suppression
        /// and no agent while it is null.
        /// </summary>
        private static PlacementController? _instance;
        /// <summary>
        /// Static, so only the first failing frame of the whole session is logged. Later failures
        /// are silent.
        /// </summary>
        private static bool _updateFailed;
        /// <summary>
        /// Static, so the probe is logged once per session, not once per controller.
        /// </summary>
        private static bool _inputProbed;

        private bool _containerArmed;
        private bool _containerConsumed;
        private float _containerCooldown;
        private float _containerHeldSeconds;
        private float _containerReleaseSeconds;

        private bool _placeArmed;
        private bool _placeConsumed;
        private float _placeHeldSeconds;
        private float _placeReleaseSeconds;

        /// <summary>
        /// Refuses during the cooldown, and while a consumed hold is still armed, meaning the key
        /// has not been released past the grace period.
        /// </summary>
        internal static bool CanAcceptContainerIntent =>
            _instance != null && _instance._containerCooldown <= 0f
            && (!_instance._containerArmed || !_instance._containerConsumed);

        /// <summary>
        /// True from the moment a hold completes or loses its target until the key stays up longer
        /// than ReleaseGraceSeconds.
        /// </summary>
        internal static bool KeepConsumedContainerHoldSuppressed =>
            _instance != null && _instance._containerArmed && _instance._containerConsumed;

        internal static bool ContainerCooldownActive =>
            _instance != null && _instance._containerCooldown > 0f;

        public LocalPlayerAgent? Agent;


        public PlacementController(IntPtr pointer) : base(pointer)
        {
        }

        /// <summary>
        /// Returns false, with a null agent, when no controller exists or its Agent is unset.
        /// </summary>
        internal static bool TryGetAgent(out LocalPlayerAgent agent)
        {
            agent = _instance == null ? null! : _instance.Agent!;
            return agent != null;
        }

        private void Awake()
        {
            _instance = this;
        }

        private void OnDestroy()
        {
            // Only clear the shared slot if it is still ours, so a newer controller is not
            // unregistered.
            if (_instance == this)
            {
                _instance = null;
            }

            HideAllFeedback();
            ResetContainer();
            ResetPlace();
            VanillaInteractionGuard.ResetIntent();
        }

        private void Update()
        {
            try
            {
                UpdateFrame();
            }
            finally
            {
                // Runs even when the frame's own work fails.
                InteractionPrompt.Pump();
            }
        }

        private void UpdateFrame()
        {
            // Re-claims the shared slot if it was cleared, for example by another controller's
            // OnDestroy, so the static accessors keep working.
            if (_instance == null)
            {
                _instance = this;
            }

            var agent = Agent;
            // A zero deltaTime, as when paused, would freeze progress. Holds are dropped instead
            // of resuming later.
            if (agent == null || !agent.IsLocallyOwned || Time.deltaTime <= 0f)
            {
                // Logged only when a hold was armed, so a missing agent does not log every frame.
                if (_containerArmed || _placeArmed)
                {
                    Plugin.Diag($"hold reset: agent={agent != null} owned={agent != null && agent.IsLocallyOwned} deltaTime={Time.deltaTime:F4}");
                }
                HideAllFeedback();
                ResetContainer();
                ResetPlace();
                VanillaInteractionGuard.ResetIntent();
                return;
            }

            if (!_inputProbed)
            {
                _inputProbed = true;
                Plugin.Diag($"input probe: UnityEngine.Input reachable={DropItemKeys.Probe()} containerKey={(int)DropItemKeys.Container}/{DropItemKeys.Container} placeKey={(int)DropItemKeys.Place}/{DropItemKeys.Place}.");
                // Report the game's own interaction prompt once, when the
                // player is in game.
                Plugin.ReportUiProbe("in-game");
            }

            // One throw must never end the integration.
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

        private void UpdateContainer(LocalPlayerAgent agent)
        {
            // Ticks even while the key is up. It may go below zero; every check uses <= 0 or > 0.
            if (_containerCooldown > 0f)
            {
                _containerCooldown -= Time.deltaTime;
            }

            var pressed = DropItemKeys.IsHeld(DropItemKeys.Container);

            // Looked at once, reused for both the prompt and the hold.
            var carried = agent.Inventory == null ? null : agent.Inventory.WieldedItem;
            var recognized = ItemDropper.TryGetInventorySlot(carried, out _)
                             && ItemDropper.IsItemUsable(carried);
            var hasTarget = TryGetDepositTarget(agent, carried,
                out var target, out var anchor, out var targetLabel);

            // Called every frame, pressed or not. Its answer is what lets a new hold arm below.
            var suppress = VanillaInteractionGuard.ObserveStoreIntent(pressed, hasTarget, recognized);

            var holding = pressed;

            if (holding)
            {
                _containerReleaseSeconds = 0f;
            }
            else if (_containerArmed)
            {
                // Short gaps do not cancel. Progress keeps accumulating during the grace frames,
                // though the prompt is hidden there.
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

                holding = true;
            }

            if (!holding)
            {
                // While idle, the preview shows whenever a deposit would be possible, so the
                // player sees the target before pressing.
                if (_containerCooldown <= 0f && hasTarget)
                {
                    DropPreview.Show(carried!, anchor!.position, anchor.rotation);
                    InteractionPrompt.Hide();
                    return;
                }

                HideAllFeedback();
                return;
            }

            if (!_containerArmed)
            {
                // Without the guard's suppression the game's own interaction keeps the key, so no
                // hold arms.
                if (_containerCooldown > 0f || !suppress)
                {
                    return;
                }

                _containerArmed = true;
                _containerConsumed = false;
                _containerHeldSeconds = 0f;
                DescribePress(agent, "E");
            }

            // A consumed hold stays armed and idles here until the key is released past the grace
            // period. This is what blocks a repeat in one press.
            if (_containerCooldown > 0f || _containerConsumed)
            {
                return;
            }

            // Losing the target consumes the hold rather than resetting it. Re-aiming during the
            // same press does not restart it.
            if (!hasTarget)
            {
                _containerConsumed = true;
                // No hold-to-drop prompt may sit on screen while the item is
                // being held in the hand, so it is gone the moment the drop
                // target is lost.
                VanillaInteractionGuard.CancelCurrentHold();
                HideAllFeedback();

                Plugin.Diag("E hold cancelled: " + targetLabel);
                return;
            }

            var holdSeconds = Mathf.Clamp(Plugin.ContainerHoldSeconds.Value, 0f, MaxHoldSeconds);
            _containerHeldSeconds += Time.deltaTime;

            var fraction = DropPolicy.ProgressFraction(_containerHeldSeconds, holdSeconds);
            DropPreview.Show(carried!, anchor!.position, anchor.rotation);
            if (pressed)
            {
                InteractionPrompt.Show(ItemName(carried), UseBindingName(), fraction);
            }
            else
            {
                InteractionPrompt.Hide();
            }

            if (_containerHeldSeconds >= holdSeconds)
            {
                _containerConsumed = true;
                // The cooldown is set before the drop, so a failed deposit also waits 0.75 s
                // before another hold can arm.
                _containerCooldown = AttemptCooldownSeconds;
                HideAllFeedback();

                if (ItemDropper.TryDropToContainer(agent, target, out var error))
                {
                    Plugin.Diag($"stored the carried item in container slot {target!.SlotIndex} after {_containerHeldSeconds:F2}s (E).");
                }
                else
                {
                    Plugin.Diag("container deposit failed: " + error);
                }
            }
        }

        /// <summary>
        /// Surface placement on the place key, independent of the container
        /// hold.
        ///
        /// Gated by `DropPolicy.IsSurfacePlacementAllowed`.
        /// </summary>
        private void UpdatePlace(LocalPlayerAgent agent)
        {
            var item = agent.Inventory == null ? null : agent.Inventory.WieldedItem;
            // Disabling placement or switching to an item with no inventory slot drops any armed
            // place hold at once.
            if (!DropPolicy.IsSurfacePlacementAllowed(
                    Plugin.EnableSurfacePlacement.Value,
                    ItemDropper.TryGetInventorySlot(item, out _)))
            {
                if (_placeArmed)
                {
                    if (DropPolicy.ShouldReportHoldCancelled(_placeConsumed))
                    {
                        Plugin.Diag(DropPolicy.DescribeSurfacePlacementDisabled(
                            Plugin.EnableSurfacePlacement.Value, ItemName(item)));
                    }
                    HidePlacementFeedback();
                    ResetPlace();
                }
                return;
            }

            var pressed = DropItemKeys.IsHeld(DropItemKeys.Place);

            // A placement just completed and its hold has not been let go. This
            // must return before anything re-arms, or one continuous hold would
            // chain into a second placement.
            if (DropPolicy.ShouldWaitForRelease(_placeArmed, _placeConsumed, pressed))
            {
                return;
            }

            // A placement completed and the hold is over. Only now is the next
            // hold a new one.
            if (DropPolicy.ShouldEndFinishedPress(_placeArmed, _placeConsumed, pressed))
            {
                _placeReleaseSeconds = 0f;
                HidePlacementFeedback();
                ResetPlace();
                return;
            }

            var holding = pressed;

            if (holding)
            {
                _placeReleaseSeconds = 0f;
            }
            else if (_placeArmed)
            {
                // Unlike the container hold, this cancellation is always logged.
                _placeReleaseSeconds += Time.deltaTime;
                if (DropPolicy.IsHoldCancelled(_placeReleaseSeconds, ReleaseGraceSeconds))
                {
                    Plugin.Diag($"G hold cancelled: the key stayed up {_placeReleaseSeconds:F2}s (progress {_placeHeldSeconds:F2}s).");
                    CancelPlace();
                    return;
                }

                holding = true;
            }

            if (!holding)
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

            // Evaluated every held frame, not only at arming, so aiming away
            // drops the preview and the prompt and cancels the hold.
            item = agent.Inventory == null ? null : agent.Inventory.WieldedItem;
            if (!TryGetSurfaceTarget(agent, item, out var position, out var rotation, out var gateLabel))
            {
                // Marked consumed, not reset, so ShouldWaitForRelease blocks re-arming until the
                // key is let go.
                _placeConsumed = true;
                HidePlacementFeedback();
                Plugin.Diag("G hold cancelled: " + gateLabel);
                return;
            }

            // Example: a configured 0 becomes 0.05 s and a configured 10 becomes 3 s.
            var holdSeconds = Mathf.Clamp(Plugin.PlaceHoldSeconds.Value, MinHoldSeconds, MaxHoldSeconds);
            _placeHeldSeconds += Time.deltaTime;
            var fraction = DropPolicy.ProgressFraction(_placeHeldSeconds, holdSeconds);

            DropPreview.Show(item!, position, rotation);
            // The prompt stays up during grace frames too, unlike the container prompt, which
            // shows only while the key is down.
            InteractionPrompt.Show(ItemName(item), PlaceBindingName(), fraction);

            if (_placeHeldSeconds >= holdSeconds)
            {
                // No cooldown here. Repeats are prevented only by waiting for the release above.
                _placeConsumed = true;
                HideAllFeedback();

                if (ItemDropper.TryDropToSurface(agent, position, rotation, out var error))
                {
                    Plugin.Diag($"placed the carried item on a surface after {_placeHeldSeconds:F2}s (G) at {position} lift={SurfaceProbe.LastOffset:F2}m mask={SurfaceProbe.LastSource}.");
                }
                else
                {
                    Plugin.Diag("surface placement failed: " + error);
                }
            }
        }

        private static string ItemName(ItemEquippable? item)
        {
            return item == null ? string.Empty : item.PublicName;
        }

        /// <summary>
        /// The configured container key, spoken the way the prompt reads, with
        /// `E` when none is set.
        /// </summary>
        private static string UseBindingName()
        {
            var configured = Plugin.ContainerKey.Value;
            // Trimmed and upper-cased, so a configured " f " reads F.
            return string.IsNullOrEmpty(configured)
                ? "E"
                : configured.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// The configured surface placement key, spoken the way the prompt
        /// reads, so a changed binding is not hidden behind a stale letter.
        /// </summary>
        private static string PlaceBindingName()
        {
            var configured = Plugin.PlaceKey.Value;
            return string.IsNullOrEmpty(configured)
                ? "G"
                : configured.Trim().ToUpperInvariant();
        }

        private static void HideAllFeedback()
        {
            DropPreview.Hide();
            InteractionPrompt.Hide();
        }

        private static void HidePlacementFeedback()
        {
            DropPreview.Hide();
            InteractionPrompt.Hide();
        }

        /// <summary>
        /// Records the focus, item, and interaction state the moment a hold
        /// arms.
        /// </summary>
        private void DescribePress(LocalPlayerAgent agent, string key)
        {
            var item = agent.Inventory == null ? null : agent.Inventory.WieldedItem;
            var recognized = ItemDropper.TryGetInventorySlot(item, out var slot);
            var itemName = item == null ? "null" : item.PublicName;
            var itemSlot = item == null || item.ItemDataBlock == null
                ? "n/a" : ((int)item.ItemDataBlock.inventorySlot).ToString();
            var mapped = recognized ? slot.ToString() : "n/a";
            var worldInteraction = agent.Interaction != null && agent.Interaction.HasWorldInteraction;

            Plugin.Diag($"{key} pressed: focus={agent.InputFilter} item={itemName} itemDataSlot={itemSlot} recognized={recognized} worldInteraction={worldInteraction} packUseActive={ItemDropper.IsPackUseActive(item)} carried={mapped}");
        }

        private static bool TryGetDepositTarget(LocalPlayerAgent agent, ItemEquippable? item,
            out ContainerSlotState? slot, out Transform? anchor, out string? reason)
        {
            slot = null;
            anchor = null;

            // On every failure path reason is set and slot and anchor are null, except that anchor
            // may already hold TryGetAnchor's result.
            if (!SlotRegistry.TryGetSlotTarget(agent, out var target, out var hit))
            {
                reason = "no container slot in reach";
                return false;
            }

            // Mapped from the carried item's own inventory slot, never from the
            // packaged-resource name.
            if (!ItemDropper.TryGetInventorySlot(item, out var inventorySlot))
            {
                reason = "the wielded item cannot be stored (item=" +
                         (item == null ? "null" : item.PublicName) + ")";
                return false;
            }

            var hasAnchor = target.TryGetAnchor(inventorySlot, out anchor);
            if (!DropPolicy.CanDeposit(
                    (int)inventorySlot,
                    hasAnchor,
                    target.IsOpen,
                    target.IsEmptyFor(null),
                    item != null && item.AllowPlayerInteraction,
                    ItemDropper.IsPackUseActive(item)))
            {
                reason = target.Describe(inventorySlot) + $" distance={hit.distance:F2}";
                return false;
            }

            slot = target;
            reason = null;
            return true;
        }

        /// <summary>
        /// Decides, for the surface G placement, where the item would land and
        /// how it would sit, or why there is no legal place.
        ///
        /// The container checks do not apply to a world surface; they are
        /// replaced by a world raycast and a geometric clearance probe below.
        /// </summary>
        internal static bool TryGetSurfaceTarget(LocalPlayerAgent agent, ItemEquippable? item,
            out Vector3 position, out Quaternion rotation, out string? reason)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;

            if (agent == null || agent.FPSCamera == null)
            {
                reason = "no camera";
                return false;
            }

            if (!ItemDropper.TryGetInventorySlot(item, out var inventorySlot))
            {
                reason = "the wielded item cannot be placed (item=" +
                         (item == null ? "null" : item.PublicName) + ")";
                return false;
            }

            var cameraPosition = agent.FPSCamera.Position;
            var forward = agent.FPSCamera.Forward;
            // Example: a configured 20 m is cut to 8 m, and 0.1 m is raised to 0.25 m.
            var reach = Mathf.Clamp(Plugin.SurfaceReachMeters.Value, 0.25f, 8f);

            // Cast along the tripmine camera ray mask, excluding the
            // container-slot interaction layer, so an aim point that lands on a
            // container's own trigger cannot be mistaken for a floor. When that
            // finds nothing, every other layer is tried.
            var interactionMask = SlotRegistry.InteractionLayerMask;
            var tripminePlacementMask = LayerManager.MASK_TRIPMINE_CAMERARAY & ~interactionMask;

            RaycastHit hit;
            var raycasts = Physics.Raycast(cameraPosition, forward, out hit, reach,
                    tripminePlacementMask, QueryTriggerInteraction.Ignore);
            var source = raycasts ? "tripmine-mask" : "none";

            // The fallback ray spans 0.6 m to the reach, with at least 0.25 m of length. A 3 m
            // reach casts 2.4 m; any reach below 0.85 m still ends at 0.85 m.
            if (!raycasts)
            {
                // Whole-body fallback: any layer except the container-slot
                // interaction layer. The small forward offset keeps the
                // camera's own collider from reporting a hit at distance zero.
                raycasts = Physics.Raycast(cameraPosition + forward * 0.6f, forward, out hit,
                    Mathf.Max(0.25f, reach - 0.6f),
                    ~interactionMask, QueryTriggerInteraction.Ignore);
                source = raycasts ? "all-layers-fallback" : "none";
            }

            // "(rejected)" is appended only when a hit existed but was unusable. A plain miss
            // keeps the source as is.
            if (!raycasts || hit.collider == null || hit.collider.isTrigger)
            {
                SurfaceProbe.LastSource = source + (raycasts ? "(rejected)" : string.Empty);
                reason = "no surface in reach (probe=" + SurfaceProbe.LastSource + ")";
                return false;
            }

            var hitNormal = hit.normal;
            var floor = hitNormal.normalized;
            if (!DropPolicy.IsValidSurfaceNormal(floor.x, floor.y, floor.z))
            {
                SurfaceProbe.LastSource = source + "(bad-normal)";
                reason = "surface normal is degenerate (probe=" + SurfaceProbe.LastSource + ")";
                return false;
            }

            // A surface whose normal points along the view direction is the
            // inside of something, such as a container the ray came out of.
            if (!DropPolicy.IsSurfaceVisible(
                    floor.x, floor.y, floor.z,
                    forward.x, forward.y, forward.z))
            {
                SurfaceProbe.LastSource = source + "(back-face)";
                reason = "the surface faces away from you, so it is the inside of something (probe=" + SurfaceProbe.LastSource + ")";
                return false;
            }

            // Pulled 5 cm back toward the camera, so the line of sight below ends short of the
            // surface it landed on.
            var surfacePoint = hit.point - forward.normalized * 0.05f;
            hitNormal = surfacePoint - cameraPosition;
            // The vector is reused to hold camera to point. A point within 0.1 m (squared 0.01)
            // skips the line-of-sight test.
            var supportBlocked = hitNormal.sqrMagnitude > 0.01f
                && Physics.Linecast(cameraPosition, surfacePoint,
                    LayerManager.MASK_TRIPMINE_PLACEMENT_BLOCKERS);

            // The two container-only conditions are always passed as met here.
            if (!DropPolicy.CanPlaceOnSurface(
                    (int)inventorySlot,
                    true, true,
                    supportBlocked,
                    item != null && item.AllowPlayerInteraction,
                    ItemDropper.IsPackUseActive(item)))
            {
                SurfaceProbe.LastSource = source + (supportBlocked ? "(blocked)" : "(item-gate)");
                reason = "surface placement rejected (probe=" + SurfaceProbe.LastSource + ")";
                return false;
            }

            // Rotation is deterministic: the item's up axis is the surface
            // normal and its forward is the camera's heading projected onto
            // that surface.
            var projectedForward = Vector3.ProjectOnPlane(forward, floor);
            // Looking straight down at a floor projects the view to almost nothing. A length below
            // 0.01 (squared 0.0001) falls back to world forward, then to world right.
            if (projectedForward.sqrMagnitude < 0.0001f)
            {
                projectedForward = Vector3.ProjectOnPlane(Vector3.forward, floor);
            }
            if (projectedForward.sqrMagnitude < 0.0001f)
            {
                projectedForward = Vector3.ProjectOnPlane(Vector3.right, floor);
            }
            if (projectedForward.sqrMagnitude < 0.0001f)
            {
                SurfaceProbe.LastSource = source + "(no-forward)";
                reason = "no stable rotation for this surface (probe=" + SurfaceProbe.LastSource + ")";
                return false;
            }

            // Up is the surface normal, so on a wall the item's up axis points out of the wall.
            rotation = Quaternion.LookRotation(projectedForward.normalized, floor);

            if (!TryFindClearSpot(
                    hit.point, floor, rotation,
                    EstimateItemHalfExtents(item),
                    out position, out var lift, out reason))
            {
                return false;
            }

            SurfaceProbe.LastOffset = lift;
            SurfaceProbe.LastSource = source;
            reason = null;
            return true;
        }

        /// <summary>
        /// Moves the item away from the surface, one clearance step at a time,
        /// starting at the configured offset, until a box the size of the item
        /// sits in free space.
        /// </summary>
        private static bool TryFindClearSpot(Vector3 hitPoint, Vector3 normal, Quaternion rotation,
            Vector3 halfExtents, out Vector3 position, out float lift, out string? reason)
        {
            // Example: a configured 1 m is cut to 0.5 m. The search range never starts below this
            // offset.
            var configuredOffset = Mathf.Clamp(Plugin.SurfaceOffsetMeters.Value, 0.02f, 0.5f);
            var maxLift = Mathf.Clamp(Plugin.ClearanceSearchMeters.Value, configuredOffset, 2.5f);
            // Shrunk by 10% so a box merely touching the surface or a neighbour does not count as
            // blocked.
            var boxHalfExtents = halfExtents * 0.9f;

            // The 0.0001 slack keeps the last step despite float drift from repeated addition.
            for (var distance = configuredOffset; distance <= maxLift + 0.0001f; distance += ClearanceStepMeters)
            {
                var candidate = hitPoint + normal * distance;

                bool blocked;
                try
                {
                    blocked = Physics.CheckBox(candidate, boxHalfExtents, rotation,
                        LayerManager.MASK_TRIPMINE_PLACEMENT_BLOCKERS,
                        QueryTriggerInteraction.Ignore);
                }
                catch (Exception ex)
                {
                    Plugin.Logger?.LogError("Clearance probe failed; falling back to the plain surface offset: " + ex);
                    // A failed probe is treated as free space, so the current candidate, normally
                    // the first offset, is accepted.
                    blocked = false;
                }

                if (!blocked)
                {
                    position = candidate;
                    lift = distance;
                    reason = null;
                    return true;
                }
            }

            // No free space within reach: report it rather than inventing one.
            position = hitPoint + normal * configuredOffset;
            lift = configuredOffset;
            reason = $"no clear space within {maxLift:F2} m of the surface, the item would clip (probe={SurfaceProbe.LastSource})";
            return false;
        }

        /// <summary>
        /// The carried item's own world-space half-extents, measured from its
        /// renderers, so the clearance box matches the item instead of a global
        /// constant.
        /// </summary>
        private static Vector3 EstimateItemHalfExtents(ItemEquippable? item)
        {
            var extents = Vector3.zero;
            var found = false;

            try
            {
                // Includes inactive children. A null item throws here and ends up at the fallback
                // cube.
                var renderers = item!.GetComponentsInChildren<Renderer>(true);
                var min = Vector3.zero;
                var max = Vector3.zero;

                // The union of world-space, axis-aligned renderer bounds, with null entries
                // skipped.
                for (var index = 0; index < renderers.Length; index++)
                {
                    var renderer = renderers[index];
                    if (renderer == null)
                    {
                        continue;
                    }

                    var bounds = renderer.bounds;
                    var center = bounds.center;
                    var half = bounds.extents;
                    var boundsMin = new Vector3(center.x - half.x, center.y - half.y, center.z - half.z);
                    var boundsMax = new Vector3(center.x + half.x, center.y + half.y, center.z + half.z);

                    if (!found)
                    {
                        min = boundsMin;
                        max = boundsMax;
                        found = true;
                    }
                    else
                    {
                        min = new Vector3(Mathf.Min(min.x, boundsMin.x), Mathf.Min(min.y, boundsMin.y), Mathf.Min(min.z, boundsMin.z));
                        max = new Vector3(Mathf.Max(max.x, boundsMax.x), Mathf.Max(max.y, boundsMax.y), Mathf.Max(max.z, boundsMax.z));
                    }
                }

                if (found)
                {
                    extents = new Vector3(max.x - min.x, max.y - min.y, max.z - min.z);
                }
            }
            catch (Exception ex)
            {
                found = false;
                Plugin.Logger?.LogError("Failed to measure the carried item; using the default clearance box: " + ex);
            }

            if (!found)
            {
                return new Vector3(FallbackHalfExtent, FallbackHalfExtent, FallbackHalfExtent);
            }

            // Full size is halved. A span of -0.1 to 0.3 m on x gives 0.4 m, so 0.2 before
            // ClampHalfExtent.
            return new Vector3(
                DropPolicy.ClampHalfExtent(extents.x * 0.5f),
                DropPolicy.ClampHalfExtent(extents.y * 0.5f),
                DropPolicy.ClampHalfExtent(extents.z * 0.5f));
        }

        private void CancelContainer()
        {
            HideAllFeedback();
            ResetContainer();
        }

        private void CancelPlace()
        {
            HideAllFeedback();
            ResetPlace();
        }

        private void ResetContainer()
        {
            _containerArmed = false;
            _containerConsumed = false;
            _containerHeldSeconds = 0f;
            _containerReleaseSeconds = 0f;
        }

        private void ResetPlace()
        {
            _placeArmed = false;
            _placeConsumed = false;
            _placeHeldSeconds = 0f;
            _placeReleaseSeconds = 0f;
        }
    }
}
