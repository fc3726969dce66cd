namespace VELRENIA.Common.Fallback
{
    public enum FallbackMode
    {
        /// <summary>
        /// Last configured printer
        /// </summary>
        DefaultPrinterAddress,

        /// <summary>
        /// Last N used printers. N is configurable.
        /// </summary>
        LastNUsedPrinters,

        /// <summary>
        /// A textbox where user could add some custom printer.
        /// </summary>
        PrinterTextBoxAddress
    }
}
