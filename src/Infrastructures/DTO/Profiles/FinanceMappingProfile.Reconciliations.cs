/*
 * Configures AutoMapper maps that turn reconciliation and transaction-order entities into list
 * items and a detail model, flattening customer and order-finance fields onto the targets. When
 * the customer or the order's finance record is absent, the flattened members fall back to empty
 * strings, zero or a default fee type.
 */
using AutoMapper;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Finance.Wallets;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using PayFeeType = Lada.Framework.Data.Enums.OrderFinEnum.PayFeeType;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

public partial class FinanceMappingProfile : Profile
{

    /// <summary>
    /// Only the members named here are set by hand; any other target member is left to AutoMapper's
    /// usual matching by name.
    /// </summary>
    private void MapReconciliations() {
        #region reconciliation items

        // When the reconciliation has no customer, the name and phone become empty strings rather
        // than null.
        CreateOrExtendMap<Reconciliation, ReconciliationItem>()
            .ForMember(dest => dest.CustomerName, opt => opt.MapFrom(src => src.Customer != null ? src.Customer.FullName : ""))
            .ForMember(dest => dest.CustomerPhone, opt => opt.MapFrom(src => src.Customer != null ? src.Customer.PhoneNumber : ""));
        #endregion

        #region transaction order
        // When OrderFin is null, the amounts become 0 and PayFeeType becomes Transfer, but
        // PayFeeTypeName becomes "". Such an order therefore carries the Transfer value with no
        // display name.
        CreateOrExtendMap<TransactionOrder, TransactionOrderItem>()
            .ForMember(dest => dest.ChargeWeight, opt => opt.MapFrom(src => src.Order.OrderFin != null ? src.Order.OrderFin.ChargeWeight : 0))
            .ForMember(dest => dest.OrderCodAmount, opt => opt.MapFrom(src => src.Order.OrderFin != null ? src.Order.OrderFin.CollectAmount : 0))
            .ForMember(dest => dest.OrderFee, opt => opt.MapFrom(src => src.Order.OrderFin != null ? src.Order.OrderFin.Fee : 0))
            .ForMember(dest => dest.OrderTotalFee, opt => opt.MapFrom(src => src.Order.OrderFin != null ? src.Order.OrderFin.TotalFee : 0))
            .ForMember(dest => dest.PayFeeType, opt => opt.MapFrom(src => src.Order.OrderFin != null ? src.Order.OrderFin.PayFeeType : PayFeeType.Transfer))
            .ForMember(dest => dest.PayFeeTypeName, opt => opt.MapFrom(src => src.Order.OrderFin != null ? src.Order.OrderFin.PayFeeType.GetDescription() : ""))
            .ForMember(dest => dest.OrderCreatedTime, opt => opt.MapFrom(src => src.Order.CreatedTime))
            .ForMember(dest => dest.OrderUpdatedTime, opt => opt.MapFrom(src => src.Order.UpdatedTime));
        #endregion

        #region reconciliation detail model

        // The customer is copied into a new CustomerItem holding only Id, FullName, PhoneNumber
        // and Email, or null when there is none. StatusStr takes the status's GetDescription text.
        CreateOrExtendMap<Reconciliation, ReconciliationDetailModel>()
            .ForMember(dest => dest.Customer, opt => opt.MapFrom(src =>  src.Customer != null ?
                    new Items.Crm.CustomerItem
                    {
                        Id = src.Customer.Id,
                        FullName = src.Customer.FullName,
                        PhoneNumber = src.Customer.PhoneNumber,
                        Email = src.Customer.Email
                    } : null))
            .ForMember(dest => dest.StatusStr, opt => opt.MapFrom(src => src.Status.GetDescription()));

        #endregion
    }
}
