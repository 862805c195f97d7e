using Microsoft.EntityFrameworkCore.Storage;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    /// <summary>
    /// Acquire các lock theo key do repository phát cho 1 transaction đang mở.
    /// Tách khỏi ICashHolderService để service core không phụ thuộc EF Core.
    /// </summary>
    public interface ICashHolderLock
    {
        /// <summary>
        /// Thử requery lock API trên key của holder (serialize mọi flow cash của holder đó).
        /// Trả về false nếu không acquire được trong <see cref="Lada.Framework.EntityFrameworkCore.AppDbContext.QueryLockRetryTimeoutSeconds"/>.
        /// </summary>
        Task<bool> TryAcquireHolderAsync(IDbContextTransaction transaction, int holderUserId);

        /// <summary>
        /// Thử requery lock API trên từng key của các orderId (serialize các flow touch orders đó với nhau).
        /// Trả về false nếu bất kỳ key nào không acquire được trong retry timeout.
        /// </summary>
        Task<bool> TryAcquireOrdersAsync(IDbContextTransaction transaction, System.Collections.Generic.IEnumerable<int> orderIds);
    }
}
