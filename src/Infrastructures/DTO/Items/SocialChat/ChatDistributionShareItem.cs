namespace Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;

/// <summary>Phần trăm số hội thoại của một kênh mà một nhân viên gánh, và lệch bao nhiêu điểm so với đúng phần mình phải gánh.</summary>
public class ChatDistributionShareItem
{
    /// <summary>
    /// One staff member's share of a channel's conversations in the period.
    /// </summary>
    public int ChatChannelId { get; set; }
    public string ChannelName { get; set; } = string.Empty;
    public int StaffId { get; set; }
    public string StaffName { get; set; } = string.Empty;
    public decimal Weight { get; set; }
    /// <summary>Số hội thoại trong kỳ mà quyết định gán cho người này trên đúng kênh này.</summary>
    public int AssignedCount { get; set; }
    /// <summary>
    /// Actual share, for example 12 of 40 conversations is 30 percent.
    /// </summary>
    public decimal SharePercent { get; set; }
    /// <summary>
    /// The share the staff member's weight entitles them to, for example weight 1 of a total 4 is
    /// 25 percent.
    /// </summary>
    public decimal ExpectedPercent { get; set; }
    /// <summary>
    /// SharePercent minus ExpectedPercent: 30 minus 25 gives 5 points over.
    /// </summary>
    public decimal DeviationPoints { get; set; }
}

/// <summary>Tình hình rải của riêng một kênh trong kỳ báo cáo.</summary>
public class ChatDistributionChannelShare
{
    /// <summary>
    /// Distribution figures of one channel, kept separate from other channels.
    /// </summary>
    public int ChatChannelId { get; set; }
    public string ChannelName { get; set; } = string.Empty;
    public int DecisionCount { get; set; }
    /// <summary>Số hội thoại được gán cho NHÂN VIÊN CỦA CHÍNH KÊNH NÀY.</summary>
    public int AssignedCount { get; set; }
    /// <summary>Số hội thoại khách lại rơi đúng vị trí cũ.</summary>
    public int StickyCount { get; set; }
    /// <summary>Số quyết định không có ứng viên — mọi người đều không đạt luật.</summary>
    public int NoCandidateCount { get; set; }
    /// <summary>
    /// Number of staff taking part in this channel's report.
    /// </summary>
    public int StaffCount { get; set; }
    /// <summary>
    /// Độ lệch lớn nhất giữa các cặp nhân viên trong kỳ.
    /// </summary>
    public decimal MaxPairDeviationPercent { get; set; }
    /// <summary>Nói rõ số mẫu kỳ này có thể kiểm tra được hay không.</summary>
    public string ReliabilityNote { get; set; } = string.Empty;
    /// <summary>
    /// One entry per staff member of the channel.
    /// </summary>
    public List<ChatDistributionShareItem> Staff { get; set; } = new();
}
