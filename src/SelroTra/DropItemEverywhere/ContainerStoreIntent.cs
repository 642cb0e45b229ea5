/*
 * Records once per frame whether a key press began while an eligible store item was ready, and
 * combines that latched intent with the current target through DropPolicy to decide whether
 * vanilla stays suppressed. Observe must be called every frame, because a skipped frame clears the
 * latch.
 */
namespace SelroTra.DropItemEverywhere;

/// <summary>
/// Latched hold-press intent. Vanilla state must not override it mid-hold.
/// </summary>
sealed class ContainerStoreIntent
{
    private int _observedFrame = int.MinValue;
    private bool _keyHeldLastFrame;
    private bool _eligibleItemBeforePress;
    private bool _intentForCurrentHold;

    /// <summary>Return whether vanilla deposit/place should still be suppressed this frame.</summary>
    internal bool Observe(
        int frame,
        bool keyHeld,
        bool validDepositTarget,
        bool eligibleStoreItem,
        bool canAcceptStore = true,
        bool preserveLatchedHold = false,
        bool cooldownActive = false)
    {
        // A second call in the same frame skips the state update and only recomputes the return
        // value.
        if (frame != _observedFrame)
        {
            // Non-consecutive frames (e.g. frame 10 after frame 8) mean presses may have been
            // missed, so all hold state starts over.
            if (frame != _observedFrame + 1)
            {
                _keyHeldLastFrame = false;
                _intentForCurrentHold = false;
                _eligibleItemBeforePress = false;
            }

            if (keyHeld && !_keyHeldLastFrame)
            {
                // On the press edge, intent comes from the eligibility stored on the last released
                // frame, not from this frame's value.
                _intentForCurrentHold =
                    _eligibleItemBeforePress && canAcceptStore;
            }
            else if (!keyHeld)
            {
                _intentForCurrentHold = false;
                _eligibleItemBeforePress = eligibleStoreItem;
            }

            _keyHeldLastFrame = keyHeld;
            _observedFrame = frame;
        }

        if (!keyHeld)
        {
            return false;
        }

        return DropPolicy.ShouldHoldStoreSuppression(
            _intentForCurrentHold,
            validDepositTarget,
            preserveLatchedHold)
            || DropPolicy.ShouldSuppressDuringCooldown(
                cooldownActive,
                eligibleStoreItem,
                validDepositTarget);
    }

    internal void CancelCurrentHold()
    {
        _intentForCurrentHold = false;
    }

    internal void Reset()
    {
        _observedFrame = int.MinValue;
        _keyHeldLastFrame = false;
        _eligibleItemBeforePress = false;
        _intentForCurrentHold = false;
    }
}
