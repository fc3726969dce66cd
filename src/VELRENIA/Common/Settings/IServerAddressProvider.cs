using System;

namespace VELRENIA.Common.Settings
{
    /// <summary>
    /// Provides server addresses used for printing.
    /// The address can come from several sources.
    /// </summary>
    public interface IServerAddressProvider : IDisposable
    {
        /// <summary>
        /// Gets or sets the server info changed event.
        /// </summary>
        /// <value>The server info changed event.</value>
        EventHandler<ServerInfo> ServerInfoChanged { get; set; }

        /// <summary>
        /// Gets the server info.
        /// </summary>
        /// <value>The server info.</value>
        ServerInfo ServerInfo { get; }
    }
}
