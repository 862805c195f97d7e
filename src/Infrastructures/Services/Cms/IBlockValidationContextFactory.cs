using Lada.Framework.Data.Domains.Cms;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms
{
    /// <summary>
    /// Called once per request, then reused for every block checked in the loop.
    /// </summary>
    public interface IBlockValidationContextFactory
    {
        // Build ct 1 lan / request (async). Luu y: 1 so resolver hien tai la sync -> ban nay snapshot static
        // cung du lieu (datastore/iconservice/allowlist) de check trong vong lap.
        Task<BlockValidationContext> CreateAsync(BlockHostProfile host);
    }
}
