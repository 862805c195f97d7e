using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Soldevel.BackEnd.Infrastructures.Database;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Hàng ví của đại lý đã đọc trong giao dịch: số dư, tiền đang giữ và cờ chặn chi.
/// </summary>
public sealed record FranchiseWalletLocked(
    int WalletId,
    int AgencyId,
    decimal Balance,
    decimal HoldAmount,
    bool BlockOutbound);

/// <summary>Số dư ví và ngưỡng cảnh báo của đại lý.</summary>
public sealed record FranchiseWalletBalance(int WalletId, int AgencyId, decimal Balance, decimal WarningThreshold);

/// <summary>
/// Các mã thu ngân đã giữ cho đơn.
/// </summary>
public sealed record FranchiseHeldParts
{
    public int? SourceFeeCashierId { get; init; }

    public int? DestFeeCashierId { get; init; }

    public int? CodCashierId { get; init; }

    public int? DeductCodFeeCashierId { get; init; }

    /// <summary>1 when the source fee moves to "held by the office", else 0 (the fin's held flag).</summary>
    public int SourceFee => SourceFeeCashierId is > 0 ? 1 : 0;

    public int DestFee => DestFeeCashierId is > 0 ? 1 : 0;

    /// <summary>The COD and the fee deducted from it move together.</summary>
    public int CodFee => CodCashierId is > 0 || DeductCodFeeCashierId is > 0 ? 1 : 0;

    /// <summary>Không có phần nào được giữ.</summary>
    public bool IsEmpty =>
        SourceFeeCashierId is null &&
        DestFeeCashierId is null &&
        CodCashierId is null &&
        DeductCodFeeCashierId is null;
}

/// <summary>Gói hàng con — trọng lượng, kích thước và số lượng.</summary>
public sealed record FranchiseLedgerPackage(
    int WeightGram,
    int LengthMm,
    int WidthMm,
    int HeightMm,
    int Quantity,
    int SubTotalWeight);

/// <summary>
/// Ngữ cảnh đơn dùng khi ghi sổ ví: đơn, vận hành, tài chính, các gói và thông tin giao nhận.
/// </summary>
public sealed class FranchiseLedgerOrderSnapshot
{
    public required Lada.Framework.Data.Domains.Orders.Order Order { get; init; }

    public required Lada.Framework.Data.Domains.Orders.OrderOps Ops { get; init; }

    public required Lada.Framework.Data.Domains.Orders.OrderFin Fin { get; init; }

    /// <summary>
    /// Defaults to an empty list so callers can enumerate packages without a null check.
    /// </summary>
    public IReadOnlyList<FranchiseLedgerPackage> Packages { get; init; } = Array.Empty<FranchiseLedgerPackage>();

    public DateTimeOffset? PickupTime { get; init; }

    public DateTimeOffset? DeliveryDate { get; init; }

    public int ChargeWeightGram { get; init; }

    public int SourceWardId { get; init; }

    public int DestWardId { get; init; }

    public int? CustomerOwnerAgencyId { get; init; }

    public bool HadDeliveryFail { get; init; }

    public bool HasPackageGoodsCategory { get; init; }
}

/// <summary>
/// Phạm vi ghi sổ gắn với một giao dịch đã mở; <see cref="Db"/> dùng chung kết nối và giao dịch đó.
/// </summary>
public sealed class FranchiseLedgerScope : IAsyncDisposable
{
    private LadaDbContext? _db;

    public FranchiseLedgerScope(IDbContextTransaction transaction)
    {
        // A scope without a transaction cannot work, so a null one fails at construction rather
        // than on first use of Db.
        Transaction = transaction ?? throw new ArgumentNullException(nameof(transaction));
    }

    public IDbContextTransaction Transaction { get; }

    /// <summary>DbContext dùng chung kết nối và DbTransaction của giao dịch; tạo một lần.</summary>
    public LadaDbContext Db
    {
        get
        {
            if (_db is not null)
            {
                return _db;
            }

            // Reuse the DbTransaction under the caller's transaction so this context reads and
            // writes inside the same unit of work, including the locked wallet row, instead of on
            // a separate connection.
            var tx = Transaction.GetDbTransaction();
            // A committed or rolled-back transaction leaves Connection null; failing here avoids
            // building a context on no connection.
            var connection = tx.Connection ?? throw new InvalidOperationException(
                "Giao dịch không còn connection — đã commit / rollback?");

            var options = new DbContextOptionsBuilder<LadaDbContext>()
                .UseConfiguredDatabase(connection)
                .Options;
            _db = new LadaDbContext(options);
            // Without enlisting, commands on this shared connection would run outside the open
            // transaction.
            _db.Database.UseTransaction(tx);
            return _db;
        }
    }

    /// <summary>
    /// Only the context created here is disposed; the transaction is left to the caller to commit
    /// or roll back.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_db is not null)
        {
            await _db.DisposeAsync();
        }

        // Clearing the field makes a later access to Db build a fresh context rather than return a
        // disposed one.
        _db = null;
    }
}
