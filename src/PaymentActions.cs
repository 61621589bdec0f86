/*
 * Payment operation kinds, implicitly numbered 0 to 3 in declaration order.
 */
namespace PaymentService
{
    public enum PaymentActions
    {
        PURCHASE,
        REVERSAL,
        REFUND,
        ADMIN,
    }
}
