/*
 * Exposes the update_article MCP tool, which passes a ContentArticleUpdateModel patch and the
 * acting user to IContentArticleService.Update and returns the service result as an
 * McpToolOutcome. Unlike the draft tool, it accepts either ContentStore.Draft or
 * ContentStore.Edit, still under the content:write scope. The version check, the rule that a null
 * patch field is kept, and the move from needs_rewrite to pending_review that the description
 * tells the assistant about all belong to the service.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Tools;

/// <summary>Tool sửa bài. Input schema là <see cref="ContentArticleUpdateModel"/>.</summary>
public sealed class UpdateArticleTool() : ContentStoreMcpTool<ContentArticleUpdateModel>(
    name: "update_article",
    title: "Sửa bài đã lưu",
    description:
        "Sửa một phần bài (title, alt_titles, meta_description, body_markdown, faq, brief, footer, cta, " +
        "self_score) với expected_version = số phiên bản đang cầm; lệch → VERSION_CONFLICT kèm " +
        "extra.current_version để hợp nhất. Trường trong patch = null thì giữ nguyên, có giá trị thì " +
        "thay cả trường. Bài needs_rewrite sửa xong tự về pending_review. SỐ LIỆU: viết bài TRỌN " +
        "VẸN, KHÔNG để ô chờ [[CẦN …]] (cơ chế ô chờ bỏ từ 2026-09-12). Số chưa chắc thì viết định tính " +
        "(\"tuỳ tuyến và khối lượng\", \"gọi tổng đài để báo giá\") — không bịa số — rồi liệt kê thứ cần người thật xác nhận vào " +
        "brief.data_needed; nó hiện ở tab Brief của màn duyệt. Cả bài phụ thuộc số chưa có thì vẫn lưu " +
        "nháp, sau đó set_article_status status=needs_data kèm reason (needs_data là đích DUY NHẤT role " +
        "ContentStore.Draft tự chuyển được; hold/rejected/needs_rewrite trả FORBIDDEN vì là việc của " +
        "người duyệt). Ghi chú trong brief (data_needed, editorial_notes, audience) KHÔNG lên website nên cổng " +
        "chặn chỉ cảnh báo chứ không chặn ở đó — cứ viết ghi chú bằng lời tự nhiên, không phải né " +
        "chữ. Đây cũng là đường dọn nốt [[CẦN …]] của bài cũ: thay đoạn đó bằng câu viết trọn. Cần role ContentStore.Draft " +
        "hoặc ContentStore.Edit, scope content:write.\n" +
        "EN: Patch an article with optimistic concurrency (expected_version).\n" +
        "Ví dụ: {\"topic_code\":\"W2-01\",\"expected_version\":1,\"patch\":{\"meta_description\":\"…\"}," +
        "\"change_note\":\"rút meta còn 155 ký tự\"}",
    // Soát viên sửa bài — mở ra cho chuỗi duyệt (§18.2.2).
    anyOfRoles: ["ContentStore.Draft", "ContentStore.Edit"],
    requiredScope: "content:write",
    isReadOnly: false,
    false)
{
    // The whole update model, including expected_version and the patch, reaches the service
    // unchanged; this method adds no checks of its own.
    protected override async Task<McpToolOutcome> ExecuteAsync(
        ContentArticleUpdateModel input, ContentActor actor, IServiceProvider services, CancellationToken cancellationToken)
    {
        var result = await services.GetRequiredService<IContentArticleService>().Update(input, actor);
        // Extra entries from the service survive the conversion with snake_case keys, so metadata
        // returned on a conflict, such as the current version, reaches the assistant in the form
        // the description names.
        return McpToolOutcome.From(result);
    }
}
