using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using OutsideServices;

namespace Soldevel.BackEnd.Tests.OutsideServices;

/// <summary>
/// The outside services' stand-in on the port the Development settings name, as the README starts
/// it beside the program; one already listening there is used as it is.
/// </summary>
public sealed class OutsideServicesStandIn : IAsyncLifetime
{
    private WebApplication? _app;

    public async Task InitializeAsync()
    {
        try
        {
            using var probe = new TcpClient();
            await probe.ConnectAsync("127.0.0.1", 5090);
            return;
        }
        catch (SocketException)
        {
        }
        _app = StandIn.Build([]);
        await _app.StartAsync();
    }

    public async Task DisposeAsync()
    {
        if (_app != null)
            await _app.DisposeAsync();
    }
}
