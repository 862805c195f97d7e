using System.Net;
using System.Text.Json;

namespace Soldevel.BackEnd.Infrastructures.Mcp;

/// <summary>
/// The IPs allowed to call MCP (AppConfig ContentStore.McpAllowedIps): a JSON array or a list
/// split by commas, semicolons or lines, each an address or a CIDR range. Entries that do not read
/// are kept in <see cref="Invalid"/>. With no entries only this machine (loopback) is allowed.
/// </summary>
public sealed class McpIpAllowlist
{
    private readonly List<IPNetwork> _networks = new();
    private readonly List<string> _invalid = new();

    public McpIpAllowlist(string? config)
    {
        foreach (var entry in Entries(config))
        {
            var text = entry.Trim();
            if (text.Length == 0) continue;
            if (IPNetwork.TryParse(text, out var network))
                _networks.Add(network);
            else if (IPAddress.TryParse(text, out var address))
                _networks.Add(new IPNetwork(address, address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128));
            else
                _invalid.Add(text);
        }
    }

    /// <summary>Number of rules read.</summary>
    public int Count => _networks.Count;

    /// <summary>Entries that are neither an address nor a range.</summary>
    public IReadOnlyList<string> Invalid => _invalid;

    public bool IsAllowed(IPAddress? ip)
    {
        if (ip == null) return false;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (_networks.Count == 0) return IPAddress.IsLoopback(ip);
        return _networks.Any(n => n.Contains(ip));
    }

    private static IEnumerable<string> Entries(string? config)
    {
        if (string.IsNullOrWhiteSpace(config)) return [];
        var text = config.Trim();
        if (text.StartsWith('['))
        {
            try
            {
                return JsonSerializer.Deserialize<List<string>>(text) ?? [];
            }
            catch (JsonException)
            {
                return [text];
            }
        }
        return text.Split([',', ';', '\n', '\r', ' '], StringSplitOptions.RemoveEmptyEntries);
    }
}
