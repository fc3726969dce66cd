namespace VELRENIA.Common.Settings
{
    public enum ServerSourceType
    {
        /// <summary>
        /// Server addresses are from fixed user input.
        /// </summary>
        Fixed=0,
        /// <summary>
        /// Server addresses are from central server with csv backup.
        /// </summary>
        CentralServer=1,
        /// <summary>
        /// Server addresses are from csv file.
        /// </summary>
        CsvFile=2,
    }

}
