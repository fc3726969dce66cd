namespace VELRENIA.Common.InterprocessMessages
{

    /// <summary>
    /// A response to a notification
    /// </summary>
    [System.Serializable]
    public class NotificationResult
    {
        public readonly bool Result;

        public NotificationResult(bool result)
        {
            Result = result;
        }
    }
}
