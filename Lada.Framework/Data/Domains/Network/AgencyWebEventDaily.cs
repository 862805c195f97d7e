namespace Lada.Framework.Data.Domains.Network;

/// <summary>Số sự kiện và số phiên của một bưu cục, một loại sự kiện, một ngày (giờ Việt Nam).</summary>
public class AgencyWebEventDaily
{
    public int Id { get; set; }
    public int AgencyId { get; set; }
    public DateTime Date { get; set; }
    public AgencyWebEventType EventType { get; set; }
    public int Count { get; set; }
    public int SessionCount { get; set; }
}
