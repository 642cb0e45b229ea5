namespace SelroTra.DropItemEverywhere;

/// <summary>
/// Decides when a config-file change should trigger a reload.
/// It compares file length and write timestamps, so one save causes at most one reload.
/// </summary>
sealed class ConfigReloadGate
{
    /// <summary>Interval that polling is allowed at most every 0.5 seconds.</summary>
    internal const float PollIntervalSeconds = 0.5f;

    /// <summary>
    /// Negative infinity makes the first IsPollDue call succeed whatever the clock reads.
    /// </summary>
    private float _nextPollAt = float.NegativeInfinity;
    private bool _hasAcceptedStamp;
    private long _length;
    private long _writeTicks;
    private bool _failureReported;

    /// <summary>Records the existing file at startup so that changes are detected from the next time.</summary>
    internal void Prime(bool fileExists, long length, long writeTicks)
    {
        Accept(fileExists, length, writeTicks);
    }

    /// <summary>Whether polling is allowed. It allows at most once per fixed interval even if called every frame.</summary>
    internal bool IsPollDue(float now)
    {
        if (now < _nextPollAt)
        {
            return false;
        }

        // The next poll is measured from this call, not from the old deadline: a call at 3.2 s
        // with 3.0 s due moves it to 3.7 s.
        _nextPollAt = now + PollIntervalSeconds;
        return true;
    }

    /// <summary>Whether the time stamp differs from the reloaded configuration.</summary>
    internal bool ShouldReload(bool fileExists, long length, long writeTicks)
    {
        if (!fileExists)
        {
            return false;
        }

        // With no accepted stamp, for example when the file was missing at Prime, any existing
        // file counts as changed.
        if (!_hasAcceptedStamp)
        {
            return true;
        }

        return length != _length || writeTicks != _writeTicks;
    }

    /// <summary>Accept the time stamp after successfully loading the configuration. Also reset the failure notification flag.</summary>
    internal void OnReloadSucceeded(bool fileExists, long length, long writeTicks)
    {
        Accept(fileExists, length, writeTicks);
        // Any later failure will be reported again after this success.
        _failureReported = false;
    }

    /// <summary>After a failed load, returns whether the error should be reported; it is reported only once until the next successful load.</summary>
    internal bool OnReloadFailed()
    {
        if (_failureReported)
        {
            return false;
        }

        _failureReported = true;
        return true;
    }

    private void Accept(bool fileExists, long length, long writeTicks)
    {
        // A missing file leaves no accepted stamp, so when it reappears it reloads even with the
        // same length and ticks.
        _hasAcceptedStamp = fileExists;
        _length = length;
        _writeTicks = writeTicks;
    }
}
