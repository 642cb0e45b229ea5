using System;
using Localization;
using Player;
using TMPro;
using UnityEngine;

namespace SelroTra.DropItemEverywhere;

// Shows the vanilla resource-drop progress prompt while we simulate a drop.
//
// The interaction prompt is SHARED HUD state (InteractionGuiLayer.SetTimer/SetInteractPrompt are
// the very methods other interactions use), so an exit path that forgets to clear it leaves a
// sticky "Dropping <item>" widget that outlives the hold. Ownership of that state is
// PromptOwnership's job: the prompt is only cleared while it still matches what was written here,
// so another writer's prompt is never clobbered.
//
// Every failure here MUST stay non-fatal: nothing in the drop pipeline may rely on the prompt
// actually having been drawn.
internal static class InteractionPrompt
{
    // LocaleText ids from the vanilla localization.
    internal const uint DropItemTextId = 864u;
    internal const uint ButtonPromptTextId = 827u;

    // If a write/clear throws, stop poking the widget for a while instead of throwing every
    // frame from the input hook.
    private const float RetrySeconds = 30f;

    // Diagnostics are capped: every report logs a few interface reads and the cleanup path runs
    // from per-frame hooks, so an unbounded volume would degrade exactly the failure being
    // diagnosed.
    private const int MaxClearedReports = 2;
    private const int MaxRelinquishReports = 5;

    private static readonly PromptOwnership Ownership = new();

    private static float _retryAt;
    private static bool _reportedWriteFailure;
    private static bool _reportedUnreadableText;
    private static bool _reportedAbandonedCleanup;
    private static int _clearedReports;
    private static int _relinquishReports;

    // Formats the name into the vanilla message/button strings and drives the vanilla timer widget.
    internal static void Show(string itemName, string buttonName, float fraction)
    {
        // Only an existing setting that is switched off hides the prompt. While the setting is
        // still unbound (null), the prompt is shown.
        if (Plugin.ShowProgressBar is not null && !Plugin.ShowProgressBar.Value)
        {
            return;
        }

        // After a failure, drawing pauses until the retry deadline. Real time is used so that time
        // scaling cannot stretch or shrink the pause.
        if (Time.realtimeSinceStartup < _retryAt)
        {
            return;
        }

        try
        {
            InteractionGuiLayer layer = GuiManager.InteractionLayer;
            string message = BuildMessage(itemName);
            string button = BuildButton(buttonName);
            // The text is claimed before the write, and the frame is stamped only after it
            // succeeds. A write that throws therefore never gets a frame stamp.
            Ownership.Claim(message);
            layer.SetInteractPrompt(message, button, ePUIMessageStyle.Default);
            Ownership.MarkWritten(Time.frameCount);

            // This read-back only detects a widget that cannot report its text. The prompt is
            // still driven when both values come back null.
            ReadPromptText(layer, out string afterCharBuffer, out string afterHeaderText);
            if (afterCharBuffer is null && afterHeaderText is null)
            {
                ReportUnreadableText();
            }
            // The timer only accepts the range 0 to 1, so 1.3 becomes 1 and -0.2 becomes 0.
            layer.SetTimer(Mathf.Clamp01(fraction));
            layer.InteractPromptVisible = true;
        }
        catch (Exception exception)
        {
            // The prompt may be half written here, so it is cleared before Report starts the 30
            // second pause.
            Hide();
            Report(exception);
        }
    }

    // Once per host frame: clears the prompt when the ownership says the drive has ended.
    internal static void Pump()
    {
        // This must run once per frame. The ownership compares frame numbers to tell when the
        // drive has stopped.
        if (Ownership.ShouldPump(Time.frameCount))
        {
            Hide();
        }
    }

    // Stops driving the HUD when the hold stops. The prompt is cleared only while the ownership
    // decides it is still ours; a prompt that another writer put up in the meantime is left
    // untouched and the ownership is simply released.
    internal static void Hide()
    {
        // Nothing has been claimed, so the shared HUD is left exactly as it is.
        if (!Ownership.Holding)
        {
            return;
        }

        try
        {
            InteractionGuiLayer layer = GuiManager.InteractionLayer;
            if (layer is null)
            {
                RetryCleanup("the interaction layer is not available");
                return;
            }

            ReadPromptText(layer, out string currentBuffer, out string currentHeader);
            switch (Ownership.Decide(currentBuffer, currentHeader, Time.frameCount,
                        out bool relaxedOwnWrite, out bool relaxedOwnReveal))
            {
                case PromptCleanupAction.None:
                    return;

                case PromptCleanupAction.Relinquish:
                    ReportRelinquish(currentBuffer, currentHeader);
                    Ownership.Release();
                    return;

                default: // Clear: the action mutates the owned state only
                    string ownedText = Ownership.OwnedText;
                    // The visibility flags are captured before the clear so the diagnostic can
                    // show them next to their values afterwards.
                    string promptVisibleBefore = ReadFlag(() => layer.InteractPromptVisible);
                    string timerVisibleBefore = ReadFlag(() => layer.TimerVisible);
                    layer.InteractPromptVisible = false;
                    layer.SetInteractPrompt(string.Empty, string.Empty, ePUIMessageStyle.Default);
                    ReportCleared(layer, ownedText, relaxedOwnWrite, relaxedOwnReveal,
                        promptVisibleBefore, timerVisibleBefore);
                    // Ownership is released only after a clear that did not throw. If the clear
                    // throws, the claim stays held, the catch counts the failure, and a later Hide
                    // tries again.
                    Ownership.Release();
                    return;
            }
        }
        catch (Exception exception)
        {
            RetryCleanup(exception.Message);
        }
    }

    // Cleanup could not be executed: let the ownership count the failure and surface the
    // abandonment ONCE (outside the report caps, which may already be spent).
    private static void RetryCleanup(string reason)
    {
        // The warning is written only when the ownership reports that it has given up, and at most
        // once.
        if (!Ownership.OnCleanupFailed(Time.frameCount) || _reportedAbandonedCleanup)
        {
            return;
        }

        _reportedAbandonedCleanup = true;
        if (Plugin.Logger is { } logger)
        {
            logger.LogWarning($"Gave up clearing the interaction prompt after {8} frames ({reason}); the shared HUD is left to vanilla from now on.");
        }
    }

    private static void ReportRelinquish(string currentBuffer, string currentHeader)
    {
        if (_relinquishReports < MaxRelinquishReports)
        {
            _relinquishReports++;
            Plugin.Diag($"prompt cleanup: decision=" +
                $"{PromptCleanupAction.Relinquish} owned='{Ownership.OwnedText}' current='{currentBuffer}' header='{currentHeader}' -> the prompt belongs to another writer, left untouched.");
        }
    }

    private static void ReportCleared(InteractionGuiLayer layer, string ownedText,
        bool relaxedOwnWrite, bool relaxedOwnReveal, string promptVisibleBefore, string timerVisibleBefore)
    {
        if (_clearedReports < MaxClearedReports)
        {
            _clearedReports++;
            Plugin.Diag($"prompt cleanup: decision={PromptCleanupAction.Clear} owned='{ownedText}' relaxedOwnWrite={relaxedOwnWrite} relaxedOwnReveal={relaxedOwnReveal} promptVisibleBefore={promptVisibleBefore} timerVisibleBefore={timerVisibleBefore} " +
                $"promptVisible={ReadFlag(() => layer.InteractPromptVisible)} timerVisible={ReadFlag(() => layer.TimerVisible)} timerAlpha={ReadTimerAlpha(layer)}");
        }
    }

    private static string ReadTimerAlpha(InteractionGuiLayer layer)
    {
        try
        {
            // Reading a field of the game object can throw. The exception type name is returned
            // instead, so building a diagnostic line never throws.
            return layer.m_timerAlpha.ToString("F2");
        }
        catch (Exception exception)
        {
            return $"<{exception.GetType().Name}>";
        }
    }

    private static string ReadFlag(Func<bool> read)
    {
        try
        {
            return read() ? "true" : "false";
        }
        catch (Exception exception)
        {
            return $"<{exception.GetType().Name}>";
        }
    }

    private static void ReadPromptText(InteractionGuiLayer layer, out string charBuffer, out string headerText)
    {
        charBuffer = null;
        headerText = null;
        // If the widget or its parts are missing, both outputs stay null, and Show treats that as
        // unreadable text.
        if (layer is not null && layer.m_interactPrompt != null)
        {
            PUI_InteractionPrompt prompt = layer.m_interactPrompt;
            charBuffer = prompt.m_charBuffer?.ToString();
            headerText = prompt.m_headerText == null ? null : prompt.m_headerText.text;
        }
    }

    private static string BuildMessage(string itemName)
    {
        string template = TextOrFallback(DropItemTextId);
        try
        {
            // A template without "{0}" gives the template alone. A malformed brace such as "Drop
            // {" throws and falls back to "Drop { X".
            return string.Format(template, itemName);
        }
        catch (FormatException)
        {
            return $"{template} {itemName}".Trim();
        }
    }

    private static string BuildButton(string buttonName)
    {
        string template = TextOrFallback(ButtonPromptTextId);
        try
        {
            return string.Format(template, buttonName);
        }
        catch (FormatException)
        {
            // In the button fallback the button name goes first, so "Hold" with "E" becomes "E
            // Hold".
            return $"{buttonName} {template}".Trim();
        }
    }

    private static string TextOrFallback(uint textId)
    {
        try
        {
            // An empty localized string counts as missing, so the message never ends up blank.
            string text = Text.Get(textId);
            if (!string.IsNullOrEmpty(text))
            {
                return text;
            }
        }
        catch (Exception)
        {
            // The pre-formats fall back to a raw template, never empty. The prompt still works with
            // it, so no pause starts and no failure is reported.
        }

        // The fallbacks still contain "{0}": the message becomes just the item name, and the
        // button becomes its name in brackets, such as "[E]".
        return textId == DropItemTextId ? "{0}" : "[{0}]";
    }

    // The write was fully performed but the widget refused to report the text back: the prompt
    // stays owned so it is still cleared when the hold ends, and the condition is visible once
    // instead of silently degrading the cleanup.
    private static void ReportUnreadableText()
    {
        if (!_reportedUnreadableText)
        {
            _reportedUnreadableText = true;
            if (Plugin.Logger is { } logger)
            {
                logger.LogWarning("The interaction prompt text could not be read back after writing it; the prompt stays owned and is still cleared when the hold ends.");
            }
        }
    }

    private static void Report(Exception exception)
    {
        // Every failure pushes the deadline 30 seconds further out, but only the first failure is
        // logged.
        _retryAt = Time.realtimeSinceStartup + RetrySeconds;
        if (!_reportedWriteFailure)
        {
            _reportedWriteFailure = true;
            if (Plugin.Logger is { } logger)
            {
                logger.LogError($"The vanilla interaction prompt is unavailable; the drop actions keep working without a progress bar: {exception}");
            }
        }
    }
}
