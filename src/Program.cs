/*
 * Runs the service as a console process: the terminal ID defaults to int.MaxValue, then OnStart
 * runs and the thread sleeps forever.
 */
using System.ServiceProcess;
using System.Threading;

namespace PaymentService
{
    static class Program
    {
        static void Main()
        {
            PaymentRequest.TerminalID = int.MaxValue;
            PollingService service = new PollingService();
            service.ManualStart();
            while (true)
                Thread.Sleep(5000);
        }
    }
}
