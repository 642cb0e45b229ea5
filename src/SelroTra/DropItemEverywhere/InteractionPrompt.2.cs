using System;
using BepInEx.Logging;
using TMPro;
using UnityEngine;

namespace SelroTra.DropItemEverywhere;

/// <summary>
/// Renders a drop progress bar through GTFO's own interaction prompt (<see cref="GuiManager.InteractionLayer"/>).
///
/// The HUD is shared with every other interaction, so the prompt's lifecycle is owned by
/// <see cref="PromptOwnership"/> rather than inferred from local state: we only clear a prompt whose current
/// text we wrote ourselves, and we keep a bounded number of clear attempts available so a prompt that survives
/// due to a transient read failure is re-cleared on later frames instead of becoming permanently orphaned.
///
/// All vanilla references stay confined here so one change of GTFO internals can be adapted in one place.
/// </summary>
internal static class InteractionPrompt
{
    /// <summary>
    /// Localization ids for the vanilla drop-item text and button-prompt formats; TextOrFallback
    /// uses these to pick a literal when lookup fails.
    /// </summary>
    private const uint DropItemTextId = 864;
    private const uint ButtonPromptTextId = 827;
    /// <summary>
    /// Length of the back-off window that Report sets after any failure, during which Show writes
    /// nothing.
    /// </summary>
    private const float RetrySeconds = 30f;
    private const int MaxClearedReports = 2;
    private const int MaxRelinquishReports = 5;

    /// <summary>
    /// Single owner record for the shared prompt; Show claims it, and Hide and Pump release it or
    /// leave it to another writer.
    /// </summary>
    private static readonly PromptOwnership Ownership = new();

    private static float _retryAt;
    private static bool _reportedWriteFailure;
    private static bool _reportedUnreadableText;
    private static bool _reportedAbandonedCleanup;
    private static int _clearedReports;
    private static int _relinquishReports;

    internal static void Show(string itemName, string buttonName, float fraction)
    {
        // Only an explicit false disables the bar, so a missing config entry still shows it.
        if (Plugin.ShowProgressBar is { Value: false })
        {
            return;
        }

        // Back off after a failure so a version-specific prompt change does not spam the log every frame.
        if (Time.realtimeSinceStartup < _retryAt)
        {
            return;
        }

        try
        {
            InteractionGuiLayer layer = GuiManager.InteractionLayer;

            string message = BuildMessage(itemName);
            string buttonPrompt = BuildButton(buttonName);

            // Claim before writing: if the write throws partway, the text is already on screen, so the prompt
            // must have an owner or it would stay visible with no retried cleanup.
            Ownership.Claim(message);
            layer.SetInteractPrompt(message, buttonPrompt, ePUIMessageStyle.Default);
            Ownership.MarkWritten(Time.frameCount);

            // Verify the write by reading the current text back. A successful write we cannot confirm keeps the
            // prompt owned and will still be cleared when the hold ends.
            ReadPromptText(layer, out string buffer, out string header);
            if (buffer == null && header == null)
            {
                ReportUnreadableText();
            }

            // The timer takes a 0..1 fraction, so 1.4 is drawn as 1 and -0.2 as 0.
            layer.SetTimer(Mathf.Clamp01(fraction));
            layer.InteractPromptVisible = true;
        }
        catch (Exception ex)
        {
            // Hide runs before Report so a half-written prompt is cleared while ownership is still
            // held.
            Hide();
            Report(ex);
        }
    }

    /// <summary>
    /// Called once per frame while a hold is active, after the hold's own input checks.
    /// </summary>
    internal static void Pump()
    {
        // Ownership decides per frame whether a clear is due, so Pump stays a no-op while Show
        // keeps refreshing the prompt.
        if (!Ownership.ShouldPump(Time.frameCount))
        {
            return;
        }

        Hide();
    }

    /// <summary>
    /// Clears the prompt only if we still own it and the HUD has not been reused by another interaction.
    /// </summary>
    internal static void Hide()
    {
        // Nothing claimed means the prompt belongs to vanilla or another interaction, so it is
        // never touched.
        if (!Ownership.Holding)
        {
            return;
        }

        try
        {
            InteractionGuiLayer layer = GuiManager.InteractionLayer;
            if (layer == null)
            {
                // A missing layer counts as a failed attempt, so the clear is retried on later
                // frames until the owner gives up.
                RetryCleanup("the interaction layer is not available");
                return;
            }

            ReadPromptText(layer, out string buffer, out string header);
            // Decide compares the on-screen text with the text we wrote; the relaxed flags report
            // when it matched by a looser rule and are only logged.
            PromptCleanupAction action = Ownership.Decide(buffer, header, Time.frameCount, out bool relaxedOwnWrite, out bool relaxedOwnReveal);

            if (action == PromptCleanupAction.None)
            {
                return;
            }

            if (action == PromptCleanupAction.Relinquish)
            {
                // Another writer replaced our text, so we drop ownership without clearing and
                // leave their prompt visible.
                ReportRelinquish(buffer, header);
                Ownership.Release();
                return;
            }

            string owned = Ownership.OwnedText;
            // Visibility is read before the clear so the diagnostic can show the before and after
            // state.
            string promptVisibleBefore = ReadFlag(() => layer.InteractPromptVisible);
            string timerVisibleBefore = ReadFlag(() => layer.TimerVisible);

            // Hide the widget, then restore the layer to its empty state.
            layer.InteractPromptVisible = false;
            // Empty strings put the layer back in its idle state so a later vanilla prompt does
            // not inherit our text.
            layer.SetInteractPrompt(string.Empty, string.Empty, ePUIMessageStyle.Default);
            ReportCleared(layer, owned, relaxedOwnWrite, relaxedOwnReveal, promptVisibleBefore, timerVisibleBefore);
            // Release happens only after a successful clear; if anything above throws, ownership
            // is kept and the catch schedules a retry.
            Ownership.Release();
        }
        catch (Exception ex)
        {
            RetryCleanup(ex.Message);
        }
    }

    private static void RetryCleanup(string reason)
    {
        // OnCleanupFailed returns true only once retries are exhausted, so earlier failures stay
        // silent and keep the prompt owned.
        if (!Ownership.OnCleanupFailed(Time.frameCount))
        {
            return;
        }

        if (_reportedAbandonedCleanup)
        {
            return;
        }

        _reportedAbandonedCleanup = true;
        Plugin.Logger?.LogWarning($"Gave up clearing the interaction prompt after {8} frames ({reason}); the shared HUD is left to vanilla from now on.");
    }

    private static void ReportRelinquish(string currentBuffer, string currentHeader)
    {
        // Bounded to five reports so repeated hand-overs to other writers cannot flood the log.
        if (_relinquishReports >= MaxRelinquishReports)
        {
            return;
        }

        _relinquishReports++;
        Plugin.Diag($"prompt cleanup: decision={PromptCleanupAction.Relinquish} owned='{Ownership.OwnedText}' current='{currentBuffer}' header='{currentHeader}' -> the prompt belongs to another writer, left untouched.");
    }

    private static void ReportCleared(InteractionGuiLayer layer, string ownedText, bool relaxedOwnWrite, bool relaxedOwnReveal, string promptVisibleBefore, string timerVisibleBefore)
    {
        // Proof of the clear path for support bundles, bounded so it cannot flood the log.
        if (_clearedReports >= MaxClearedReports)
        {
            return;
        }

        _clearedReports++;
        Plugin.Diag($"prompt cleanup: decision={PromptCleanupAction.Clear} owned='{ownedText}' relaxedOwnWrite={relaxedOwnWrite} relaxedOwnReveal={relaxedOwnReveal} promptVisibleBefore={promptVisibleBefore} timerVisibleBefore={timerVisibleBefore} promptVisible={ReadFlag(() => layer.InteractPromptVisible)} timerVisible={ReadFlag(() => layer.TimerVisible)} timerAlpha={ReadTimerAlpha(layer)}");
    }

    private static string ReadTimerAlpha(InteractionGuiLayer layer)
    {
        try
        {
            // A field read can throw on interop objects, so failures become the exception type
            // name rather than aborting the report.
            return layer.m_timerAlpha.ToString("F2");
        }
        catch (Exception ex)
        {
            return $"<{ex.GetType().Name}>";
        }
    }

    private static string ReadFlag(Func<bool> read)
    {
        try
        {
            // Reads are wrapped so one unreadable flag still lets the rest of the diagnostic line
            // be written.
            return read() ? "true" : "false";
        }
        catch (Exception ex)
        {
            return $"<{ex.GetType().Name}>";
        }
    }

    /// <summary>
    /// Reads the prompt's current text back for ownership checks. Each piece is null when it cannot be read.
    /// </summary>
    private static void ReadPromptText(InteractionGuiLayer layer, out string charBuffer, out string headerText)
    {
        charBuffer = null;
        headerText = null;

        // Nulls mean "unreadable", which Show and Decide treat differently from an empty prompt.
        if (layer == null || layer.m_interactPrompt == null)
        {
            return;
        }

        var prompt = layer.m_interactPrompt;
        charBuffer = prompt.m_charBuffer == null ? null : prompt.m_charBuffer.ToString();
        headerText = prompt.m_headerText == null ? null : prompt.m_headerText.text;
    }

    private static string BuildMessage(string itemName)
    {
        string format = TextOrFallback(DropItemTextId);
        try
        {
            return string.Format(format, itemName);
        }
        catch (FormatException)
        {
            // A localized string with bad braces would throw, so the text is joined plainly
            // instead; with an empty format this gives just the item name.
            return $"{format} {itemName}".Trim();
        }
    }

    private static string BuildButton(string buttonName)
    {
        string format = TextOrFallback(ButtonPromptTextId);
        try
        {
            return string.Format(format, buttonName);
        }
        catch (FormatException)
        {
            // The button name comes first in this fallback, matching the bracketed default.
            return $"{buttonName} {format}".Trim();
        }
    }

    /// <summary>
    /// The localized format string, falling back to a plain literal.
    /// </summary>
    private static string TextOrFallback(uint textId)
    {
        try
        {
            string text = Localization.Text.Get(textId);
            if (!string.IsNullOrEmpty(text))
            {
                return text;
            }
        }
        catch (Exception)
        {
            // The fallback below still works, so no pause starts and no failure is reported.
        }

        // Defaults are "{0}" for the drop text and "[{0}]" for the button, so "E" becomes "[E]".
        return textId != DropItemTextId ? "[{0}]" : "{0}";
    }

    private static void ReportUnreadableText()
    {
        if (_reportedUnreadableText)
        {
            return;
        }

        _reportedUnreadableText = true;
        Plugin.Logger?.LogWarning("The interaction prompt text could not be read back after writing it; the prompt stays owned and is still cleared when the hold ends.");
    }

    /// <summary>
    /// Logs the first failure loudly, then stays quiet. The prompt is cosmetic, so this never affects a drop;
    /// retrying is throttled so a persistent failure costs nothing.
    /// </summary>
    private static void Report(Exception exception)
    {
        // Every failure pushes the retry window forward, even after the first one has been logged.
        _retryAt = Time.realtimeSinceStartup + RetrySeconds;

        if (_reportedWriteFailure)
        {
            return;
        }

        _reportedWriteFailure = true;
        Plugin.Logger?.LogError("The vanilla interaction prompt is unavailable; the drop actions keep working without a progress bar: " + exception);
    }
}
