using System;
using System.Collections.Generic;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Services.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Dữ liệu đầu vào cho việc xuất kỳ quyết toán đại lý.
/// </summary>
public sealed record FranchiseSettlementExportContext(
    FranchiseSettlement Settlement,
    string AgencyCode,
    string AgencyName,
    string CompanyName,
    string TaxCode,
    IReadOnlyList<FranchiseWalletEntry> Entries,
    FranchiseStatements Statements,
    IReadOnlyList<FranchiseSaleToCustomerLine> SaleToCustomer,
    FranchiseSettlementMinutes Minutes,
    DateTimeOffset ExportedAt,
    IReadOnlyList<FranchiseIntraRegionLine>? IntraRegion = null);

/// <summary>
/// Một đơn cùng vùng trong kỳ quyết toán.
/// </summary>
public sealed record FranchiseIntraRegionLine(
    int OrderId,
    string OrderCode,
    DateTimeOffset? LockedAt,
    int? DeclaredWeightGram,
    decimal Fee,
    string PayFeeTypeName);
