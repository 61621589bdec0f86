/*
 * Accumulator update codes: update kinds start at 0x20, and NoUpdate uses 0x30.
 */
namespace PaymentService
{
    public enum AccumulatorUpdateCodes
    {
        StandardUpdate = 0x20,
        OfflineTransaction = 0x22,

        NoUpdate = 0x30,
    }
}
