using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Enums;
using static Lada.Framework.Data.Enums.OrderFinEnum;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>
/// What the ledger planner reads of an order: its stamps (seller, purchase price version, route),
/// money fields, the offices along its way and the money actually collected.
/// </summary>
public sealed record FranchiseLedgerOrder
{
    public int OrderId { get; init; }
    public string OrderCode { get; init; } = string.Empty;
    public DateTimeOffset CreatedTime { get; init; }

    public int? SellerAgencyId { get; init; }
    public bool SellerIsFranchise { get; init; }
    public int? PurchasePriceVersionId { get; init; }
    public int? PriceRouteId { get; init; }
    public int ChargeWeightGram { get; init; }

    public PayFeeType PayFeeType { get; init; }
    public decimal TotalFee { get; init; }
    public decimal SourceFee { get; init; }
    public decimal DestFee { get; init; }
    public decimal CollectAmount { get; init; }
    public decimal CodFee { get; init; }
    public decimal? OfficialFee { get; init; }
    public int? OfficialChargeWeightGram { get; init; }
    public decimal? SourceFeeCollectedAmount { get; init; }

    public OrderStatus Status { get; init; }
    public OrderPhysicalStatus PhysicalStatus { get; init; }
    public int HolderAgencyId { get; init; }
    public int ExpectPickupAgencyId { get; init; }
    public int ExpectDeliveryAgencyId { get; init; }
    public int? AgencyDeliveryAssignedId { get; init; }
    public int? ReturnAgencyPlannedId { get; init; }
    public bool HadDeliveryFail { get; init; }

    public int PickupAgencyId { get; init; }
    public DateTimeOffset? PickupAt { get; init; }
    public int DeliveredAgencyId { get; init; }
    public DateTimeOffset? DeliveredAt { get; init; }
    public int ReturnedAgencyId { get; init; }

    public IReadOnlyList<FranchiseLedgerCollection> Collections { get; init; } = Array.Empty<FranchiseLedgerCollection>();

    /// <summary>Open return-fee debts of the sender offset against its payout on this reconcile.</summary>
    public IReadOnlyList<FranchiseReturnFeeDebt> ReturnFeeDebts { get; init; } = Array.Empty<FranchiseReturnFeeDebt>();

    /// <summary>The fee the ledger prices on: the official one once locked, else the provisional one.</summary>
    public decimal FeeBase => OfficialFee ?? TotalFee;

    /// <summary>The weight the ledger prices on: the official charge weight once locked.</summary>
    public int WeightBase => OfficialChargeWeightGram is > 0 ? OfficialChargeWeightGram.Value : ChargeWeightGram;
}

/// <summary>Money actually collected on an order: which part, how much, by whom and at which office.</summary>
public sealed record FranchiseLedgerCollection(
    WalletMoneyComponent Component,
    decimal Amount,
    int CashierId,
    string? CashierUserName,
    int? CashierAgencyId,
    DateTimeOffset? CollectedAt);

/// <summary>
/// The order event a ledger run answers: its type and time, who did it at which office, and whether
/// it is an inbound scanned at a Lada hub (not at a franchise office).
/// </summary>
public sealed record FranchiseLedgerTrigger(
    WalletEventType Type,
    DateTimeOffset At,
    int OperatorUserId,
    string? OperatorUserName,
    int OperatorAgencyId,
    bool OperatorIsLadaHub);
