/*
 * Plain settings struct with the server source type, print and central server endpoints, CSV file,
 * LPR port and security flags.
 */
namespace VELRENIA.Common.Settings
{
    public struct ServerConfig
    {
        public ServerSourceType ServerSourceType;

        public string PrintServerAddress;
        public int PrintServerPort;

        public string CentralServerAddress;
        public int CentralServerPort;

        public string CsvFile;

        public int LprPort;

        public bool SecurePrinting;

        public bool ValidateCertificate;
    }
}
