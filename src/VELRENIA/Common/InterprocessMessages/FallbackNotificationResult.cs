/*
 * Reply message carrying a result code from the fallback window, plus an optional printer address
 * that stays null unless the sender supplies one.
 */
namespace VELRENIA.Common.InterprocessMessages
{

    /// <summary>
    /// A response to a notification
    /// </summary>
    [System.Serializable]
    public class FallbackNotificationResult
    {
        public readonly FallbackWindowMessageResultCode Result;
        public readonly string PrinterAddress;


        public FallbackNotificationResult(FallbackWindowMessageResultCode result, string printerAddress = null)
        {
            Result = result;
            PrinterAddress = printerAddress;
        }
    }
}
