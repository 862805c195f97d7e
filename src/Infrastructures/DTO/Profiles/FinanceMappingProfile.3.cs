using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Lada.Framework.Data.Domains.Finance.Wallets;
using Lada.Framework.Infrastructures.Helpers;



namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles
{
    public partial class FinanceMappingProfile : Profile
    {
        public FinanceMappingProfile()
        {
            // Transaction mapping
            CreateMap<Transaction, TransactionItem>()
                .ForMember(dest => dest.TransactionDirectionDisplay,
                    opt => opt.MapFrom(src => src.TransactionDirection.GetDescription()))
                .ForMember(dest => dest.WalletUserName,
                    opt => opt.MapFrom(src => src.Wallet != null ? src.Wallet.User.UserName : "Unknown"))
                .ForMember(dest => dest.RelatedWalletUserName,
                    opt => opt.MapFrom(src => src.RelatedWallet != null ? src.RelatedWallet.User.UserName : ""))



                .ForMember(dest => dest.TransactionOrdersCount,
                    opt => opt.MapFrom(src => src.TransactionOrders != null ? src.TransactionOrders.Count : 0))
                .ForMember(dest => dest.OrderCodesString,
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
                .ForMember(dest => dest.AmountDisplay,
                    opt => opt.MapFrom(src => src.TransactionDirection == TransactionDirection.Credit
                        ? $"+{src.Amount:N0}"
                        : $"-{src.Amount:N0}"))
                .ForMember(dest => dest.AmountDisplayWithCurrency,
                    opt => opt.MapFrom(src => src.TransactionDirection == TransactionDirection.Credit
                        ? $"+{src.Amount:N0} VND"
                        : $"-{src.Amount:N0} VND"))
                .ForMember(dest => dest.AmountColor,
                    opt => opt.MapFrom(src => src.TransactionDirection == TransactionDirection.Credit
                        ? "green"
                        : "red"))
                .ForMember(dest => dest.TransactionIcon,
                    opt => opt.MapFrom(src => TransactionMappingHelpers.GetTransactionIcon(src.TransactionType)))
                .ForMember(dest => dest.StatusBadgeClass,
                    opt => opt.Ignore())
                .ForMember(dest => dest.TransactionTypeBadgeClass,
                    opt => opt.Ignore())
                .ForMember(dest => dest.CreateTransactionRequest,
                    opt => opt.Ignore())
                .ForMember(dest => dest.BalanceAfterTransaction,
                    opt => opt.MapFrom(src => src.BalanceAfterTransaction))
                .ForMember(dest => dest.BalanceAfterTransactionDisplay,
                    opt => opt.MapFrom(src => $"{src.BalanceAfterTransaction:N0} VND"))
                .ForMember(dest => dest.IsCredit,
                    opt => opt.MapFrom(src => src.TransactionDirection == TransactionDirection.Credit))
                .ForMember(dest => dest.IsDebit,
                    opt => opt.MapFrom(src => src.TransactionDirection == TransactionDirection.Debit))
                .ForMember(dest => dest.ShortDescription,
                    opt => opt.MapFrom(src => TransactionMappingHelpers.GetShortDescription(src)));

            // TransactionOrder mapping
            CreateMap<TransactionOrder, TransactionOrderItem>()
                .ForMember(dest => dest.OrderCode,
                    opt => opt.MapFrom(src => src.Order.Code))
                .ForMember(dest => dest.PartnerCode,
                    opt => opt.MapFrom(src => src.Order.PartnerCode))
                .ForMember(dest => dest.CustomerNote,
                    opt => opt.MapFrom(src => src.Order.Note))
                .ForMember(dest => dest.CustomerId,
                    opt => opt.MapFrom(src => src.Order.CustomerId))
                .ForMember(dest => dest.CustomerName,
                    opt => opt.MapFrom(src => src.Order.Customer != null ? src.Order.Customer.FullName : ""));
        }
    }
}
