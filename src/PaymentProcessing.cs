/*
 * Turns server requests into calls on the card terminal and its raw result codes into a
 * ResponseStatus. Process first handles RECONNECT, which swaps in a new Terminal on the stored
 * connection. It then refuses other work while the terminal is not open, and sends ADMIN to
 * Administration through Functions and every other command to Transfer through Transfers. Any
 * exception inside Process, including a key missing from either map, is logged and gives Error, so
 * Failure always means the terminal answered with codes other than the expected ones.
 */
using System;
using System.Collections.Generic;
using PaymentTerminal;

namespace PaymentService
{
    /// <summary>
    /// Runs payment transfers and admin functions on the card terminal.
    /// </summary>
    public class PaymentProcessing
    {
        /// <summary>
        /// ADMIN has no key here because Process sends it to Administration before this map is
        /// read; a command missing here raises KeyNotFoundException, which ends in Error.
        /// </summary>
        private static readonly Dictionary<PaymentActions, TransferTypes> Transfers = new Dictionary<PaymentActions, TransferTypes>
        {
            { PaymentActions.PURCHASE, TransferTypes.Purchase },
            { PaymentActions.REFUND, TransferTypes.Return },
            { PaymentActions.REVERSAL, TransferTypes.Reversal },
        };

        /// <summary>
        /// RECONNECT has no key here because Process handles it before this lookup.
        /// </summary>
        private static readonly Dictionary<PaymentAdminActions, AdminFunctions> Functions = new Dictionary<PaymentAdminActions, AdminFunctions>
        {
            { PaymentAdminActions.XREPORT, AdminFunctions.XReport },
            { PaymentAdminActions.ZREPORT, AdminFunctions.ZReport },
            { PaymentAdminActions.BALANCE, AdminFunctions.Balance },
            { PaymentAdminActions.CANCEL, AdminFunctions.Cancellation },
            { PaymentAdminActions.RECONCILE, AdminFunctions.Reconciliation },
            { PaymentAdminActions.SOFTWARE, AdminFunctions.Software },
            { PaymentAdminActions.DATASET, AdminFunctions.Dataset },
        };

        /// <summary>
        /// Kept so that Reconnect can open a new Terminal on the same connection.
        /// </summary>
        private readonly string Connection;

        private Terminal terminal;

        /// <summary>
        /// Read from the current terminal, so it follows the new one after Reconnect.
        /// </summary>
        public bool CanAcceptTransactions => terminal.IsOpen;

        /// <summary>
        /// Opens the terminal on the connection; "" is the terminal's default.
        /// </summary>
        public PaymentProcessing(string connection)
        {
            Connection = connection;
            terminal = new Terminal(connection);
        }

        public void Stop()
        {
            terminal.Close();
        }

        /// <summary>
        /// Runs one request. A terminal that can't accept transactions or fails gives Error.
        /// </summary>
        public ResponseStatus Process(PaymentRequest request)
        {
            try
            {
                // Checked before CanAcceptTransactions so that a closed terminal can still be
                // reopened.
                if (request.AdminAction == PaymentAdminActions.RECONNECT)
                    return Reconnect();
                if (!CanAcceptTransactions)
                {
                    PollingService.Write2Log("No terminal connected, cannot process transaction {0}.", request.TransactionID);
                    return ResponseStatus.Error;
                }
                if (request.Command == PaymentActions.ADMIN)
                {
                    // AdminAction.Value throws for an ADMIN request without an action, which also
                    // ends in Error; the accumulator code is not looked at for admin functions.
                    var (code, _) = terminal.Administration((int)Functions[request.AdminAction.Value]);
                    PollingService.Write2Log("Terminal answered {0}.", (LocalModeResultCodes)code);
                    return (LocalModeResultCodes)code == LocalModeResultCodes.AdministrativeTransactionOK ? ResponseStatus.Success : ResponseStatus.Failure;
                }
                var (result, update) = terminal.Transfer((int)Transfers[request.Command], request.Amount);
                PollingService.Write2Log("Terminal answered {0}, {1}.", (LocalModeResultCodes)result, (AccumulatorUpdateCodes)update);
                // For example FinancialTransactionOK with an update code other than StandardUpdate
                // or OfflineTransaction still gives Failure.
                bool updated = (AccumulatorUpdateCodes)update == AccumulatorUpdateCodes.StandardUpdate || (AccumulatorUpdateCodes)update == AccumulatorUpdateCodes.OfflineTransaction;
                return (LocalModeResultCodes)result == LocalModeResultCodes.FinancialTransactionOK && updated ? ResponseStatus.Success : ResponseStatus.Failure;
            }
            catch (Exception e)
            {
                PollingService.Write2Log("Terminal failed on transaction {0}: {1}", request.TransactionID, e.Message);
                return ResponseStatus.Error;
            }
        }

        /// <summary>
        /// RECONNECT has no admin function: it closes and reopens the terminal.
        /// </summary>
        private ResponseStatus Reconnect()
        {
            terminal.Close();
            terminal = new Terminal(Connection);
            PollingService.Write2Log("Terminal reconnected.");
            // A new terminal that does not open gives Error, not Failure.
            return CanAcceptTransactions ? ResponseStatus.Success : ResponseStatus.Error;
        }
    }
}
