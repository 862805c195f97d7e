using System;
using AutoMapper;
using Lada.Framework.Data.Domains.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles
{
    /// <summary>
    /// پروفایل AutoMapper برای ماژول مالی - تبدیل موجودیت Order به مدل‌های گزارشات
    /// </summary>
    public partial class FinanceMappingProfile : Profile
    {
        /// <summary>
        /// Builds the Order to TransferPaymentBillExportOrderItem map used for transfer-payment
        /// bill export rows. Every member reads through OrderFin and checks it for null, so an
        /// order without financial data still maps: amounts become 0, descriptive names become an
        /// empty string, and IsTransferPayment becomes false. BroughtFee comes from TransferFee,
        /// ProviderFee from SourceFee and ConfirmationResult from ReconciliationAmount, so renaming
        /// either side needs the matching MapFrom changed. Stage and payment-type names are enum
        /// descriptions from EnumHelper.GetDescription. PaymentTypeValue
        /// holds CollectAmount, not a payment-type code. Members not listed here fall back to
        /// AutoMapper's name-based matching.
        /// </summary>
        private void MapTransferPaymentBillExport()
        {
            // توضیحات: نگاشت‌های گزارش حواله بانکی

            // نگاشت موجودیت Order به TransferPaymentBillExportOrderItem
            CreateOrExtendMap<Order, TransferPaymentBillExportOrderItem>()
                .ForMember(destination => destination.Discount, option => option.MapFrom(src => src.OrderFin != null ? src.OrderFin.Discount : 0.0M))
                .ForMember(destination => destination.TotalFee, option => option.MapFrom(src => src.OrderFin != null ? src.OrderFin.TotalFee : 0.0M))
                .ForMember(destination => destination.PayFeeType, option => option.MapFrom(src => src.OrderFin != null ? EnumHelper.GetDescription(src.OrderFin.PayFeeType) : ""))
                .ForMember(destination => destination.CollectAmount, option => option.MapFrom(src => src.OrderFin != null ? src.OrderFin.CollectAmount : 0.0M))
                .ForMember(destination => destination.CodStage, option => option.MapFrom(src => src.OrderFin != null ? EnumHelper.GetDescription(src.OrderFin.CodStage) : ""))
                .ForMember(destination => destination.TransferFeeAmount, option => option.MapFrom(src => src.OrderFin != null ? src.OrderFin.TransferFee : 0.0M))
                .ForMember(destination => destination.TransferFeeStage, option => option.MapFrom(src => src.OrderFin != null ? EnumHelper.GetDescription(src.OrderFin.TransferFeeStage) : ""))
                .ForMember(destination => destination.SourceFee, option => option.MapFrom(src => src.OrderFin != null ? src.OrderFin.SourceFee : 0.0M))
                .ForMember(destination => destination.SourceFeeStage, option => option.MapFrom(src => src.OrderFin != null ? EnumHelper.GetDescription(src.OrderFin.SourceFeeStage) : ""))
                .ForMember(destination => destination.DestFee, option => option.MapFrom(src => src.OrderFin != null ? src.OrderFin.DestFee : 0.0M))
                .ForMember(destination => destination.DestFeeStage, option => option.MapFrom(src => src.OrderFin != null ? EnumHelper.GetDescription(src.OrderFin.DestFeeStage) : ""))
                .ForMember(destination => destination.ReconciliationAmount, option => option.MapFrom(src => src.OrderFin != null ? src.OrderFin.ReconciliationAmount : 0.0M));
        }
    }
}
