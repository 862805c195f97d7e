/*
 * Registers how a wallet Transaction becomes the TransactionItem a screen lists, and how each
 * TransactionOrder link becomes a TransactionOrderItem. The transaction map derives its display
 * fields from the direction: a sign, a color and two booleans. Amounts are written as whole
 * numbers, some with a " VND" suffix, and the icon and short text come from
 * TransactionMappingHelpers. The map also rolls the linked orders up into a count, their codes and
 * three amount totals. The order map lifts fields from the linked Order and that order's Customer,
 * with fallbacks only where the code null-checks a navigation.
 */
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Lada.Framework.Data.Domains.Finance.Wallets;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Data.Enums;



namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles
{
    public partial class FinanceMappingProfile : Profile
    {
        /// <summary>
        /// Builds both maps through the profile's CreateMap and CreateOrExtendMap. Credit gives
        /// "+", "green" and IsIncome, Debit gives IsOutcome, and every other direction takes "-"
        /// and "red". For Amount 1500000 and Credit, FormattedAmount is "+1,500,000" and the
        /// currency form is "+1,500,000 VND", with the group separator set by the current culture.
        /// A missing wallet shows "Unknown", but a missing related wallet shows an empty string.
        /// With null TransactionOrders the count and the three sums are 0 and OrderCodes is an
        /// empty list. FormattedBalance carries no sign.
        /// </summary>
        private void MapTransactions()
        {
            // Transaction mapping
            CreateMap<Transaction, TransactionItem>()
                .ForMember(dest => dest.TransactionDirectionName,
                    opt => opt.MapFrom(src => src.TransactionDirection.GetDescription()))
                .ForMember(dest => dest.WalletOwnerName,
                    opt => opt.MapFrom(src => src.Wallet != null ? src.Wallet.User.UserName : "Unknown"))
                .ForMember(dest => dest.RelatedWalletOwnerName,
                    opt => opt.MapFrom(src => src.RelatedWallet != null ? src.RelatedWallet.User.UserName : ""))



                .ForMember(dest => dest.OrderCount,
                    opt => opt.MapFrom(src => src.TransactionOrders != null ? src.TransactionOrders.Count : 0))
                .ForMember(dest => dest.OrderCodes,
                    opt => opt.MapFrom(src => src.TransactionOrders != null && src.TransactionOrders.Any()
                        ? src.TransactionOrders
                            .Select(to => to.Order.Code)
                            .ToList()
                        : new List<string>()))
                .ForMember(dest => dest.TotalCodAmount,
                    opt => opt.MapFrom(src => src.TransactionOrders != null
                        ? src.TransactionOrders.Sum(to => to.CodAmount)
                        : 0))
                .ForMember(dest => dest.TotalSourceFeeAmount,
                    opt => opt.MapFrom(src => src.TransactionOrders != null
                        ? src.TransactionOrders.Sum(to => to.SourceFeeAmount)
                        : 0))
                .ForMember(dest => dest.TotalDestFeeAmount,
                    opt => opt.MapFrom(src => src.TransactionOrders != null
                        ? src.TransactionOrders.Sum(to => to.DestFeeAmount)
                        : 0))
                .ForMember(dest => dest.FormattedAmount,
                    opt => opt.MapFrom(src => src.TransactionDirection == TransactionDirection.Credit
                        ? $"+{src.Amount:N0}"
                        : $"-{src.Amount:N0}"))
                .ForMember(dest => dest.FormattedAmountWithCurrency,
                    opt => opt.MapFrom(src => src.TransactionDirection == TransactionDirection.Credit
                        ? $"+{src.Amount:N0} VND"
                        : $"-{src.Amount:N0} VND"))
                .ForMember(dest => dest.AmountColor,
                    opt => opt.MapFrom(src => src.TransactionDirection == TransactionDirection.Credit
                        ? "green"
                        : "red"))
                .ForMember(dest => dest.TransactionIcon,
                    opt => opt.MapFrom(src => TransactionMappingHelpers.GetTransactionIcon(src.TransactionType)))
                .ForMember(dest => dest.BalanceAfterTransaction,
                    opt => opt.MapFrom(src => src.BalanceAfterTransaction))
                .ForMember(dest => dest.FormattedBalance,
                    opt => opt.MapFrom(src => $"{src.BalanceAfterTransaction:N0} VND"))
                .ForMember(dest => dest.IsIncome,
                    opt => opt.MapFrom(src => src.TransactionDirection == TransactionDirection.Credit))
                .ForMember(dest => dest.IsOutcome,
                    opt => opt.MapFrom(src => src.TransactionDirection == TransactionDirection.Debit))
                .ForMember(dest => dest.ShortDescription,
                    opt => opt.MapFrom(src => TransactionMappingHelpers.GetShortDescription(src)));

            // TransactionOrder mapping
            CreateOrExtendMap<TransactionOrder, TransactionOrderItem>()
                .ForMember(dest => dest.OrderCode,
                    opt => opt.MapFrom(src => src.Order.Code))
                .ForMember(dest => dest.PartnerCode,
                    opt => opt.MapFrom(src => src.Order.PartnerCode))
                .ForMember(dest => dest.OrderNote,
                    opt => opt.MapFrom(src => src.Order.Note))
                .ForMember(dest => dest.CustomerId,
                    opt => opt.MapFrom(src => src.Order.CustomerId))
                .ForMember(dest => dest.CustomerName,
                    opt => opt.MapFrom(src => src.Order.Customer != null ? src.Order.Customer.FullName : ""));
        }
    }
}
