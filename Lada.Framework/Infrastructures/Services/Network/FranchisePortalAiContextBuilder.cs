/*
 * Turns a loaded FranchisePortalAiContext into a FranchisePortalAiPrompt. Build first writes a
 * head holding the rules, the customer and date, an expiry note, the background text and the
 * titles of locked sections. It then adds the PriceText block and fills what is left of
 * MaxContextChars with open sections. The head is never cut against the ceiling. Each section
 * becomes one FranchisePortalAiSectionUse that records the characters taken and whether its text
 * was cut.
 */
using System.Globalization;
using System.Text;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>
/// Builds the assistant's system text from a loaded context: rules, background text, the open
/// sections' text and the code's prices, cut to the saved character ceiling. Locked sections are
/// named only, so the assistant can say they are not open yet.
/// </summary>
public static class FranchisePortalAiContextBuilder
{
    /// <summary>
    /// Vietnamese culture formats the date and the "N0" amounts, so thousands are grouped the vi-VN
    /// way.
    /// </summary>
    private static readonly CultureInfo Vi = CultureInfo.GetCultureInfo("vi-VN");

    public static FranchisePortalAiPrompt Build(FranchisePortalAiContext context)
    {
        var head = new StringBuilder();
        head.AppendLine("Bạn là trợ lý tư vấn nhượng quyền bưu cục FENLELIX Express, trả lời khách bằng tiếng Việt, ngắn gọn, lịch sự.");
        head.AppendLine("Chỉ dùng thông tin bên dưới. Không bịa số liệu; điều gì không có ở đây thì nói chưa có thông tin và mời khách hỏi nhân viên phụ trách.");
        head.AppendLine($"Khách: {context.CustomerName}. Hôm nay: {context.Now.ToString("dd/MM/yyyy", Vi)}.");
        if (!context.AccessCodeIsAlive)
            head.AppendLine("Mã truy cập của khách đã hết hạn hoặc bị thu hồi — nhắc khách liên hệ nhân viên để được cấp lại.");
        if (!string.IsNullOrWhiteSpace(context.Knowledge))
        {
            head.AppendLine();
            head.AppendLine("## Thông tin nền");
            head.AppendLine(context.Knowledge.Trim());
        }

        var locked = context.Sections.Where(s => !s.IsUnlocked).Select(s => s.Title).ToList();
        if (locked.Count > 0)
        {
            head.AppendLine();
            head.AppendLine("## Mục chưa mở cho khách (không tiết lộ nội dung)");
            head.AppendLine(string.Join("; ", locked));
        }

        var price = PriceText(context);
        var body = new StringBuilder(head.ToString());
        bool includesPrice = false;
        // The price block goes in whole or not at all. With a ceiling of 8,000, a head of 3,000
        // and a price block of 6,000, it is dropped, IncludesPrice stays false, and the sections
        // share the 5,000 left.
        if (price is not null && body.Length + price.Length <= context.MaxContextChars)
        {
            body.AppendLine().Append(price);
            includesPrice = true;
        }

        // Open sections take what is left of the ceiling in portal order; the first that does not
        // fit is cut and the ones after it get nothing.
        var uses = new List<FranchisePortalAiSectionUse>();
        foreach (var section in context.Sections)
        {
            // Locked, data and empty sections are still listed with 0 characters, so every section
            // appears in Sections.
            if (!section.IsUnlocked || section.IsDataSection || section.Text.Length == 0)
            {
                uses.Add(new(section.SectionId, section.Title, section.IsUnlocked, 0, false));
                continue;
            }
            var header = $"\n## {section.Title}\n";
            // The header counts against the room. With a ceiling of 10,000, a body of 9,900 and a
            // header of 20, the room is 80. At room 0 the header is skipped, and a non-empty text
            // is marked cut.
            int room = Math.Max(0, context.MaxContextChars - body.Length - header.Length);
            int take = Math.Min(room, section.Text.Length);
            if (take > 0)
                body.Append(header).AppendLine(section.Text[..take]);
            uses.Add(new(section.SectionId, section.Title, true, take, take < section.Text.Length));
        }

        return new FranchisePortalAiPrompt
        {
            System = body.ToString(),
            IncludesPrice = includesPrice,
            AccessCodeIsAlive = context.AccessCodeIsAlive,
            Sections = uses,
        };
    }

    private static string? PriceText(FranchisePortalAiContext context)
    {
        // With no price lines this returns null, and Build leaves out the price block.
        if (context.PriceLines.Count == 0) return null;
        var text = new StringBuilder();
        text.AppendLine("## Bảng giá nhượng quyền theo phường/xã của khách (VNĐ)");
        if (context.PackageText is not null) text.AppendLine("Gói: " + context.PackageText);
        foreach (var l in context.PriceLines)
            text.AppendLine($"- {l.WardName}, {l.ProvinceName}: phí nhượng quyền {l.FranchisePrice.ToString("N0", Vi)}, " +
                            $"ký quỹ sản lượng {l.VolumeDeposit.ToString("N0", Vi)}, sản lượng dự kiến {l.ExpectedVolume.ToString("N0", Vi)}");
        return text.ToString();
    }
}
