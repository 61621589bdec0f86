using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace PaymentService
{
    /// <summary>
    /// One payment or admin request of the server: Command;TransactionID;Amount;AdminAction, in
    /// RequestElements order. The static members poll the server and post the results.
    /// </summary>
    public class PaymentRequest
    {
        public static HttpClient client = new HttpClient();

        public static int? TerminalID { get; set; }

        public PaymentActions Command { get; set; }

        public string TransactionID { get; set; }

        /// <summary>
        /// In minor units, e.g. 5000 is 50.00.
        /// </summary>
        public long Amount { get; set; }

        /// <summary>
        /// Set only for ADMIN.
        /// </summary>
        public PaymentAdminActions? AdminAction { get; set; }

        /// <summary>
        /// Reads the request line. The TransactionID is kept even when the rest can't be read, so
        /// that the request can be answered with Error.
        /// </summary>
        public (bool success, string message) SetRequestData(string data)
        {
            string[] elements = data.Trim().Split(';');
            if (elements.Length < 3)
                return (false, $"Expected at least 3 elements, got {elements.Length}.");
            TransactionID = elements[(int)RequestElements.TransactionID];
            if (!Enum.TryParse(elements[(int)RequestElements.Command], out PaymentActions command))
                return (false, "Unknown command.");
            if (!long.TryParse(elements[(int)RequestElements.Amount], out long amount))
                return (false, "Amount is not a number.");
            Command = command;
            Amount = amount;
            if (command != PaymentActions.ADMIN)
                return (true, "");
            if (elements.Length <= (int)RequestElements.AdminAction || !Enum.TryParse(elements[(int)RequestElements.AdminAction], out PaymentAdminActions action))
                return (false, "Admin action missing or unknown.");
            AdminAction = action;
            return (true, "");
        }

        /// <summary>
        /// Polls the url once. An empty answer means nothing waits; otherwise the request is run and
        /// its status is posted back to the same url.
        /// </summary>
        public static async Task ProcessRequest(PaymentProcessing processing, string url)
        {
            string res;
            try
            {
                HttpResponseMessage response = await client.PostAsync(url, TerminalForm());
                if (!response.IsSuccessStatusCode)
                    return;
                res = await response.Content.ReadAsStringAsync();
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                PollingService.Write2Log("Failed to get response from server. Message: {0}", e.Message);
                return;
            }
            if (string.IsNullOrWhiteSpace(res))
                return;
            PollingService.Write2Log("Request received: {0}", res.Trim());
            PaymentRequest req = new PaymentRequest();
            var (success, msg) = req.SetRequestData(res);
            ResponseStatus status;
            if (success)
                status = processing.Process(req);
            else
            {
                PollingService.Write2Log("Cannot read request: {0}", msg);
                if (string.IsNullOrEmpty(req.TransactionID))
                    return;
                status = ResponseStatus.Error;
            }
            PollingService.Write2Log("Transaction {0} ended with {1}.", req.TransactionID, status);
            var content = TerminalForm(
                new KeyValuePair<string, string>("TransactionID", req.TransactionID),
                new KeyValuePair<string, string>("Status", ((byte)status).ToString()));
            try
            {
                (await client.PostAsync(url, content)).EnsureSuccessStatusCode();
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                PollingService.Write2Log("Failed to post result of transaction {0}. Message: {1}", req.TransactionID, e.Message);
            }
        }

        private static FormUrlEncodedContent TerminalForm(params KeyValuePair<string, string>[] fields)
        {
            var values = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("terminal_id", TerminalID.ToString()) };
            values.AddRange(fields);
            return new FormUrlEncodedContent(values);
        }
    }
}
