namespace PaymentService
{
    /// <summary>
    /// One answer of the plate admin endpoint: LockStatus;Command;Param, in PlateRequestElements
    /// order.
    /// </summary>
    public class PlateRequestItem
    {
        public int TerminalID { get; }

        public int LockStatus { get; set; }

        public string Command { get; set; }

        public int Param { get; set; }

        public PlateRequestItem(int terminalId)
        {
            TerminalID = terminalId;
        }

        /// <summary>
        /// Reads the answer. One that can't be read leaves the fields unset and says why.
        /// </summary>
        public (bool success, string message) SetRequestData(string data)
        {
            string[] elements = (data ?? "").Trim().Split(';');
            if (elements.Length < 3)
                return (false, $"Expected 3 elements, got {elements.Length}.");
            if (!int.TryParse(elements[(int)PlateRequestElements.LockStatus], out int lockStatus))
                return (false, "LockStatus is not a number.");
            if (!int.TryParse(elements[(int)PlateRequestElements.Param], out int param))
                return (false, "Param is not a number.");
            LockStatus = lockStatus;
            Command = elements[(int)PlateRequestElements.Command];
            Param = param;
            return (true, "");
        }
    }
}
