using System.Collections.Generic;
namespace FennoNo.SmartJobManager.Library.ServerSelection { public interface IServerSelectionService { IReadOnlyList<ServerInfo> Servers { get; } void Initialize(string serverConfigCsvFile); ServerInfo SelectServer(string[] ipAddresses); } }
