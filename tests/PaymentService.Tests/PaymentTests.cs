using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace PaymentService.Tests
{
    [Collection("stand-ins")]
    public class PaymentTests
    {
        private readonly StandIns standIns;

        public PaymentTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        /// <summary>
        /// Queues the line, runs one poll and returns the Status posted for its TransactionID.
        /// </summary>
        private async Task<string> Run(PaymentProcessing processing, string endpoint, string line)
        {
            standIns.Queue(endpoint, line);
            await PaymentRequest.ProcessRequest(processing, $"{StandIns.Server}/{endpoint}");
            // The TransactionID is the second semicolon field, so "PURCHASE;202;5000;" gives
            // "202". A line with no ';' would throw here, so such lines are queued directly
            // instead of through Run.
            string id = line.Split(';')[1];
            // The trailing space stops "TransactionID=20" from matching "TransactionID=201", and
            // LastOrDefault picks the newest record if an id repeats.
            string record = standIns.Records().LastOrDefault(l => l.StartsWith(endpoint) && l.Contains($"TransactionID={id} "));
            // Takes the text after the last '=', so "...TransactionID=202 Status=1" gives "1". It
            // returns null when no record matched.
            return record?.Split('=').Last();
        }

        [Fact]
        public async Task Transfers_PostTheTerminalsAnswer()
        {
            var processing = new PaymentProcessing("");
            // A reversal before any purchase is expected to be refused, while the one at 204,
            // after purchase 202, is expected to succeed.
            Assert.Equal("0", await Run(processing, "bankrequest.php", "REVERSAL;201;5000;"));
            Assert.Equal("1", await Run(processing, "bankrequest.php", "PURCHASE;202;5000;"));
            Assert.Equal("1", await Run(processing, "bankrequest.php", "REFUND;203;2000;"));
            Assert.Equal("1", await Run(processing, "bankrequest.php", "REVERSAL;204;5000;"));
            Assert.Equal("0", await Run(processing, "bankrequest.php", "PURCHASE;205;0;"));
        }

        [Fact]
        public async Task UnreadableLines_AreAnsweredWithError()
        {
            var processing = new PaymentProcessing("");
            Assert.Equal("255", await Run(processing, "bankrequest.php", "PURCHASE;211;abc;"));
            Assert.Equal("255", await Run(processing, "bankrequest.php", "TIP;212;100;"));
            Assert.Equal("255", await Run(processing, "bankadminrequest.php", "ADMIN;213;0;"));
            // An unsplittable line must be dropped without any posted answer, so the record count
            // has to stay the same.
            int before = standIns.Records().Length;
            standIns.Queue("bankrequest.php", "PURCHASE");
            await PaymentRequest.ProcessRequest(processing, StandIns.Server + "/bankrequest.php");
            Assert.Equal(before, standIns.Records().Length);
        }

        [Fact]
        public async Task Admin_RunsFunctionsAndReconnects()
        {
            var processing = new PaymentProcessing("");
            Assert.Equal("1", await Run(processing, "bankadminrequest.php", "ADMIN;221;0;XREPORT"));
            // After Stop, purchases are expected to get "255" until an ADMIN RECONNECT line brings
            // the terminal back.
            processing.Stop();
            Assert.False(processing.CanAcceptTransactions);
            Assert.Equal("255", await Run(processing, "bankrequest.php", "PURCHASE;222;100;"));
            Assert.Equal("1", await Run(processing, "bankadminrequest.php", "ADMIN;223;0;RECONNECT"));
            Assert.Equal("1", await Run(processing, "bankrequest.php", "PURCHASE;224;100;"));
        }
    }
}
