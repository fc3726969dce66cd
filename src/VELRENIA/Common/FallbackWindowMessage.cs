/*
 * Serializable payload naming the dialog type and the job it concerns.
 */
using System;

namespace VELRENIA.Common
{
    [Serializable]
    public class FallbackWindowMessage
    {
        public DialogType DialogType { get; set; }
        public string JobName { get; set; }
    }
}
