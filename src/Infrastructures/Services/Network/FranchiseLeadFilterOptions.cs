using System;
using System.Collections.Generic;
using System.Linq;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// DTO tra ve cho frontend: cac bo loc kenh, trang thai & dia diem (tinh/thanh).
/// </summary>
public static class FranchiseLeadFilterOptions
{
    /// <summary>
    /// Kenh nhap tay (nguoi dung tao thu cong). Kenh tu dong (Google Form / nguon khac)
    /// chi he thong thiet lap khi dong bo, nguoi dung khong chon.
    /// </summary>
    public static readonly IReadOnlyList<FranchiseLeadChannel> ManualChannels = Enum.GetValues<FranchiseLeadChannel>()
        .Where(c => c != FranchiseLeadChannel.GoogleForm)
        .ToList();

    /// <summary>
    /// Builds a new options object on each call. Channels lists every channel value, while
    /// ManualChannels leaves out GoogleForm, so a channel filter can show synced leads that a user
    /// cannot create by hand. Provinces keeps the source order and always ends with the extra
    /// "khac" entry, which catches provinces not in the list.
    /// </summary>
    public static FranchiseLeadFilterOptionsItem Build() => new()
    {
        Channels = Enum.GetValues<FranchiseLeadChannel>().Select(ChannelOption).ToList(),
        ManualChannels = ManualChannels.Select(ChannelOption).ToList(),
        // Thu tu hien thi theo quy trinh xu ly (vong doi).
        Statuses = FranchiseLeadStatusRules.DisplayOrder
            .Select(s => new FranchiseLeadStatusOption { Value = (int)s, Name = s.GetDescription() })
            .ToList(),
        Provinces = FranchiseLeadOptions.Provinces
            .Select(p => new FranchiseLeadCodeOption { Code = p.Code, Name = p.Name })
            .Append(new FranchiseLeadCodeOption { Code = "khac", Name = "Tỉnh, thành khác" })
            .ToList(),
        BusinessStatuses = FranchiseLeadOptions.BusinessStatuses
            .Select(b => new FranchiseLeadCodeOption { Code = b.Key, Name = b.Value })
            .ToList()
    };

    /// <summary>
    /// Channels reuse the status option shape: the numeric enum value plus its description text,
    /// the same way status options are built.
    /// </summary>
    private static FranchiseLeadStatusOption ChannelOption(FranchiseLeadChannel channel) => new()
    {
        Value = (int)channel,
        Name = channel.GetDescription()
    };
}
