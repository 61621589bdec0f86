/*
 * Administrative operations numbered 0 to 7 by declaration order, so reordering renumbers them.
 */
namespace PaymentService
{
    public enum PaymentAdminActions
    {
        XREPORT,
        ZREPORT,
        BALANCE,
        CANCEL,
        RECONCILE,
        RECONNECT,
        SOFTWARE,
        DATASET,
    }
}
