/*
 * Serializable outcome codes of a fallback window, including a no-printers case.
 */
using System;

namespace VELRENIA.Common
{
    [Serializable]
    public enum FallbackWindowMessageResultCode
    {
        Ok,
        Canceled,
        NoPrintersAvailable
    }
}
