/*
 * Encrypts provider API keys still stored in plain form: it reads every provider's id and key,
 * keeps those the framework helper flags as needing protection, and overwrites each with the
 * protector's output.
 */
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Infrastructures.Services;
using Lada.Framework.Infrastructures.Services.Ai;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.AI;

public static class AiProviderKeyProtection
{
    /// <summary>
    /// Mã hóa các API key của provider còn lưu dạng thô. Trả về số key đã được mã hóa.
    /// </summary>
    public static async Task<int> ProtectStoredKeysAsync(
        LadaDbContext db,
        ISecretProtector protector,
        ILogger logger,
        CancellationToken cancellationToken = default)
    {
        var count = 0;
        // The list is fully loaded before any update runs.
        var plainKeys = await db.Ai.AiProviders
            .Select(p => new { p.Id, p.ApiKey })
            .ToListAsync(cancellationToken);

        foreach (var row in plainKeys.Where(p => Lada.Framework.Infrastructures.Services.Ai.AiProviderKeys.NeedsProtection(p.ApiKey)).ToList())
        {
            // ExecuteUpdateAsync sends one UPDATE per row straight to the database without the
            // change tracker, so no SaveChanges is needed.
            await db.Ai.AiProviders
                .Where(p => p.Id == row.Id)
                .ExecuteUpdateAsync(
                    setters => setters.SetProperty(p => p.ApiKey, protector.Protect(row.ApiKey)),
                    cancellationToken);
            count++;
        }

        if (count > 0)
            logger.LogInformation("Da bao ve {Count} provider API key luu cu", count);

        return count;
    }
}
