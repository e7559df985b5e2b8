namespace ZalviLia.Updates
{
    /// <summary>How an install transaction ended.</summary>
    public enum SwapResult
    {
        /// <summary>Every instruction ran and the transaction is committed.</summary>
        Applied,
        /// <summary>The game was running, so nothing was touched.</summary>
        Deferred,
        /// <summary>The update failed before anything changed.</summary>
        Failed,
        /// <summary>The files are back as the journal recorded them, or nothing was pending.</summary>
        Restored,
        /// <summary>An interrupted transaction is still pending and must be recovered later.</summary>
        RecoveryRequired,
    }
}
