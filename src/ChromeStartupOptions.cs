using System;

namespace PaymentService
{
    /// <summary>
    /// Each option is one bit and options combine with |, e.g. FullScreen | Incognito is 5; the
    /// byte allows three more bits.
    /// </summary>
    [Flags]
    public enum ChromeStartupOptions : byte
    {
        /// <summary>
        /// Starts the browser in full screen mode.
        /// </summary>
        FullScreen = 1,
        /// <summary>
        /// Disables pinch gesture.
        /// </summary>
        DisablePinch = 2,
        /// <summary>
        /// Starts the browser in Incognito mode.
        /// </summary>
        Incognito = 4,
        /// <summary>
        /// Disables the default browser check on startup.
        /// </summary>
        NoDefaultBrowserCheck = 8,
        /// <summary>
        /// Disables the First Run modal dialog on startup.
        /// </summary>
        NoFirstRun = 0x10
    }
}
