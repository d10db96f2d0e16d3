using System;

namespace Plugin.App.Models.Client;

/// <summary>
/// Plugin settings: the server host name, the message bus address, port and credentials, and the
/// sale point, terminal group and terminal Ids.
/// </summary>
public class PluginConfiguration
{
    public string HostName { get; set; }

    public string MessageBusAddress { get; set; }
    public int MessageBusPort { get; set; }
    public string MessageBusLogin { get; set; }
    public string MessageBusPassword { get; set; }

    public Guid SalePointId { get; set; }

    public Guid TerminalGroupId { get; set; }

    public Guid TerminalId { get; set; }
}
