namespace PaymentService
{
    /// <summary>
    /// Only 0, 1, 3 and 0x63 (99) are defined, so casting 2 gives an unnamed value.
    /// </summary>
    public enum LocalModeResultCodes
    {
        /// <summary>
        /// Financial transaction successful.
        /// Sent after complete response has been successfully transmitted
        /// to the host.
        /// </summary>
        FinancialTransactionOK = 0,

        /// <summary>
        /// Administrative transaction successful.
        /// Sent after complete response has been successfully transmitted
        /// to the host.
        /// </summary>
        AdministrativeTransactionOK = 1,

        /// <summary>
        /// Loyalty Transaction Successful.
        /// A loyalty transaction has been successfully performed.TransIdentifier=03
        /// </summary>
        LoyaltyTransaction = 3,

        /// <summary>
        /// 0x63 is decimal 99.
        /// </summary>
        UnknownResult = 0x63,

    }
}
