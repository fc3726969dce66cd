/*
 * Message carrying one Notification to show; its readonly field is set only through the
 * constructor.
 */
using System;

namespace VELRENIA.Common.InterprocessMessages
{
    [Serializable]
    public class ShowNotification
    {
        public readonly Notification Notification;

        public ShowNotification(Notification notification)
        {
            this.Notification = notification;
        }
    }
}
