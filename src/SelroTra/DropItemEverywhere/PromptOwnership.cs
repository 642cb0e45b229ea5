namespace SelroTra.DropItemEverywhere
{
    /// <summary>
    /// Tracks whether this add-on currently owns the shared interaction prompt, what it wrote
    /// there, and when to give it back.
    /// </summary>
    internal sealed class PromptOwnership
    {
        internal bool Holding => _holding;

        /// <summary>
        /// Cleanups counted as failed since the hold was claimed.
        /// </summary>
        internal int ClearAttempts => _clearAttempts;

        /// <summary>
        /// The content this hold claimed the prompt for. The cleanup reads
        /// against it with <see cref="DropPolicy.DecidePromptCleanup"/>.
        /// </summary>
        internal string OwnedText => _ownedText!;

        /// <summary>
        /// Each claim restarts the failure count, so failures from an earlier hold never carry
        /// over.
        /// </summary>
        internal void Claim(string ownedText)
        {
            _holding = true;
            _clearAttempts = 0;
            _lastAttemptFrame = int.MinValue;
            _ownedText = ownedText;

            // A claim is not the end of a draw, so a frame that merely coincided
            // with one cannot pose as our own write.
            _writtenFrame = -1;
        }

        /// <summary>
        /// Records the frame in which our own text was drawn.
        /// </summary>
        internal void MarkWritten(int frame)
        {
            _writtenFrame = frame;
        }

        /// <summary>
        /// Whether the pump should act this frame. It skips the single frame
        /// the draw itself just wrote in, because reading it back there would
        /// relinquish to our own text.
        /// </summary>
        internal bool ShouldPump(int frame)
        {
            // Nothing runs after Release. In the draw's own frame the read would be our own text.
            return _holding && _writtenFrame != frame;
        }

        internal PromptCleanupAction Decide(string currentBuffer, string currentHeader, int frame,
            out bool relaxedOwnWrite, out bool relaxedOwnReveal)
        {
            relaxedOwnWrite = false;
            relaxedOwnReveal = false;
            if (!_holding)
            {
                return PromptCleanupAction.None;
            }

            // Order matters. A policy Clear wins, then a reveal of our text, and only then the
            // frame test, which can relinquish.
            if (DropPolicy.DecidePromptCleanup(_ownedText, currentBuffer, currentHeader) ==
                DropPolicy.PromptCleanup.Clear)
            {
                return PromptCleanupAction.Clear;
            }

            // Our own wording came back through either text field, so the
            // prompt is still ours to clear.
            if (DropPolicy.IsOwnPromptReveal(_ownedText, currentBuffer) ||
                DropPolicy.IsOwnPromptReveal(_ownedText, currentHeader))
            {
                relaxedOwnReveal = true;
                return PromptCleanupAction.Clear;
            }

            // Only in the frame of our own write is an unrecognised read taken
            // as ours; in any other frame the game wrote over the prompt.
            if (_writtenFrame != frame)
            {
                return PromptCleanupAction.Relinquish;
            }

            relaxedOwnWrite = true;
            return PromptCleanupAction.Clear;
        }

        internal void Release()
        {
            _holding = false;
            _clearAttempts = 0;
            _lastAttemptFrame = int.MinValue;
            _ownedText = null;
            _writtenFrame = -1;
        }

        /// <summary>
        /// Counts one cleanup that could not be confirmed, returning true when
        /// the hold should now be given up rather than kept forever. A second
        /// attempt in the same frame counts once, not twice.
        /// </summary>
        internal bool OnCleanupFailed(int frame)
        {
            // Counting per distinct frame means MaxClearAttempts is eight separate frames, not
            // eight calls.
            if (frame == _lastAttemptFrame)
            {
                return false;
            }

            _lastAttemptFrame = frame;
            _clearAttempts++;
            if (!DropPolicy.ShouldAbandonPromptCleanup(_clearAttempts, MaxClearAttempts))
            {
                return false;
            }

            Release();
            return true;
        }

        /// <summary>
        /// How many failed cleanups a hold survives before it is released.
        /// </summary>
        internal const int MaxClearAttempts = 8;

        private bool _holding;
        private int _clearAttempts;
        private string? _ownedText;

        /// <summary>
        /// -1 means no write since the last Claim or Release.
        /// </summary>
        private int _writtenFrame = -1;
        /// <summary>
        /// int.MinValue as the sentinel lets a failure in frame 0 still count.
        /// </summary>
        private int _lastAttemptFrame = int.MinValue;
    }
}
