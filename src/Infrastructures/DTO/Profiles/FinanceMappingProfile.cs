using AutoMapper;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

public partial class FinanceMappingProfile : Profile
{
    private readonly Dictionary<(Type, Type), object> _maps = new();

    /// <summary>
    /// The maps are written in several pieces, some of them configuring the same pair; they are
    /// registered once, from here, so that a later piece adds to a pair's map instead of replacing it.
    /// </summary>
    public FinanceMappingProfile()
    {
        MapTransactions();
        MapReconciliations();
        MapReconciliableOrders();
        MapTransferPaymentBills();
        MapTransferPaymentBillExport();
        MapFinanceRecords();
        MapExtensionPairs();
    }

    /// <summary>
    /// The pair's map, created on first use: AutoMapper keeps only the last CreateMap of a pair.
    /// </summary>
    private IMappingExpression<TSource, TDestination> CreateOrExtendMap<TSource, TDestination>(MemberList memberList = MemberList.Destination)
    {
        var key = (typeof(TSource), typeof(TDestination));
        if (!_maps.TryGetValue(key, out var map))
        {
            map = CreateMap<TSource, TDestination>(memberList);
            _maps[key] = map;
        }
        return (IMappingExpression<TSource, TDestination>)map;
    }

    /// <summary>
    /// Maps a ledger category to its Vietnamese UI label; any value outside the five listed
    /// categories yields an empty string rather than throwing.
    /// </summary>
    private static string GetAccountCategoryName(AccountCategory cat) => cat switch
    {
        AccountCategory.Asset => "Tài sản",
        AccountCategory.Liability => "Nợ phải trả",
        AccountCategory.Equity => "Vốn chủ sở hữu",
        AccountCategory.Revenue => "Doanh thu",
        AccountCategory.Expense => "Chi phí",
        _ => ""
    };
    /// <summary>
    /// A null status shows as the new-expense label; unlisted enum values fall back to the enum's
    /// own name.
    /// </summary>
    private static string GetExpenseStatusDisplay(ExpenseStatus? status) => status switch
    {
        null => "Tạo mới",
        ExpenseStatus.PendingApproval => "Chờ duyệt",
        ExpenseStatus.Approved => "Đã duyệt",
        ExpenseStatus.Rejected => "Đã từ chối",
        ExpenseStatus.Paid => "Đã thanh toán",
        _ => status.ToString()
    };
}
