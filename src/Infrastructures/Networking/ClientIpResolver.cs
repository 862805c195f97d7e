/*
 * Works out the client IP for a request from the connection's peer address. When that peer is
 * loopback or a private address, it uses the last X-Forwarded-For entry instead. ResolveKey turns
 * the result into a string key, using "unknown" when no address is found.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.Networking;

public static class ClientIpResolver
{
    public static IPAddress? Resolve(HttpContext context)
    {
        var remote = context.Connection.RemoteIpAddress;
        if (remote is null) return null;

        var normalized = remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote;

        // Only loopback and private peers (10/8, 172.16/12, 192.168/16, IPv6 link, site or unique
        // local) have the header read. A public peer's header is ignored and its own address is
        // returned.
        var trustedProxy = IPAddress.IsLoopback(normalized) || IsPrivate(normalized);
        if (trustedProxy)
        {
            var forwarded = context.Request.Headers["X-Forwarded-For"].FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(forwarded))
            {
                var parts = forwarded.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) return null;

                var last = parts[^1];
                if (IPAddress.TryParse(last, out var ip)) return ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
                // Endpoint parsing accepts an entry that carries a port, e.g. "[::1]:8080" gives
                // ::1.
                if (IPEndPoint.TryParse(last, out var endpoint)) return endpoint.Address;

                // X-Forwarded-For từ proxy phải là IP, raw header có thể chỉ có một phần hợp lệ.
                return null;
            }
        }

        return normalized;
    }

    /// <summary>
    /// Every request with no peer or an unparseable forwarded value shares the one "unknown" key.
    /// </summary>
    public static string ResolveKey(HttpContext context) => Resolve(context)?.ToString() ?? "unknown";

    public static bool IsPrivate(IPAddress ip)
    {
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // IPv4-mapped addresses fall through to the IPv4 byte checks. Other IPv6 addresses
            // count as private only through their local-scope flags.
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            else return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6UniqueLocal;
        }

        var b = ip.GetAddressBytes();
        return b[0] == 10
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168);
    }
}
