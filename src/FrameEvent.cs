/*
 * Event handler signature that passes the sender and a FrameEventArgs payload.
 */
namespace PaymentService
{
    public delegate void FrameEvent(object sender, FrameEventArgs eventArgs);
}
