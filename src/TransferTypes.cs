namespace PaymentService
{
    /// <summary>
    /// The numbers in the summaries are hex, so "30" means 0x30, decimal 48. None is 0 and is the
    /// unset value despite being listed last.
    /// </summary>
    public enum TransferTypes
    {
        /// <summary>
        /// 30
        /// Purchase transaction.
        /// </summary>
        Purchase = 0x30,

        /// <summary>
        /// 31
        /// Return
        /// Refund transaction.
        /// </summary>
        Return = 0x31,

        /// <summary>
        /// 32
        /// Reversal
        /// </summary>
        Reversal = 0x32,

        /// <summary>
        /// 35
        /// Adjustment.
        /// </summary>
        Adjustment = 0x35,

        /// <summary>
        /// 40
        /// Force offline
        /// </summary>
        ForceOffline = 0x40,

        /// <summary>
        /// 0
        /// None
        /// </summary>
        None = 0,
    }
}
