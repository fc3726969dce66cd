namespace VELRENIA.Common
{
    public enum DialogType
    {
        /// <summary>
        /// Present the dialog asking about last used printer
        /// </summary>
        LastUsedPrinters,

        /// <summary>
        /// Present the dialog asking about IP address
        /// </summary>
        PrinterIpAddressTextBox
    }
}
