using System;

namespace VELRENIA.Common.InterprocessMessages
{

    /// <summary>
    /// Message asking to show the fallback notification window
    /// </summary>
    [Serializable]
    public class ShowFallbackNotificationWindow
    {
        public FallbackWindowMessage FallBackWindowMessage;

        public ShowFallbackNotificationWindow()
        {
        }

        public ShowFallbackNotificationWindow(FallbackWindowMessage message)
        {
            FallBackWindowMessage = message;
        }
    }

}
