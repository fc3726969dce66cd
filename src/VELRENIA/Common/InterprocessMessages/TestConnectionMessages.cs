/*
 * Request and response for a connection test. The request carries the server source type, print
 * and central server addresses and ports, a CSV file path and whether to verify the certificate;
 * the response returns one Status code.
 */
using System;
using VELRENIA.Common.Settings;

namespace VELRENIA.Common.InterprocessMessages
{
    /// <summary>
    /// A request to test the connection
    /// </summary>
    [Serializable]
    public class TestConnectionRequest
    {
        public readonly ServerSourceType ServerSourceType;
        public readonly string PrintServerAddress;
        public readonly int PrintServerPort;
        public readonly string CentralServerAddress;
        public readonly int CentralAddressPort;
        public readonly string CsvFile;
        public readonly bool VerifyCertificate;

        /// <summary>
        /// All request fields are readonly and set only here, so Json.NET must rebuild the object
        /// through this constructor by matching parameter names to the JSON keys.
        /// </summary>
        public TestConnectionRequest(
            ServerSourceType serverSourceType,
            string printServerAddress,
            int printServerPort,
            string centralServerAddress,
            int centralAddressPort,

            string csvFile,
            bool verifyCertificate)
        {
            ServerSourceType = serverSourceType;
            PrintServerAddress = printServerAddress;
            PrintServerPort = printServerPort;
            CentralServerAddress = centralServerAddress;
            CentralAddressPort = centralAddressPort;
            CsvFile = csvFile;
            VerifyCertificate = verifyCertificate;
        }
    }

    /// <summary>
    /// A response to a request to test the connection
    /// </summary>
    [System.Serializable]
    public class TestConnectionResponse
    {
        /// <summary>
        /// Status is nested, so other code refers to it as TestConnectionResponse.Status.
        /// </summary>
        public readonly Status Result;

        public TestConnectionResponse(Status result)
        {
            Result = result;
        }

        public enum Status
        {
            /// <summary>
            /// Ok is the first member, so it is also the default value 0 of any Status field.
            /// </summary>
            Ok,
            ConnectionTimeout,
            CertificateError,
            NoMatchFound,
            CentralServerUnavailable,
            PrintServerUnavailable,
            AccessDeniedToCsv,
            Unknown
        }

    }


}
