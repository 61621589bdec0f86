/*
 * Callback signature taking a string plus a variable-length object argument list.
 */
namespace PaymentService
{
    public delegate void LogAction(string s, params object[] args);
}
