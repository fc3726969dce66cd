/*
 * Serializable notification description: a title and body with separate parameter arrays, a
 * destination user, a timeout, an interactive flag and yes/cancel button labels.
 */
using System;

namespace VELRENIA.Common
{
    [Serializable]
    public class Notification
    {
        public string Title { get; set; }
        /// <summary>
        /// Parameter arrays start empty instead of null.
        /// </summary>
        public string[] Titleparam { get; set; } = new string[0];
        public string Body { get; set; }
        public string[] Bodyparam { get; set; } = new string[0];
        public string DestinationUser { get; set; }
        public int Timeout { get; set; }
        public bool UserInteractive { get; set; }
        public string YesButtonText { get; set; }
        public string CancelButtonText { get; set; }
    }
}
