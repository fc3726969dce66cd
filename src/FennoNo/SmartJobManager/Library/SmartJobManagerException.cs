/*
 * The base exception for this library. It provides the standard constructor set, including the
 * protected one used when a serialized instance is rebuilt.
 */
using System;
using System.Runtime.Serialization;

namespace FennoNo.SmartJobManager.Library
{
  [Serializable]
  public class SmartJobManagerException : Exception
  {

    public SmartJobManagerException() {
            
    }

    public SmartJobManagerException(string message) : base(message) {
            
    }

    public SmartJobManagerException(string message, Exception innerException) : base(message, innerException) {
            
    }

    protected SmartJobManagerException(SerializationInfo info, StreamingContext context) : base(info, context) {
            
    }

  }
}
