/*
 * Defines the exception raised for UDP connection failures, with the usual constructor set,
 * including the serialization constructor that a [Serializable] exception needs.
 */
using System;
using System.Runtime.Serialization;

namespace FennoNo.SmartJobManager.Library.UdpCaller
{
    [Serializable]
    public class UdpConnectionException : Exception
    {
        public UdpConnectionException() : base()
        {
        }

        public UdpConnectionException(string message) : base(message)
        {
        }

        public UdpConnectionException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected UdpConnectionException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
