/*
 * Picks a rate-limit partition. An authenticated user with a positive id gets "user:{id}";
 * everyone else gets "ip:" plus ClientIpResolver's key, e.g. "ip:unknown" when no address
 * resolves.
 */
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.Networking;

public static class RateLimitPartitionKey
{
    public readonly record struct Partition(string Key, bool IsUser);

    public static Partition Resolve(HttpContext context)
    {
        if (context.User?.Identity?.IsAuthenticated == true)
        {
            var userId = UserHelper.GetUserId(context.User);
            // An id of 0 or less falls back to the IP partition.
            if (userId > 0)
            {
                return new Partition($"user:{userId}", IsUser: true);
            }
        }

        return new Partition($"ip:{ClientIpResolver.ResolveKey(context)}", IsUser: false);
    }
}
