/*
 * Exposes the create_article_draft MCP tool, which hands a full ContentArticleModel payload to
 * IContentArticleService.CreateDraft and turns the service result into an McpToolOutcome. The
 * base-class arguments carry the tool's name, title and the description the assistant reads. They
 * also carry the single accepted role ContentStore.Draft and the content:write scope, in the same
 * shape that McpToolGuard.AuthorizeAsync checks. The checks and the ALREADY_EXISTS rule that the
 * description lists are not done here; this class only forwards the payload and wraps the result.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Tools;

/// <summary>
/// Tool tạo bài nháp 4 phần. Input schema <b>là</b>
/// <see cref="ContentArticleModel"/>.
/// </summary>
public sealed class CreateArticleDraftTool() : ContentStoreMcpTool<ContentArticleModel>(
    name: "create_article_draft",
    title: "Lưu bài nháp 4 phần",
    description:
        "Lưu trọn một bài nháp 4 phần (brief · thân bài Markdown · bộ ảnh · phiếu tự chấm) " +
        "cho một topic_code đang queued. Server chạy đúng thứ tự: kiểm đề, kiểm slug, cổng chặn " +
        "nội dung (vi phạm cứng → CONTENT_GATE_FAILED kèm errors[] có field/position, KHÔNG lưu gì), " +
        "kiểm phiếu chấm (total ≠ Σ → SCORE_INCONSISTENT), kiểm bộ ảnh (→ IMAGE_SPEC_INVALID); " +
        "total < 70 hoặc gate_passed=false vẫn lưu nhưng ép needs_rewrite. Gọi lại cùng topic_code " +
        "→ ALREADY_EXISTS kèm extra.article_id (muốn sửa dùng update_article). Thân bài ≤ 200 KB. " +
        "SỐ LIỆU: viết bài TRỌN VẸN, KHÔNG để ô chờ [[CẦN …]] (cơ chế ô chờ bỏ từ 2026-09-12). Số chưa chắc thì viết định tính (\"tuỳ tuyến và khối lượng\", " +
        "\"gọi tổng đài để báo giá\") — không bịa số — rồi liệt kê thứ cần người thật xác nhận vào " +
        "brief.data_needed; nó hiện ở tab Brief của màn duyệt. Cả bài phụ thuộc số chưa có thì vẫn lưu " +
        "nháp, sau đó set_article_status status=needs_data kèm reason (needs_data là đích DUY NHẤT role " +
        "ContentStore.Draft tự chuyển được; hold/rejected/needs_rewrite trả FORBIDDEN vì là việc của " +
        "người duyệt). Ghi chú trong brief (data_needed, editorial_notes, audience) KHÔNG lên website nên cổng " +
        "chặn chỉ cảnh báo chứ không chặn ở đó — cứ viết ghi chú bằng lời tự nhiên, không phải né " +
        "chữ. Còn sót [[CẦN …]] thì vẫn lưu, kèm cảnh báo LEGACY_PLACEHOLDER trong warnings[]. Cần role ContentStore.Draft, " +
        "scope content:write.\n" +
        "EN: Create the full 4-part article draft in one call; write complete copy with no " +
        "placeholders — list missing figures in brief.data_needed. Hard content-gate violations reject the whole payload.\n" +
        "Ví dụ (rút gọn): " +
        "{\"topic_code\":\"W2-01\",\"slug\":\"…\",\"title\":\"…\",\"alt_titles\":[\"…\",\"…\"]," +
        "\"meta_description\":\"…\",\"search_intent\":\"transactional\",\"primary_keyword\":\"…\"," +
        "\"brief\":{\"pillar_link\":\"/dich-vu/…\",\"lateral_links\":[\"…\",\"…\"]," +
        "\"data_needed\":[\"phụ phí xăng dầu quý 4 — kế toán cước chốt\"]}," +
        "\"body_markdown\":\"## …\",\"faq\":[{\"q\":\"…\",\"a\":\"…\"}]," +
        "\"images\":[{\"order_no\":1,\"role\":\"thumbnail_og\",\"decision\":\"ai_prompt\"," +
        "\"frame_code\":\"E1\",\"lane\":\"A\",\"tool\":\"gpt_image_2\",\"width_px\":1200," +
        "\"height_px\":800,\"prompt_en\":\"…\"}]," +
        "\"self_score\":{\"gate_passed\":true,\"sections\":{\"A_facts\":{\"max\":20,\"score\":18}}," +
        "\"total\":84,\"verdict\":\"pass\",\"reviewer_todos\":[\"…\",\"…\",\"…\"]}," +
        "\"drafted_by\":\"claude-routine\"}",
    anyOfRoles: ["ContentStore.Draft"],
    requiredScope: "content:write",
    isReadOnly: false,
    true)
{
    // Receives the deserialized model and the acting user as a ContentActor, which is the identity
    // the service records for the draft; when built by McpCallerContext.ToActor, its client string
    // is already capped at 100 characters.
    protected override async Task<McpToolOutcome> ExecuteAsync(
        ContentArticleModel input, ContentActor actor, IServiceProvider services, CancellationToken cancellationToken)
    {
        // The service is resolved from the per-call provider because the tool class has a
        // parameterless constructor and holds no dependencies of its own.
        var result = await services.GetRequiredService<IContentArticleService>().CreateDraft(input, actor);
        // From copies Data only on success and ErrorCode only on failure, and turns a null Message
        // into empty. It also snake-cases each issue's field path and each Extra key, so a
        // rejected draft comes back as an explicit failed outcome rather than a thrown exception.
        return McpToolOutcome.From(result);
    }
}
