// Plain stand-in for the card terminal, a device that can't be had here. It knows only what
// PaymentService's PaymentProcessing calls and answers raw result and accumulator codes.
using System;
using System.Linq;

namespace PaymentTerminal
{
    public class Terminal
    {
        const int Purchase = 0x30, Return = 0x31, Reversal = 0x32;
        const int FinancialOK = 0, AdministrativeOK = 1, UnknownResult = 0x63;
        const int StandardUpdate = 0x20, NoUpdate = 0x30;
        static readonly int[] AdminFunctions = { 12592, 12594, 12597, 12598, 12599, 12606, 12607 };

        int approvedPurchases;

        public bool IsOpen { get; private set; }

        /// <summary>
        /// Opens the terminal; "" is its default connection.
        /// </summary>
        public Terminal(string connection)
        {
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
        }

        /// <summary>
        /// Approves a purchase or refund of a positive amount, and a reversal while an approved
        /// purchase is left to reverse.
        /// </summary>
        public (int result, int accumulator) Transfer(int transferType, long amount)
        {
            CheckOpen();
            bool approved = transferType == Reversal ? approvedPurchases > 0
                : (transferType == Purchase || transferType == Return) && amount > 0;
            if (!approved)
                return (UnknownResult, NoUpdate);
            if (transferType == Purchase)
                approvedPurchases++;
            else if (transferType == Reversal)
                approvedPurchases--;
            return (FinancialOK, StandardUpdate);
        }

        public (int result, int accumulator) Administration(int function)
        {
            CheckOpen();
            return AdminFunctions.Contains(function) ? (AdministrativeOK, NoUpdate) : (UnknownResult, NoUpdate);
        }

        void CheckOpen()
        {
            if (!IsOpen)
                throw new InvalidOperationException("The terminal is closed.");
        }
    }
}
