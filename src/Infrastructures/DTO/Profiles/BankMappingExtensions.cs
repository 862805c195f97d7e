/*
 * Turns finance entities into display DTOs. Bank accounts, transactions and statement imports are
 * copied field by field, with navigation properties flattened into name and number strings and
 * amounts, durations and file sizes turned into display text. Bank maps use the generic MapTo
 * extension instead.
 */
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

public static class BankMappingExtensions
{
    public static BankAccountItem ToItem(this BankAccount? entity)
    {
        // A null entity gives an empty item rather than null, so callers can bind the result
        // without a null check.
        if (entity == null) return new BankAccountItem();

        return new BankAccountItem
        {
            Id = entity.Id,
            AccountName = entity.AccountName,
            AccountNumber = entity.AccountNumber,
            BankName = entity.Bank?.BrandName ?? "",
            BankCode = entity.Bank?.BankCode ?? "",
            CurrentBalance = entity.CurrentBalance,
            CreatedTime = entity.CreatedTime,
            UpdatedTime = entity.UpdatedTime,
            LastBalanceUpdate = entity.LastBalanceUpdate,
            ManagerUserName = entity.ManagerUser?.UserName ?? "",
            ManagerFullName = entity.ManagerUser?.FullName ?? "",
            LastTransactionDate = entity.LastTransactionDate,
            TransactionCount = entity.BankTransactions?.Count ?? 0,
            CanCollectCod = entity.CanCollectCod
        };
    }

    public static BankTransactionItem ToItem(this BankTransaction? entity)
    {
        if (entity == null) return new BankTransactionItem();

        return new BankTransactionItem
        {
            Id = entity.Id,
            BankAccountId = entity.BankAccountId,
            TransactionCode = entity.TransactionCode,
            TransactionDate = entity.TransactionDate,
            CreditAmount = entity.CreditAmount > 0 ? entity.CreditAmount.ToString("N0") : "",
            DebitAmount = entity.DebitAmount > 0 ? entity.DebitAmount.ToString("N0") : "",
            Balance = entity.Balance.ToString("N0"),
            Description = entity.Description,
            DetailedTime = entity.DetailedTime,
            ProcessStatus = entity.ProcessStatus.GetDescription(),
            TransactionType = entity.TransactionType?.GetDescription() ?? "",
            ReferenceNumber = entity.ReferenceNumber,
            CounterpartyName = entity.CounterpartyName,
            CounterpartyAccount = entity.CounterpartyAccount,
            CounterpartyBank = entity.CounterpartyBank,
            BankAccountName = entity.BankAccount?.AccountName ?? "",
            BankAccountNumber = entity.BankAccount?.AccountNumber ?? "",
            ImportId = entity.ImportId,
            ImportRowNumber = entity.ImportRowNumber,
            ProcessNote = entity.ProcessNote,
            CreatedTime = entity.CreatedTime,
            UpdatedTime = entity.UpdatedTime
        };
    }

    public static BankStatementImportItem ToItem(this BankStatementImport? entity)
    {
        if (entity == null) return new BankStatementImportItem();

        var processDuration = "";
        // A duration is shown only when both timestamps are set. Units are Vietnamese (giây =
        // seconds, phút = minutes, giờ = hours) with one decimal, so 90 seconds gives 1.5 phút.
        if (entity.ProcessStartTime.HasValue && entity.ProcessEndTime.HasValue)
        {
            var duration = entity.ProcessEndTime.Value - entity.ProcessStartTime.Value;
            if (duration.TotalMinutes < 1)
                processDuration = $"{duration.TotalSeconds:F1} giây";
            else if (duration.TotalHours < 1)
                processDuration = $"{duration.TotalMinutes:F1} phút";
            else
                processDuration = $"{duration.TotalHours:F1} giờ";
        }

        // The cast to decimal comes before the division to avoid integer division: 45 of 60 rows
        // gives 75, not 0. A zero TotalRows gives 0 instead of dividing by zero. The value is not
        // rounded.
        var successRate = entity.TotalRows > 0
            ? (decimal)entity.ProcessedRows / entity.TotalRows * 100
            : 0;

        return new BankStatementImportItem
        {
            Id = entity.Id,
            BankAccountId = entity.BankAccountId,
            BankAccountName = entity.BankAccount?.AccountName ?? "",
            BankAccountNumber = entity.BankAccount?.AccountNumber ?? "",
            OriginalFileName = entity.OriginalFileName,
            FileSize = FormatFileSize(entity.FileSize),
            TotalRows = entity.TotalRows,
            ProcessedRows = entity.ProcessedRows,
            ErrorRows = entity.ErrorRows,
            SkippedRows = entity.SkippedRows,
            DuplicateRows = entity.DuplicateRows,
            ImportStatus = entity.ImportStatus.GetDescription(),
            ErrorMessage = entity.ErrorMessage,
            DataFromDate = entity.DataFromDate,
            DataToDate = entity.DataToDate,
            OverwriteExisting = entity.OverwriteExisting,
            ProcessStartTime = entity.ProcessStartTime,
            ProcessEndTime = entity.ProcessEndTime,
            ProcessDuration = processDuration,
            ImportedByUserName = entity.ImportedByUserName,
            SuccessRate = successRate,
            CreatedTime = entity.CreatedTime,
            UpdatedTime = entity.UpdatedTime
        };
    }

    private static string FormatFileSize(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double len = bytes;
        int order = 0;
        // The loop divides by 1024 until the value drops below 1024 or reaches TB, the last unit.
        // For example, 1536 becomes 1.5 with order 1, giving "1.5 KB", and 500 stays "500 B". The
        // 0.## format drops trailing zeros.
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        return $"{len:0.##} {sizes[order]}";
    }

    /// <summary>
    /// Convert Bank entity sang BankItem
    /// </summary>
    public static BankItem? ToItem(this Bank? entity)
        => entity.MapTo<Bank, BankItem>();

    /// <summary>
    /// Convert Bank entity sang BankModel
    /// </summary>
    public static BankModel? ToModel(this Bank? entity)
        => entity.MapTo<Bank, BankModel>();

    /// <summary>
    /// Convert BankModel sang Bank entity
    /// </summary>
    public static Bank? ToEntity(this BankModel? model)
        => model.MapTo<BankModel, Bank>();

    /// <summary>
    /// Convert Bank entity sang BankOptionItem (dropdown)
    /// </summary>
    public static BankOptionItem? ToOptionItem(this Bank? entity)
        => entity.MapTo<Bank, BankOptionItem>();
}
