/*
 * Keeps a promotion wallet balance per customer. A credit adds to Balance and TotalCredited, a
 * debit subtracts from Balance and adds to TotalUsed, and each successful change writes a log row
 * with the amount and the balance after it. A credit creates the wallet if the customer has none,
 * but a debit needs an existing Active wallet. Search and SearchLogs page wallets by largest
 * balance and logs by newest first.
 */
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Promotions;
using Lada.Framework.Data.Domains.Promotions;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Promotions;

public class PromotionWalletService : IPromotionWalletService {
    private readonly IRepository<PromotionWallet> _walletRepo;
    private readonly IRepository<PromotionWalletLog> _logRepo;
    private readonly IMapper _mapper;
    /// <summary>
    /// Static with one slot, so every instance in the process shares it; it makes DebitWallet calls
    /// run one at a time across all customers, and credits do not take it.
    /// </summary>
    private static readonly SemaphoreSlim _debitLock = new(1, 1);

    public PromotionWalletService(
        IRepository<PromotionWallet> walletRepo,
        IRepository<PromotionWalletLog> logRepo,
        IMapper mapper) {
        _walletRepo = walletRepo;
        _logRepo = logRepo;
        _mapper = mapper;
    }

    public async Task<SmartTableResult<PromotionWalletItem>> Search(SmartTableParam param) {
        var query = _walletRepo.QueryAll();

        var predicate = (JObject?)param.Search?.PredicateObject;
        if (predicate is not null) {
            // search filters only when it parses as an integer, taken as an exact customer id; a
            // status that is not a PromotionWalletStatus is ignored.
            var search = predicate.Value<string>("search");
            if (!string.IsNullOrWhiteSpace(search) && int.TryParse(search, out var custId)) {
                query = query.Where(w => w.CustomerId == custId);
            }

            var status = predicate.Value<string>("status");
            if (!string.IsNullOrWhiteSpace(status) && Enum.TryParse<PromotionWalletStatus>(status, out var st)) {
                query = query.Where(w => w.Status == st);
            }
        }

        // Counting before Skip and Take makes TotalRecord the filtered total; Start is the row
        // offset and Number the page size.
        var totalRecord = await query.CountAsync();
        var items = await query
            .OrderByDescending(w => w.Balance)
            .Skip(param.Pagination.Start)
            .Take(param.Pagination.Number)
            .ToListAsync();

        return new SmartTableResult<PromotionWalletItem> {
            Items = _mapper.Map<List<PromotionWalletItem>>(items),
            TotalRecord = totalRecord,
        };
    }

    public async Task<PromotionWalletItem?> GetByCustomerId(int customerId) {
        var wallet = await _walletRepo.QueryAll()
            .FirstOrDefaultAsync(w => w.CustomerId == customerId);
        // A customer with no wallet gets null here; no wallet is created on read.
        return wallet is not null ? _mapper.Map<PromotionWalletItem>(wallet) : null;
    }

    public async Task<SmartTableResult<PromotionWalletLogItem>> SearchLogs(SmartTableParam param, int? walletId = null) {
        var query = _logRepo.QueryAll()
            .Include(l => l.PromotionProgram)
            .AsQueryable();

        // Without a walletId, logs of all wallets are returned.
        if (walletId.HasValue) {
            query = query.Where(l => l.PromotionWalletId == walletId.Value);
        }

        var totalRecord = await query.CountAsync();
        var items = await query
            .OrderByDescending(l => l.CreatedTime)
            .Skip(param.Pagination.Start)
            .Take(param.Pagination.Number)
            .ToListAsync();

        return new SmartTableResult<PromotionWalletLogItem> {
            Items = _mapper.Map<List<PromotionWalletLogItem>>(items),
            TotalRecord = totalRecord,
        };
    }

    public async Task<BaseResult> CreditWallet(int customerId, decimal amount, int? programId, int? orderId, string? period, string? description) {
        // Zero or negative amounts are refused before the lookup, so no wallet is created for
        // them.
        if (amount <= 0)
            return new BaseResult { Result = Result.Failed, Message = "Số tiền phải lớn hơn 0" };

        var wallet = await _walletRepo.Query().FirstOrDefaultAsync(w => w.CustomerId == customerId);
        // A new wallet starts at zero and then takes the credit below, e.g. a first credit of
        // 50,000 leaves Balance and TotalCredited at 50,000.
        if (wallet is null) {
            wallet = new PromotionWallet {
                CustomerId = customerId,
                Balance = 0,
                TotalCredited = 0,
                TotalUsed = 0,
                Status = PromotionWalletStatus.Active,
            };
            await _walletRepo.InsertAsync(wallet);
        }

        // An existing wallet that is not Active refuses credits.
        if (wallet.Status != PromotionWalletStatus.Active)
            return new BaseResult { Result = Result.Failed, Message = "Ví đã bị khóa hoặc đóng" };

        wallet.Balance += amount;
        wallet.TotalCredited += amount;
        await _walletRepo.UpdateAsync(wallet);

        // BalanceAfter is the balance just saved, e.g. 30,000 plus a 50,000 credit logs 80,000.
        await _logRepo.InsertAsync(new PromotionWalletLog {
            PromotionWalletId = wallet.Id,
            TransactionType = PromotionWalletTransactionType.Credit,
            Amount = amount,
            BalanceAfter = wallet.Balance,
            PromotionProgramId = programId,
            OrderId = orderId,
            ReferencePeriod = period,
            Description = description,
        });

        return new BaseResult { Result = Result.Success, Message = $"Đã nạp {amount:N0}đ vào ví khuyến mãi" };
    }

    public async Task<BaseResult> DebitWallet(int customerId, decimal amount, int? orderId, string? description) {
        // The wait is asynchronous, and the finally releases the slot whether the debit succeeds,
        // fails or throws.
        await _debitLock.WaitAsync();
        try {
            return await DebitWalletLocked(customerId, amount, orderId, description);
        } finally {
            _debitLock.Release();
        }
    }

    private async Task<BaseResult> DebitWalletLocked(int customerId, decimal amount, int? orderId, string? description) {
        if (amount <= 0)
            return new BaseResult { Result = Result.Failed, Message = "Số tiền phải lớn hơn 0" };

        var wallet = await _walletRepo.Query().FirstOrDefaultAsync(w => w.CustomerId == customerId);
        // A missing wallet and an inactive one give the same failure.
        if (wallet is null || wallet.Status != PromotionWalletStatus.Active)
            return new BaseResult { Result = Result.Failed, Message = "Ví không tồn tại hoặc đã bị khóa" };

        // The balance check and the subtraction are separate steps. Debits in this process run
        // one at a time, so the balance they check is the balance they subtract from.
        if (wallet.Balance < amount)
            return new BaseResult { Result = Result.Failed, Message = "Số dư ví không đủ" };

        // The check is strict, so the whole balance can be spent: 100,000 minus 30,000 leaves
        // 70,000, TotalUsed rises by 30,000 and the log records 70,000.
        wallet.Balance -= amount;
        wallet.TotalUsed += amount;
        await _walletRepo.UpdateAsync(wallet);

        await _logRepo.InsertAsync(new PromotionWalletLog {
            PromotionWalletId = wallet.Id,
            TransactionType = PromotionWalletTransactionType.Debit,
            Amount = amount,
            BalanceAfter = wallet.Balance,
            OrderId = orderId,
            Description = description,
        });

        return new BaseResult { Result = Result.Success, Message = $"Đã trừ {amount:N0}đ từ ví khuyến mãi" };
    }
}
