using System;

namespace SelroTra.DropItemEverywhere;

/// <summary>
/// Pure logic that decides whether an item may be deposited or placed.
/// It does not depend on Unity / IL2CPP types,
/// so it can be verified by unit tests without starting the game.
/// </summary>
static class DropPolicy
{
    // ---- Slot index (numbers of Player.InventorySlot enum member) ----
    internal const int ResourcePackSlot = 4; // Resource pack
    /// <summary>
    /// These three values must equal Player.InventorySlot members, since ContainerSlotState casts
    /// the enum and switches on them.
    /// </summary>
    internal const int ConsumableSlot = 5; // Consumables
    internal const int KeycardSlot = 7; // Key card

    /// <summary>Whether it is a supported slot.</summary>
    internal static bool IsSupportedSlot(int slot)
    {
        return slot == ResourcePackSlot
            || slot == ConsumableSlot
            || slot == KeycardSlot;
    }

    // ---- Surface placement ----

    /// <summary>Lower limit of the half extent (m).</summary>
    internal const float MinHalfExtent = 0.03f;

    /// <summary>Upper limit of the half extent (m).</summary>
    internal const float MaxHalfExtent = 0.35f;

    // KeyCode numerical value (same as Unity KeyCode. Reproduce here with plain int to enable unit test)
    private const int KeyCodeA = 97;
    /// <summary>
    /// A to Z, Alpha0 to Alpha9 and F1 to F12 are contiguous in Unity's KeyCode, so TryParseKeyCode
    /// adds offsets to these bases.
    /// </summary>
    private const int KeyCodeAlpha0 = 48;
    private const int KeyCodeF1 = 282;

    // Dot product of surface normal and camera forward; the surface faces the camera below this value.
    private const float SurfaceFacingThreshold = -0.05f;

    /// <summary>Whether the normal has a usable length.</summary>
    internal static bool IsValidSurfaceNormal(float x, float y, float z)
    {
        // A squared length above 0.0001 means a length above 0.01; zero or near-zero normals are
        // rejected.
        return x * x + y * y + z * z > 0.0001f;
    }

    /// <summary>Whether the surface normal faces the camera.</summary>
    internal static bool IsSurfaceVisible(
        float normalX,
        float normalY,
        float normalZ,
        float forwardX,
        float forwardY,
        float forwardZ)
    {
        // A floor normal (0,1,0) seen looking straight down (0,-1,0) gives -1 and passes; a dot of
        // -0.05 or more, edge-on or facing away, fails.
        return normalX * forwardX + normalY * forwardY
            + normalZ * forwardZ < SurfaceFacingThreshold;
    }

    /// <summary>Clamp half-size to the configuration range.</summary>
    internal static float ClampHalfExtent(float value)
    {
        // Example: 0.01 becomes 0.03 and 0.5 becomes 0.35.
        if (value < MinHalfExtent)
        {
            return MinHalfExtent;
        }

        return value > MaxHalfExtent ? MaxHalfExtent : value;
    }

    // ---- Press-and-hold execution ----

    /// <summary>
    /// Progress from held time and duration.
    /// </summary>
    internal static float ProgressFraction(
        float heldSeconds,
        float durationSeconds)
    {
        // A zero, negative or near-zero duration counts as instantly complete and avoids dividing
        // by it.
        if (durationSeconds <= 1e-4f)
        {
            return 1f;
        }

        var p = heldSeconds / durationSeconds;
        // Example: 0.3 s held of 1.2 s gives 0.25; negative hold time clamps to 0 and overshoot to
        // 1.
        return p < 0f ? 0f : p > 1f ? 1f : p;
    }

    /// <summary>Whether the continuous release time has exceeded the release grace time and is deemed a cancel.</summary>
    internal static bool IsHoldCancelled(
        float releasedSeconds,
        float graceSeconds)
    {
        // Reaching the grace exactly already cancels, so a grace of 0 cancels on any release.
        return releasedSeconds >= graceSeconds;
    }

    /// <summary>
    /// Whether the item can be stored in the container. If any condition fails, vanilla handles the input.
    /// </summary>
    internal static bool CanDeposit(
        int itemSlot,
        bool slotHasMatchingAnchor,
        bool containerOpen,
        bool slotEmpty,
        bool itemAllowsInteraction,
        bool packUseActive)
    {
        return IsSupportedSlot(itemSlot) && slotHasMatchingAnchor && containerOpen && slotEmpty
            && itemAllowsInteraction && !packUseActive;
    }

    /// <summary>
    /// Whether surface placement is possible. If any condition fails, vanilla handles the input.
    /// </summary>
    internal static bool CanPlaceOnSurface(
        int itemSlot,
        bool hasSurfaceHit,
        bool surfaceFacesCamera,
        bool placementRayBlocked,
        bool itemAllowsInteraction,
        bool packUseActive)
    {
        return IsSupportedSlot(itemSlot) && hasSurfaceHit && surfaceFacesCamera
            && !placementRayBlocked && itemAllowsInteraction && !packUseActive;
    }

    /// <summary>
    /// Whether to hide the normal interaction prompt while a supported, usable item aims at a valid target.
    /// </summary>
    internal static bool ShouldBlockVanillaInteractions(
        bool supportedItemWielded,
        bool itemUsable,
        bool validDepositTarget)
    {
        return supportedItemWielded && itemUsable && validDepositTarget;
    }

    /// <summary>
    /// Once a press starts with store intent, suppress vanilla prompts while the target is valid
    /// or the latched hold is preserved.
    /// </summary>
    internal static bool ShouldHoldStoreSuppression(
        bool latchedStoreIntent,
        bool validDepositTarget,
        bool preserveLatchedHold)
    {
        // preserveLatchedHold keeps suppression alive after the target turns invalid mid-hold, but
        // without latched intent it suppresses nothing.
        return latchedStoreIntent
            && (validDepositTarget || preserveLatchedHold);
    }

    /// <summary>
    /// Suppress vanilla store prompts while an own-store cooldown is active.
    /// </summary>
    internal static bool ShouldSuppressDuringCooldown(
        bool cooldownActive,
        bool eligibleStoreItem,
        bool validDepositTarget)
    {
        return cooldownActive && eligibleStoreItem && validDepositTarget;
    }

    /// <summary>
    /// Whether to operate on your own player.
    /// Controller existance does not necessarily mean gear equip interaction belongs to this client.
    /// </summary>
    internal static bool IsLocalInteractionOwner(
        bool hasLocalController,
        bool localAgentIsOwned,
        bool hasInteractionOwner,
        bool ownerMatchesLocalAgent)
    {
        return hasLocalController
            && localAgentIsOwned
            && hasInteractionOwner
            && ownerMatchesLocalAgent;
    }

    /// <summary>Vanilla runs only when the unselect failed.</summary>
    internal static bool ShouldRunVanillaAfterUnselect(
        bool unselectSucceeded)
    {
        return !unselectSucceeded;
    }

    internal enum PromptCleanup
    {
        Relinquish,
        Clear
    }

    internal static PromptCleanup DecidePromptCleanup(
        string ownedText,
        string currentCharBuffer,
        string currentHeaderText)
    {
        // Checked first, so Clear wins here even when the owned text is empty.
        if (currentCharBuffer == null && currentHeaderText == null)
        {
            return PromptCleanup.Clear;
        }

        var owned = NormalizePromptText(ownedText);
        // Without owned text nothing can match, so the prompt is left alone.
        if (string.IsNullOrEmpty(owned))
        {
            return PromptCleanup.Relinquish;
        }

        // A match with either the char buffer or the header means the shown prompt is still this
        // one; only then is it cleared.
        if (string.Equals(
                owned,
                NormalizePromptText(currentCharBuffer),
                StringComparison.Ordinal))
        {
            return PromptCleanup.Clear;
        }

        return string.Equals(
                owned,
                NormalizePromptText(currentHeaderText),
                StringComparison.Ordinal)
            ? PromptCleanup.Clear
            : PromptCleanup.Relinquish;
    }

    /// <summary>Remove rich text tags and surrounding blanks from the first line of the prompt text for comparison.</summary>
    internal static string NormalizePromptText(string text)
    {
        // Null and empty come back unchanged, so null stays null in the ordinal comparisons.
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        var sb = new System.Text.StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // Only the first line is compared.
            if (c == '\r' || c == '\n')
            {
                break;
            }

            if (c == '<')
            {
                // A '<' that does not open a tag, as in "a < b", stays as text.
                var tagEnd = FindRichTextTagEnd(text, i);
                if (tagEnd > i)
                {
                    // The loop increment steps past the '>'. Example: "<b>Drop</b> item" becomes
                    // "Drop item".
                    i = tagEnd;
                    continue;
                }
            }

            sb.Append(c);
        }

        return sb.ToString().Trim();
    }

    private static int FindRichTextTagEnd(string text, int start)
    {
        var nameStart = start + 1;
        // Closing tags start with '/'; a name must begin with a letter or '#', as in a color tag
        // like <#ff0000>.
        if (nameStart < text.Length && text[nameStart] == '/')
        {
            nameStart++;
        }

        if (nameStart >= text.Length
            || (!char.IsLetter(text[nameStart]) && text[nameStart] != '#'))
        {
            return -1;
        }

        for (var i = nameStart + 1; i < text.Length; i++)
        {
            var c = text[i];
            switch (c)
            {
                case '>':
                    return i;
                case '\n':
                case '\r':
                // A line break or another '<' before any '>' means this is not a tag.
                case '<':
                    return -1;
            }
        }

        return -1;
    }

    /// <summary>
    /// Determine the time to give up the prompt correction. Do not follow the prompt forever if the game does not restore it.
    /// </summary>
    internal static bool ShouldAbandonPromptCleanup(
        int attempts,
        int maxAttempts)
    {
        // A maxAttempts of 0 or less gives up at once.
        return attempts >= maxAttempts;
    }

    /// <summary>
    /// Parse the operation key name of the config file and return the KeyCode numerical value (Unity KeyCode is int flat).
    /// Accept letters / digits, F1~F12 and common names. Unrecognized returns false.
    /// </summary>
    internal static bool TryParseKeyCode(string text, out int keyCode)
    {
        keyCode = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Trimming and invariant upper-casing make " f5 " and "F5" equivalent.
        var upper = text.Trim().ToUpperInvariant();

        // One-character uppercase letter / one-character number
        if (upper.Length == 1)
        {
            var c = upper[0];
            if (c >= 'A' && c <= 'Z')
            {
                // Example: 'E' gives 97 + 4 = 101, Unity's KeyCode.E.
                keyCode = KeyCodeA + (c - 'A');
                return true;
            }

            if (c >= '0' && c <= '9')
            {
                // Example: '3' gives 48 + 3 = 51, the top-row Alpha3 key rather than the keypad.
                keyCode = KeyCodeAlpha0 + (c - '0');
                return true;
            }

            return false;
        }

        // F1 ... F12
        if (upper.Length >= 2 && upper.Length <= 3 && upper[0] == 'F'
            && int.TryParse(upper.Substring(1), out var f) && f >= 1 && f <= 12)
        {
            // Example: "F5" gives 282 + 4 = 286. The length and range checks reject "F0" and
            // "F13", while "F05" parses as F5.
            keyCode = KeyCodeF1 + f - 1;
            return true;
        }

        // Named keys map to Unity's fixed KeyCode numbers; any name not listed returns false with
        // keyCode left 0.
        switch (upper)
        {
            case "SPACE":
                keyCode = 32;
                return true;
            case "TAB":
                keyCode = 9;
                return true;
            case "ENTER":
            case "RETURN":
                keyCode = 13;
                return true;
            case "ESC":
            case "ESCAPE":
                keyCode = 27;
                return true;
            case "BACKSPACE":
                keyCode = 8;
                return true;
            case "LEFTSHIFT":
                keyCode = 304;
                return true;
            case "LEFTCONTROL":
            case "LEFTCTRL":
                keyCode = 306;
                return true;
            case "LEFTALT":
                keyCode = 308;
                return true;
            case "UP":
                keyCode = 273;
                return true;
            case "DOWN":
                keyCode = 274;
                return true;
            case "RIGHT":
                keyCode = 275;
                return true;
            case "LEFT":
                keyCode = 276;
                return true;
            case "MOUSE0":
            case "MOUSELEFT":
                keyCode = 323;
                return true;
            case "MOUSE1":
            case "MOUSERIGHT":
                keyCode = 324;
                return true;
            case "MOUSE2":
            case "MOUSEMIDDLE":
                keyCode = 325;
                return true;
            default:
                return false;
        }
    }

    /// <summary>Whether to add surface placement candidate based on the config setting and item support judgment.</summary>
    internal static bool IsSurfacePlacementAllowed(
        bool featureEnabled, bool itemSupportedOnSurface)
    {
        return featureEnabled && itemSupportedOnSurface;
    }

    /// <summary>Whether a consumed press still waits for the key to be released.</summary>
    internal static bool ShouldWaitForRelease(
        bool armed, bool consumed, bool keyHeld)
    {
        // When armed and consumed are both true, exactly one of this and ShouldEndFinishedPress
        // holds, chosen by the key state.
        return armed && consumed && keyHeld;
    }

    /// <summary>Whether the press/status has completed (end).</summary>
    internal static bool ShouldEndFinishedPress(
        bool armed, bool consumed, bool keyHeld)
    {
        return armed && consumed && !keyHeld;
    }

    /// <summary>Whether to report a cancel if released while counting during hold-press.</summary>
    internal static bool ShouldReportHoldCancelled(bool consumed)
    {
        return !consumed;
    }

    /// <summary>Explain message when surface placement is prohibited. The setting being off takes priority.</summary>
    internal static string DescribeSurfacePlacementDisabled(
        bool featureEnabled, string itemName)
    {
        if (!featureEnabled)
        {
            // Checked first, so an unsupported item with the feature off still reports the
            // setting.
            return "G disabled: surface placement is off "
                   + "(Placement/EnableSurfacePlacement).";
        }

        // A null or empty item name is printed as "null".
        return "G disabled: the wielded item cannot be placed on a surface (item="
               + (string.IsNullOrEmpty(itemName) ? "null" : itemName) + ").";
    }

    /// <summary>
    /// Determine the validity of the config value. Returns the parsed value if it is valid,
    /// otherwise returns the currentKeyCode unchanged.
    /// </summary>
    internal static int ResolveKeyCode(
        string text, int currentKeyCode, out bool parsed)
    {
        // An unparsable entry keeps the previous binding; parsed tells the caller which case
        // applied.
        if (TryParseKeyCode(text, out var parsedKey))
        {
            parsed = true;
            return parsedKey;
        }

        parsed = false;
        return currentKeyCode;
    }

    /// <summary>
    /// Determine if the current prompt text is a partial reveal of the label text displayed by this mod.
    /// </summary>
    internal static bool IsOwnPromptReveal(
        string ownedText, string currentText)
    {
        var owned = NormalizePromptText(ownedText);
        var current = NormalizePromptText(currentText);
        // Text that is empty after normalization, such as tags only, never matches.
        if (string.IsNullOrEmpty(owned) || string.IsNullOrEmpty(current))
        {
            return false;
        }

        // current being a prefix of owned, equality included, counts as a partial reveal: "Dep"
        // against "Deposit" is true.
        if (owned.StartsWith(current, StringComparison.Ordinal))
        {
            return true;
        }

        if (!current.StartsWith(owned, StringComparison.Ordinal))
        {
            return false;
        }

        for (var i = owned.Length; i < current.Length; i++)
        {
            if (!char.IsWhiteSpace(current[i]))
            {
                return false;
            }
        }

        return true;
    }
}
