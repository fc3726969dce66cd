/*
 * An API error that can carry the HTTP status and an optional parsed error response. Only the
 * three-argument constructor sets these two properties. The other constructors leave StatusCode at
 * its default of 0 and ErrorResponse at null.
 */
using FennoNo.SmartJobManager.Library.ApiModels;

using System;
using System.Net;
using System.Runtime.Serialization;

namespace FennoNo.SmartJobManager.Library
{
  [Serializable]
  public class SmartJobManagerApiException : SmartJobManagerException
  {
    public HttpStatusCode StatusCode { get; set; }

    public ErrorResponse ErrorResponse { get; set; }

    public SmartJobManagerApiException(string message, HttpStatusCode status, ErrorResponse errorResponse = null) : base(message) {
      StatusCode = status;
      ErrorResponse = errorResponse;
    }

    public SmartJobManagerApiException() {

    }

    public SmartJobManagerApiException(string message) : base(message) {

    }

    public SmartJobManagerApiException(string message, Exception innerException) : base(message, innerException) {

    }

    protected SmartJobManagerApiException(SerializationInfo info, StreamingContext context) : base(info, context) {

    }
  }
}
