/*
 * Holds the input, decision and bookkeeping logic behind two hold keys: one stores a wielded item
 * into an open container slot, the other places it on a surface. DropPolicy keeps the rules as
 * pure functions over plain values, and the stateful helpers below feed it what they observe each
 * frame. ContainerStoreIntent latches, per key press, whether an eligible item was wielded before
 * the press. PromptOwnership tracks a prompt text this code wrote and decides whether to clear or
 * relinquish it, giving up after a bounded number of failing frames. ConfigReloadGate throttles
 * config file checks, and DropPreview keeps at most one translucent copy of the wielded item's
 * prefab at the placement pose.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SelroTra.DropItemEverywhere;

/// <summary>
/// Wraps Unity's legacy key polling so that an exception from Input disables both drop keys for the
/// rest of the session instead of repeating every frame.
/// </summary>
internal static class DropItemKeys
{
    /// <summary>
    /// Non-readonly statics, so other code can rebind the store and place keys at runtime.
    /// </summary>
    internal static KeyCode Container = KeyCode.E;
    internal static KeyCode Place = KeyCode.G;

    /// <summary>
    /// Set by the first failure in IsHeld or Probe and never cleared here; once set, IsHeld reports
    /// every key as released.
    /// </summary>
    private static bool _inputUnavailable;

    internal static bool IsHeld(KeyCode key)
    {
        if (_inputUnavailable) return false;
        try { return Input.GetKey(key); }
        catch (Exception e)
        {
            // Latching before logging means the error is logged once, not on every later poll.
            _inputUnavailable = true;
            Plugin.Logger?.LogError($"UnityEngine.Input.GetKey({key}) is unavailable; drop keys are disabled for this session: {e}");
            return false;
        }
    }

    /// <summary>
    /// Polls KeyCode.None once to learn up front whether the Input API throws in this runtime,
    /// latching the same flag as IsHeld when it does.
    /// </summary>
    internal static bool Probe()
    {
        try { Input.GetKey(KeyCode.None); return true; }
        catch (Exception e)
        {
            _inputUnavailable = true;
            Plugin.Logger?.LogError("UnityEngine.Input is not reachable in this build; drop keys are disabled: " + e);
            return false;
        }
    }
}

/// <summary>
/// Side-effect-free rules for eligibility, geometry, hold timing, prompt text and key parsing, each
/// taking plain values so it can be evaluated without game objects.
/// </summary>
internal static class DropPolicy
{
    /// <summary>
    /// Item slot indices that may be stored or placed; IsSupportedSlot accepts exactly these three.
    /// </summary>
    internal const int ResourcePackSlot = 4;
    internal const int ConsumableSlot = 5;
    internal const int KeycardSlot = 7;

    internal const float MinHalfExtent = 0.03f;
    internal const float MaxHalfExtent = 0.35f;
    /// <summary>
    /// Start codes for the arithmetic in TryParseKeyCode: letters, digits and F1 to F12 each occupy
    /// consecutive codes from these bases.
    /// </summary>
    private const int KeyCodeA = 97;
    private const int KeyCodeAlpha0 = 48;
    private const int KeyCodeF1 = 282;
    /// <summary>
    /// Slightly below zero, so a surface seen almost edge-on, with a dot product between -0.05 and
    /// 0, does not count as facing the camera.
    /// </summary>
    private const float SurfaceFacingThreshold = -0.05f;

    internal static bool IsSupportedSlot(int slot)
        => slot == ResourcePackSlot || slot == ConsumableSlot || slot == KeycardSlot;

    /// <summary>
    /// Rejects zero or near-zero normals: the squared length must exceed 0.0001, which means a
    /// length above 0.01.
    /// </summary>
    internal static bool IsValidSurfaceNormal(float x, float y, float z)
        => x * x + y * y + z * z > 0.0001f;

    // Facing rule is `dot(normal, forward) < -epsilon`.
    internal static bool IsSurfaceVisible(
        float normalX, float normalY, float normalZ,
        float forwardX, float forwardY, float forwardZ)
        => normalX * forwardX + normalY * forwardY + normalZ * forwardZ < SurfaceFacingThreshold;

    /// <summary>
    /// Pins a half extent into [0.03, 0.35]; for example 0.5 becomes 0.35 and 0.01 becomes 0.03.
    /// </summary>
    internal static float ClampHalfExtent(float value)
        => value < MinHalfExtent ? MinHalfExtent : value > MaxHalfExtent ? MaxHalfExtent : value;

    /// <summary>
    /// A duration at or below 0.0001 counts as instantly complete, which also avoids dividing by
    /// zero; for example 0.3 s held of 1.2 s gives 0.25.
    /// </summary>
    internal static float ProgressFraction(float heldSeconds, float durationSeconds)
        => durationSeconds <= 0.0001f ? 1f : Math.Clamp(heldSeconds / durationSeconds, 0f, 1f);

    /// <summary>
    /// A hold is cancelled once the key has been released for at least the grace period, so a zero
    /// grace cancels on any released time.
    /// </summary>
    internal static bool IsHoldCancelled(float releasedSeconds, float graceSeconds)
        => releasedSeconds >= graceSeconds;

    /// <summary>
    /// A deposit needs every condition at once; any false input, or an active pack use, rejects it.
    /// </summary>
    internal static bool CanDeposit(
        int itemSlot, bool slotHasMatchingAnchor, bool containerOpen, bool slotEmpty,
        bool itemAllowsInteraction, bool packUseActive)
        => IsSupportedSlot(itemSlot) &&
           slotHasMatchingAnchor &&
           containerOpen &&
           slotEmpty &&
           itemAllowsInteraction &&
           !packUseActive;

    /// <summary>
    /// Mirrors CanDeposit for surfaces: a supported slot, a hit facing the camera, an unobstructed
    /// placement ray, an item allowing interaction and no pack use in progress.
    /// </summary>
    internal static bool CanPlaceOnSurface(
        int itemSlot, bool hasSurfaceHit, bool surfaceFacesCamera, bool placementRayBlocked,
        bool itemAllowsInteraction, bool packUseActive)
        => IsSupportedSlot(itemSlot) &&
           hasSurfaceHit &&
           surfaceFacesCamera &&
           !placementRayBlocked &&
           itemAllowsInteraction &&
           !packUseActive;

    /// <summary>
    /// Vanilla interactions are blocked only while a supported item is wielded, usable and aimed at
    /// a valid deposit target.
    /// </summary>
    internal static bool ShouldBlockVanillaInteractions(bool supportedItemWielded, bool itemUsable, bool validDepositTarget)
        => supportedItemWielded && itemUsable && validDepositTarget;

    /// <summary>
    /// A latched store intent keeps suppression up while the target stays valid, or regardless of
    /// the target when the caller asks to preserve the latched hold.
    /// </summary>
    internal static bool ShouldHoldStoreSuppression(bool latchedStoreIntent, bool validDepositTarget, bool preserveLatchedHold)
        => latchedStoreIntent && (validDepositTarget || preserveLatchedHold);

    /// <summary>
    /// During a cooldown, an eligible item aimed at a valid target is suppressed even without a
    /// latched intent.
    /// </summary>
    internal static bool ShouldSuppressDuringCooldown(bool cooldownActive, bool eligibleStoreItem, bool validDepositTarget)
        => cooldownActive && eligibleStoreItem && validDepositTarget;

    internal static bool IsLocalInteractionOwner(bool hasLocalController, bool localAgentIsOwned, bool hasInteractionOwner, bool ownerMatchesLocalAgent)
        => hasLocalController && localAgentIsOwned && hasInteractionOwner && ownerMatchesLocalAgent;

    internal static bool ShouldRunVanillaAfterUnselect(bool unselectSucceeded)
        => !unselectSucceeded;

    /// <summary>
    /// Outcome of DecidePromptCleanup; PromptOwnership.Decide turns Clear into its own Clear
    /// action.
    /// </summary>
    internal enum PromptCleanup
    {
        Relinquish,
        Clear,
    }

    internal static PromptCleanup DecidePromptCleanup(string ownedText, string currentCharBuffer, string currentHeaderText)
    {
        // With neither prompt field present there is nothing to compare, so the answer is Clear.
        if (currentCharBuffer is null && currentHeaderText is null) return PromptCleanup.Clear;
        var owned = NormalizePromptText(ownedText);
        // Owned text that is null, empty, or only tags and whitespace after normalising cannot be
        // matched, so the prompt is relinquished.
        if (string.IsNullOrEmpty(owned)) return PromptCleanup.Relinquish;
        // Clear only on an exact ordinal match of normalised texts; for example owned
        // "<b>Store</b>" and a buffer of "Store" followed by a line break both normalise to
        // "Store".
        return string.Equals(owned, NormalizePromptText(currentCharBuffer), StringComparison.Ordinal) ? PromptCleanup.Clear
            : string.Equals(owned, NormalizePromptText(currentHeaderText), StringComparison.Ordinal) ? PromptCleanup.Clear
            : PromptCleanup.Relinquish;
    }

    /// <summary>
    /// Reduces prompt text to its first line, with rich-text tags removed and both ends trimmed, so
    /// marked-up text compares equal to its visible form; null and empty come back unchanged.
    /// </summary>
    internal static string NormalizePromptText(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var result = new System.Text.StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // Everything from the first CR or LF on is dropped.
            if (c == '\r' || c == '\n') break;
            if (c == '<')
            {
                var tagEnd = FindRichTextTagEnd(text, i);
                // A '<' that does not open a well-formed tag is kept as a literal character.
                if (tagEnd > i)
                {
                    // Jump to the closing '>'; the loop increment then moves past it.
                    i = tagEnd;
                    continue;
                }
            }
            result.Append(c);
        }
        return result.ToString().Trim();
    }

    /// <summary>
    /// Returns the index of the '&gt;' closing a tag that starts at start, or -1. A tag is '&lt;',
    /// an optional '/', a letter or '#', then anything up to '&gt;' without another '&lt;' or line
    /// break; "&lt;color=#fff&gt;" and "&lt;/b&gt;" match, "&lt; b&gt;" and "&lt;3" do not.
    /// </summary>
    private static int FindRichTextTagEnd(string text, int start)
    {
        var p = start + 1;
        if (p < text.Length && text[p] == '/') p++;
        if (p >= text.Length || !(char.IsLetter(text[p]) || text[p] == '#')) return -1;
        for (var i = p + 1; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '>') return i;
            if (c == '<' || c == '\r' || c == '\n') return -1;
        }
        return -1;
    }

    /// <summary>
    /// With a maximum of 8, the eighth counted attempt is the one that abandons cleanup.
    /// </summary>
    internal static bool ShouldAbandonPromptCleanup(int attempts, int maxAttempts) => attempts >= maxAttempts;

    // Keyboard and mouse buttons only.
    internal static bool TryParseKeyCode(string text, out int keyCode)
    {
        keyCode = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Matching is case-insensitive and ignores surrounding spaces, so " f5 " and "F5" parse
        // alike.
        var name = text.Trim().ToUpperInvariant();
        switch (name.Length)
        {
            case 1:
            {
                var c = name[0];
                // Letters and digits map by offset: "C" gives 97 + 2 = 99 and "7" gives 48 + 7 =
                // 55.
                if (c is >= 'A' and <= 'Z') { keyCode = KeyCodeA + (c - 'A'); return true; }
                if (c is >= '0' and <= '9') { keyCode = KeyCodeAlpha0 + (c - '0'); return true; }
                return false;
            }
            // "F10" gives KeyCodeF1 + 9. Two- or three-character names failing this guard, such as
            // "UP", "TAB", "ESC" or "F13", fall through to the named-key switch below.
            case 2 or 3 when name[0] == 'F' && int.TryParse(name[1..], out var n) && n is >= 1 and <= 12:
                keyCode = KeyCodeF1 + n - 1; return true;
        }
        // Named keys and their aliases; any other name fails and leaves keyCode at 0.
        switch (name)
        {
            case "SPACE": keyCode = (int)KeyCode.Space; return true;
            case "TAB": keyCode = (int)KeyCode.Tab; return true;
            case "ENTER" or "RETURN": keyCode = (int)KeyCode.Return; return true;
            case "ESC" or "ESCAPE": keyCode = (int)KeyCode.Escape; return true;
            case "BACKSPACE": keyCode = (int)KeyCode.Backspace; return true;
            case "LEFTSHIFT": keyCode = (int)KeyCode.LeftShift; return true;
            case "LEFTCONTROL" or "LEFTCTRL": keyCode = (int)KeyCode.LeftControl; return true;
            case "LEFTALT": keyCode = (int)KeyCode.LeftAlt; return true;
            case "UP": keyCode = (int)KeyCode.UpArrow; return true;
            case "DOWN": keyCode = (int)KeyCode.DownArrow; return true;
            case "RIGHT": keyCode = (int)KeyCode.RightArrow; return true;
            case "LEFT": keyCode = (int)KeyCode.LeftArrow; return true;
            case "MOUSE0" or "MOUSELEFT": keyCode = (int)KeyCode.Mouse0; return true;
            case "MOUSE1" or "MOUSERIGHT": keyCode = (int)KeyCode.Mouse1; return true;
            case "MOUSE2" or "MOUSEMIDDLE": keyCode = (int)KeyCode.Mouse2; return true;
            default: return false;
        }
    }

    internal static bool IsSurfacePlacementAllowed(bool featureEnabled, bool itemSupportedOnSurface)
        => featureEnabled && itemSupportedOnSurface;

    /// <summary>
    /// An armed press that was already consumed waits while the key stays down, so it cannot act
    /// again before a release.
    /// </summary>
    internal static bool ShouldWaitForRelease(bool armed, bool consumed, bool keyHeld)
        => armed && consumed && keyHeld;

    /// <summary>
    /// The same consumed press ends once the key is up.
    /// </summary>
    internal static bool ShouldEndFinishedPress(bool armed, bool consumed, bool keyHeld)
        => armed && consumed && !keyHeld;

    /// <summary>
    /// A hold that ended without being consumed is reported as cancelled.
    /// </summary>
    internal static bool ShouldReportHoldCancelled(bool consumed)
        => !consumed;

    /// <summary>
    /// A disabled config switch is reported ahead of an unsupported item; a null or empty item name
    /// prints as "null".
    /// </summary>
    internal static string DescribeSurfacePlacementDisabled(bool featureEnabled, string itemName)
    {
        return featureEnabled
            ? "G disabled: the wielded item cannot be placed on a surface (item=" +
              (string.IsNullOrEmpty(itemName) ? "null" : itemName) + ")."
            : "G disabled: surface placement is off (Placement/EnableSurfacePlacement).";
    }

    // Returns the current key code unchanged when the text is unparseable, so a typo in the
    // config file never rebinds a working key to an empty entry.
    internal static int ResolveKeyCode(string text, int currentKeyCode, out bool parsed)
    {
        if (TryParseKeyCode(text, out var parsedCode))
        {
            parsed = true;
            return parsedCode;
        }
        parsed = false;
        return currentKeyCode;
    }

    // True when the current text is a prefix of the owned text, or the owned text followed
    // only by whitespace.
    internal static bool IsOwnPromptReveal(string ownedText, string currentText)
    {
        var owned = NormalizePromptText(ownedText);
        var current = NormalizePromptText(currentText);
        // Empty text on either side never matches, so a blank field is not taken as a partial
        // reveal.
        if (string.IsNullOrEmpty(owned) || string.IsNullOrEmpty(current)) return false;
        // Partial reveal, for example owned "Store item" with current "Store".
        if (owned.StartsWith(current, StringComparison.Ordinal)) return true;
        // Otherwise the current text must begin with the owned text, and any non-whitespace after
        // it rejects.
        if (!current.StartsWith(owned, StringComparison.Ordinal)) return false;
        for (var i = owned.Length; i < current.Length; i++)
            if (!char.IsWhiteSpace(current[i])) return false;
        return true;
    }
}

/// <summary>
/// Per-frame latch deciding whether the store key's current hold should keep suppressing other
/// handling; state advances only on the first Observe of each frame.
/// </summary>
internal sealed class ContainerStoreIntent
{
    /// <summary>
    /// int.MinValue marks that nothing has been observed, so the first call is treated as a frame
    /// gap and starts from a clean state.
    /// </summary>
    private int _observedFrame = int.MinValue;
    private bool _keyHeldLastFrame;
    /// <summary>
    /// Whether an eligible item was wielded on the latest frame with the key up; read when the next
    /// press starts.
    /// </summary>
    private bool _eligibleItemBeforePress;
    /// <summary>
    /// Latched at the press edge and held until release, cancellation or a frame gap.
    /// </summary>
    private bool _intentForCurrentHold;

    internal bool Observe(int frame, bool keyHeld, bool validDepositTarget, bool eligibleStoreItem, bool canAcceptStore = true, bool preserveLatchedHold = false, bool cooldownActive = false)
    {
        // Later calls in the same frame reuse the latched values and only recompute the result
        // from their own arguments.
        if (frame != _observedFrame)
        {
            // A skipped frame makes the key history stale, so it is cleared; a key still held now
            // becomes a new press with no eligible snapshot, so it latches no intent.
            if (frame != _observedFrame + 1)
            {
                _keyHeldLastFrame = false;
                _intentForCurrentHold = false;
                _eligibleItemBeforePress = false;
            }
            if (keyHeld && !_keyHeldLastFrame)
            {
                // Snapshot the item before this frame can switch to an empty hand. A later empty slot
                // may provide a valid deposit target, but it cannot turn that empty hand into a deposit intent.
                _intentForCurrentHold = _eligibleItemBeforePress && canAcceptStore;
            }
            else if (!keyHeld)
            {
                // While released, the snapshot follows the current item each frame, so a press
                // uses the item from the frame before it.
                _intentForCurrentHold = false;
                _eligibleItemBeforePress = eligibleStoreItem;
            }
            _keyHeldLastFrame = keyHeld;
            _observedFrame = frame;
        }

        // A released key never suppresses.
        if (!keyHeld) return false;
        // Example: key up with an eligible item on frame 10, pressed on frame 11 with
        // canAcceptStore true, latches intent; on frame 12 an empty hand aimed at a valid target
        // still returns true, while a press begun with an empty hand returns false.
        return DropPolicy.ShouldHoldStoreSuppression(_intentForCurrentHold, validDepositTarget, preserveLatchedHold) ||
               DropPolicy.ShouldSuppressDuringCooldown(cooldownActive, eligibleStoreItem, validDepositTarget);
    }

    /// <summary>
    /// Drops only the latch; the key history stays, so this hold cannot latch again until the key
    /// is released and pressed anew.
    /// </summary>
    internal void CancelCurrentHold() => _intentForCurrentHold = false;

    /// <summary>
    /// Back to the never-observed state; the next Observe treats its frame as a gap.
    /// </summary>
    internal void Reset()
    {
        _observedFrame = int.MinValue;
        _keyHeldLastFrame = false;
        _eligibleItemBeforePress = false;
        _intentForCurrentHold = false;
    }
}

/// <summary>
/// Tracks a prompt text this code claimed, and decides each frame whether the prompt shown now is
/// still its own to clear.
/// </summary>
internal sealed class PromptOwnership
{
    /// <summary>
    /// Number of distinct failing frames after which OnCleanupFailed releases ownership.
    /// </summary>
    internal const int MaxClearAttempts = 8;

    private bool _holding;
    private int _clearAttempts;
    private string _ownedText;
    /// <summary>
    /// -1 means not written since the last claim; ShouldPump compares it with the current frame.
    /// </summary>
    private int _writtenFrame = -1;
    /// <summary>
    /// Frame of the last counted failure, so several failures within one frame count once.
    /// </summary>
    private int _lastAttemptFrame = int.MinValue;

    internal bool Holding => _holding;
    internal int ClearAttempts => _clearAttempts;
    internal string OwnedText => _ownedText;

    /// <summary>
    /// A new claim resets the attempt count and written frame even while already holding.
    /// </summary>
    internal void Claim(string ownedText)
    {
        _holding = true;
        _clearAttempts = 0;
        _lastAttemptFrame = int.MinValue;
        _ownedText = ownedText;
        _writtenFrame = -1;
    }

    internal void MarkWritten(int frame) => _writtenFrame = frame;

    /// <summary>
    /// The owned text still needs writing this frame: holding, and not yet written in it.
    /// </summary>
    internal bool ShouldPump(int frame) => _holding && _writtenFrame != frame;

    internal PromptCleanupAction Decide(string currentBuffer, string currentHeader, int frame,
        out bool relaxedOwnWrite, out bool relaxedOwnReveal)
    {
        relaxedOwnWrite = false;
        relaxedOwnReveal = false;
        if (!_holding) return PromptCleanupAction.None;
        // An exact normalised match, or both fields null, clears without either relaxed flag.
        if (DropPolicy.DecidePromptCleanup(_ownedText, currentBuffer, currentHeader) == DropPolicy.PromptCleanup.Clear)
            return PromptCleanupAction.Clear;
        // A partial reveal of the owned text in either field still counts as its own;
        // relaxedOwnReveal tells the caller the match was not exact.
        if (DropPolicy.IsOwnPromptReveal(_ownedText, currentBuffer) ||
            DropPolicy.IsOwnPromptReveal(_ownedText, currentHeader))
        {
            relaxedOwnReveal = true;
            return PromptCleanupAction.Clear;
        }
        // With no match, the prompt is still cleared only when MarkWritten recorded this same
        // frame, flagged by relaxedOwnWrite; otherwise it is relinquished.
        if (_writtenFrame != frame) return PromptCleanupAction.Relinquish;
        relaxedOwnWrite = true;
        return PromptCleanupAction.Clear;
    }

    /// <summary>
    /// Forgets the claim; Decide then returns None until Claim is called again.
    /// </summary>
    internal void Release()
    {
        _holding = false;
        _clearAttempts = 0;
        _lastAttemptFrame = int.MinValue;
        _ownedText = null;
        _writtenFrame = -1;
    }

    // Returns true when abandonment just succeeded; false when the frame was already counted
    // or attempts remain.
    internal bool OnCleanupFailed(int frame)
    {
        if (frame == _lastAttemptFrame) return false;
        _lastAttemptFrame = frame;
        // Example: failures on frames 5, 5 and 6 count two attempts; the eighth distinct failing
        // frame releases the claim.
        _clearAttempts++;
        if (!DropPolicy.ShouldAbandonPromptCleanup(_clearAttempts, MaxClearAttempts)) return false;
        Release();
        return true;
    }
}

/// <summary>
/// Decides when to re-check the config file and whether it changed, by comparing its length and
/// last-write ticks with the last accepted values; reload failures are reported once until a
/// success.
/// </summary>
internal sealed class ConfigReloadGate
{
    internal const float PollIntervalSeconds = 0.5f;

    /// <summary>
    /// Negative infinity makes the first IsPollDue call due.
    /// </summary>
    private float _nextPollAt = float.NegativeInfinity;

    /// <summary>
    /// False until a stamp for an existing file is accepted, so the first existing file seen
    /// triggers a reload unless Prime recorded it.
    /// </summary>
    private bool _hasAcceptedStamp;
    private long _length;
    private long _writeTicks;

    private bool _failureReported;

    internal void Prime(bool fileExists, long length, long writeTicks) => Accept(fileExists, length, writeTicks);

    internal bool IsPollDue(float now)
    {
        if (now < _nextPollAt) return false;
        // The next check is scheduled from this call's time, so late calls push later checks back;
        // a check at 3.2 s makes the next due at 3.7 s.
        _nextPollAt = now + PollIntervalSeconds;
        return true;
    }

    internal bool ShouldReload(bool fileExists, long length, long writeTicks)
    {
        // A missing file never triggers a reload, and the last accepted stamp is kept.
        if (!fileExists) return false;
        return !_hasAcceptedStamp || length != _length || writeTicks != _writeTicks;
    }

    internal void OnReloadSucceeded(bool fileExists, long length, long writeTicks)
    {
        Accept(fileExists, length, writeTicks);
        // Re-arms the failure report so a failure after this success is reported again.
        _failureReported = false;
    }

    internal bool OnReloadFailed()
    {
        // True only for the first failure since the last success, so the caller can log once.
        if (_failureReported) return false;
        _failureReported = true;
        return true;
    }

    private void Accept(bool fileExists, long length, long writeTicks)
    {
        // Accepting a missing file clears the flag, so a reappearing file counts as changed even
        // with identical length and ticks.
        _hasAcceptedStamp = fileExists;
        _length = length;
        _writeTicks = writeTicks;
    }
}

/// <summary>
/// Keeps one translucent copy of the wielded item's prefab, keyed by the item's gear CRC, and moves
/// it to the requested pose on each call; a failure hides it and pauses further attempts for
/// RetrySeconds.
/// </summary>
internal static class DropPreview
{
    /// <summary>
    /// Index into the per-mode prefab table used for preview lookups.
    /// </summary>
    private const int PreviewItemMode = 2;
    private const float GhostAlpha = 0.25f;
    private const float RetrySeconds = 30f;

    /// <summary>
    /// At most one ghost exists; _ghostItemCrc records which item it was built for, 0 when there is
    /// none.
    /// </summary>
    private static GameObject _ghost;
    private static int _ghostItemCrc;
    /// <summary>
    /// Real-time moment before which Show does nothing after a reported failure.
    /// </summary>
    private static float _retryAt;
    /// <summary>
    /// Errors are logged once per session; later failures still push _retryAt back.
    /// </summary>
    private static bool _reported;

    internal static void Show(ItemEquippable item, Vector3 position, Quaternion rotation)
    {
        // Only an explicit false setting hides the ghost; a null setting leaves the preview
        // enabled.
        if (Plugin.ShowGhostPreview is { Value: false }) { Hide(); return; }
        // While paused after a failure, nothing is drawn.
        if (Time.realtimeSinceStartup < _retryAt) return;
        try
        {
            if (!TryGetItemCrc(item, out var itemCrc)) { Hide(); return; }
            // Instantiates only when there is no ghost or the item changed; otherwise just the
            // pose is updated.
            if (_ghost == null || _ghostItemCrc != itemCrc)
            {
                Hide();
                var prefab = ResolvePrefab(itemCrc);
                // No prefab for this item: the ghost stays hidden and the next call tries again.
                if (prefab == null) return;
                _ghost = Object.Instantiate(prefab, position, rotation);
                _ghostItemCrc = itemCrc;
                ApplyGhostLook(_ghost);
            }
            var tr = _ghost.transform;
            tr.position = position;
            tr.rotation = rotation;
        }
        catch (Exception e) { Report("Failed to draw the placement preview: ", e); Hide(); }
    }

    internal static void Hide()
    {
        // Nothing to destroy, but the key is still reset so the next Show rebuilds.
        if (_ghost == null) { _ghostItemCrc = 0; return; }
        try
        {
            Object.Destroy(_ghost);
            // The material copies made by renderer.materials outlive the object; Destroy waits for
            // the end of the frame, so the renderers still hand them over.
            foreach (var renderer in _ghost.GetComponentsInChildren<Renderer>(true))
                foreach (var material in renderer.materials)
                    if (material != null) Object.Destroy(material);
        }
        catch (Exception e) { Report("Failed to destroy the placement preview: ", e); }
        // Cleared even when destruction threw, so Show never reuses that object.
        _ghost = null;
        _ghostItemCrc = 0;
    }

    private static bool TryGetItemCrc(ItemEquippable item, out int crc)
    {
        crc = 0;
        if (item == null) return false;
        // An item without an item data block is treated as having no CRC.
        var data = ((Item)item).ItemDataBlock;
        if (data is null) return false;
        crc = (int)item.Get_pItemData().itemID_gearCRC;
        // A CRC of 0 is treated as missing, matching the 0 that means no ghost.
        return crc != 0;
    }

    private static GameObject ResolvePrefab(int crc)
    {
        var byMode = ItemSpawnManager.m_loadedPrefabsPerItemMode;
        // Any missing level of the prefab table means no preview.
        if (byMode is null || byMode.Length <= PreviewItemMode || byMode[PreviewItemMode] is null) return null;
        var candidates = byMode[PreviewItemMode][(uint)crc];
        // The first registered prefab is used.
        return candidates is null || candidates.Count < 1 ? null : candidates[0];
    }

    private static void ApplyGhostLook(GameObject ghost)
    {
        // Looked up once per ghost; if the shader is missing, materials keep their shaders and
        // only get the colour change.
        var transparent = Shader.Find("Transparent/Diffuse");
        foreach (var renderer in ghost.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null) continue;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // renderer.materials hands out per-renderer copies, so edits leave the prefab's shared
            // materials untouched; Hide destroys these copies.
            foreach (var material in renderer.materials)
            {
                if (material == null) continue;
                if (transparent != null) material.shader = transparent;
                Color c = Color.black;
                material.color = c.AlphaMultiplied(GhostAlpha);
            }
        }
    }

    private static void Report(string prefix, Exception exception)
    {
        // Every failure restarts the pause, even when its message is suppressed.
        _retryAt = Time.realtimeSinceStartup + RetrySeconds;
        if (_reported) return;
        _reported = true;
        Plugin.Logger?.LogError(prefix + exception);
    }
}
