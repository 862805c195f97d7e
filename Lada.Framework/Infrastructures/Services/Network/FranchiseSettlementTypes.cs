using Lada.Framework.Data.Domains.Network;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>One line of a settlement statement: the entries of one type, split into pre-VAT amount and VAT.</summary>
public sealed record FranchiseStatementLine(
    WalletEntryType EntryType,
    string EntryCode,
    string EntryName,
    int Count,
    decimal AmountIncludingVat,
    decimal AmountBeforeVat,
    decimal VatAmount);

/// <summary>
/// The two statements of a settlement: what Fenlelix owes the agency (positive entries) and what
/// the agency owes Fenlelix (negative entries, shown as positive amounts).
/// </summary>
public sealed record FranchiseStatements(
    IReadOnlyList<FranchiseStatementLine> FenlelixToAgency,
    IReadOnlyList<FranchiseStatementLine> AgencyToFenlelix,
    decimal FenlelixToAgencyTotal,
    decimal AgencyToFenlelixTotal)
{
    /// <summary>VAT rate the amounts were split at (0.08 = 8%).</summary>
    public decimal VatRate { get; init; }

    public IReadOnlyList<FranchiseStatementLine> LadaToAgency => FenlelixToAgency;
    public IReadOnlyList<FranchiseStatementLine> AgencyToLada => AgencyToFenlelix;
    public decimal LadaToAgencyTotal => FenlelixToAgencyTotal;
    public decimal AgencyToLadaTotal => AgencyToFenlelixTotal;
}

/// <summary>The settlement minutes: opening balance, movement of the period, deposits, withdrawals, closing balance.</summary>
public sealed record FranchiseSettlementMinutes(
    decimal Opening,
    decimal Movement,
    decimal Deposit,
    decimal Withdrawal,
    decimal Closing,
    IReadOnlyList<FranchiseSettlementTotal> MovementByCode);

/// <summary>One sale to a customer in the period: the order, what was sold (COD or fee) and for how much.</summary>
public sealed record FranchiseSaleToCustomerLine(int? OrderId, string? OrderCode, string Kind, decimal Amount, DateTimeOffset EventAt);
