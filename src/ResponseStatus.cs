/*
 * Byte-backed status where Failure is 0, Success is 1 and Error is 0xFF (255).
 */
namespace PaymentService
{
    public enum ResponseStatus : byte
    {
        Failure = 0,
        Success = 1,
        Error = 0xFF,
    }
}
