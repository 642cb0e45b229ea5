namespace SelroTra.DropItemEverywhere;

/// <summary>
/// Hold detection for the container-store gesture: one attempt per press, a cooldown after a
/// completed attempt, and a block until the key is released after an attempt ended inside a press.
/// </summary>
internal sealed class ContainerHoldState
{
    // A completed attempt gets this cooldown before detection is allowed to re-fire.
    internal const float AttemptCooldownSeconds = 0.75f;
    /// <summary>
    /// Summed frame times can fall a hair short of the duration, for example thirty steps of 1/60
    /// against 0.5, so completion allows this slack.
    /// </summary>
    private const float CompletedEpsilonSeconds = 0.0001f;

    private float _cooldown;          // > 0 right after an attempt was made

    internal float Cooldown => _cooldown;

    internal void Decay(float deltaTime)
    {
        if (_cooldown <= 0f) return;
        _cooldown -= deltaTime;
        if (_cooldown < 0f) _cooldown = 0f;
    }

    // ----------------------------- container-slot hold detection ----------------------

    private bool _blockedUntilRelease;
    private float _heldSeconds;

    internal bool Armed { get; private set; }
    internal bool FinishedInsidePress { get; private set; }
    internal bool ArmedThisFrame { get; private set; }
    internal float HeldSeconds => _heldSeconds;

    internal bool CanAcceptIntent => _cooldown <= 0f && (!Armed || !FinishedInsidePress);
    internal bool KeepFinishedPressSuppressed => Armed && FinishedInsidePress;

    /// <summary>
    /// Drives the gesture for one frame. Returns Complete once the configured duration was reached
    /// while the key was still held, Cancelled when the prompt goes away (release or no target),
    /// Charging while waiting, Finished while an ended attempt waits for release, Idle when nothing
    /// happens.
    /// </summary>
    internal ContainerGestureStep Step(bool pressOwnsStore, bool keyHeld, bool hasTarget, float durationSeconds, float deltaTime)
    {
        ArmedThisFrame = false;
        // Releasing the key lifts the release block at once, even on a frame that then does
        // nothing else.
        if (!keyHeld) _blockedUntilRelease = false;
        if (!pressOwnsStore)
        {
            // Announce a cancel only once per press: the attempt is over after that.
            var hadChargedPrompt = Armed && !FinishedInsidePress;
            // Ending while the key is still held blocks re-arming until release, so one press
            // never starts a second attempt.
            if (Armed || FinishedInsidePress) End(keyHeld);
            return hadChargedPrompt ? ContainerGestureStep.Cancelled : ContainerGestureStep.Idle;
        }
        if (!Armed)
        {
            if (_blockedUntilRelease || _cooldown > 0f) return ContainerGestureStep.Idle;
            Armed = true;
            ArmedThisFrame = true;
            FinishedInsidePress = false;
            _heldSeconds = 0f;
        }
        else if (FinishedInsidePress)
        {
            return ContainerGestureStep.Finished;   // attempt already ended; waiting for release
        }
        if (!hasTarget)
        {
            // Losing the hold target during the charge is reported as Cancelled exactly once.
            var firstFrame = !FinishedInsidePress;
            FinishedInsidePress = true;
            _blockedUntilRelease = keyHeld;
            return firstFrame ? ContainerGestureStep.Cancelled : ContainerGestureStep.Finished;
        }
        // Time accrues only while the key is down, and completion also needs the key down on that
        // same frame.
        if (keyHeld) _heldSeconds += deltaTime;
        if (_heldSeconds + CompletedEpsilonSeconds < durationSeconds) return ContainerGestureStep.Charging;
        if (!keyHeld) return ContainerGestureStep.Charging;

        FinishedInsidePress = true;
        // Only a completed attempt starts the cooldown; cancels do not.
        _cooldown = AttemptCooldownSeconds;
        return ContainerGestureStep.Complete;
    }

    /// <summary>
    /// Leaves the cooldown running and does not wait for a release.
    /// </summary>
    internal void Reset() => End(false);

    private void End(bool blockUntilRelease)
    {
        Armed = false;
        FinishedInsidePress = false;
        ArmedThisFrame = false;
        _heldSeconds = 0f;
        _blockedUntilRelease = blockUntilRelease;
    }
}

internal enum ContainerGestureStep
{
    Idle,
    Charging,
    Complete,
    Cancelled,
    Finished
}
