namespace PaymentService
{
    /// <summary>
    /// Values are two-byte hex pairs, e.g. 12592 is 0x3130 and 12594 is 0x3132; they are not
    /// consecutive.
    /// </summary>
    public enum AdminFunctions
    {
        /// <summary>
        /// 1 (0x31) - Initiates a merchant balance function.
        /// </summary>
        Reconciliation = 12592,

        /// <summary>
        /// Deletes a previously performed credit, debit, or void transaction.
        /// </summary>
        Cancellation = 12594,

        Balance = 12597,

        XReport = 12598,

        ZReport = 12599,

        //Software Download
        Software = 12606,
        //Dataset Update
        Dataset = 12607,

    }
}
