/*
 * Implements set_article_status, which moves an article between review states. The tool accepts
 * either ContentStore.Edit or ContentStore.Draft, and DenyByInput then narrows this by target.
 * From the parsed input and the caller's roles it returns a refusal text for any target other than
 * needs_data when the caller lacks Edit, or null when it has no objection. ExecuteAsync passes the
 * model and actor to the article service's SetStatus, so the transition rules live there.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Tools;

public sealed class SetArticleStatusTool()
    : ContentStoreMcpTool<ContentArticleStatusModel>(
        "set_article_status",
        "Đổi trạng thái bài",
        "Đổi trạng thái theo máy trạng thái: pending_review ↔ needs_data / hold, → needs_rewrite, → rejected; needs_data và hold cũng đi thẳng sang needs_rewrite được. " +
        "reason BẮT BUỘC khi sang hold / rejected / needs_data / needs_rewrite. " +
        "needs_data = cả bài đang chờ số liệu thật từ người trong công ty — ghi rõ chờ ai, chờ số gì vào reason, và liệt kê từng khoản ở brief.data_needed (đây là đường thay cho ô chờ [[CẦN …]] đã bỏ). " +
        "needs_rewrite = người duyệt xếp bài vào hàng đợi viết lại; reason phải nói RÕ phải sửa gì vì trợ lý viết lại đọc đúng câu đó (lấy hàng đợi bằng list_articles status=needs_rewrite), và bài chỉ thoát khỏi needs_rewrite bằng update_article khi bản sửa lành cổng chặn và đạt ≥ 70 điểm. " +
        "KHÔNG chuyển được sang approved hay published qua tool này (INVALID_TRANSITION — duyệt đăng phải qua kiểm điều kiện đăng trên màn quản trị), và bài đang ở approved/published/rejected KHÔNG xếp thẳng vào hàng viết lại được — phải rút duyệt trước, không thì kho và website lệch nhau. " +
        "Cần role ContentStore.Edit hoặc ContentStore.Draft, scope content:write — nhưng QUYỀN THEO ĐÍCH: chỉ có Draft thì chuyển được DUY NHẤT sang needs_data (đích trợ lý tự dùng sau khi viết xong mà bài thiếu số liệu thật); hold / rejected / needs_rewrite đòi Edit vì đó là phán xét của người duyệt — gọi mà không có Edit thì trả FORBIDDEN, đừng thử lại, hãy ghi khoản còn thiếu vào brief.data_needed và báo người duyệt.\n" +
        "EN: Transition article status. ContentStore.Draft may only target needs_data; other targets need ContentStore.Edit. Approval is NOT allowed here; needs_rewrite requires a reason.\n" +
        "Ví dụ: {\"article_id\":31,\"status\":\"needs_data\",\"reason\":\"chờ kế toán cước chốt phụ phí xăng dầu quý 4\"}",
        new[] { "ContentStore.Edit", "ContentStore.Draft" }, "content:write", false, true)
{
    /// Đích duy nhất của role Draft.
    private const ContentArticleStatus DichChoDraft = ContentArticleStatus.NeedsData;

    /// Quyền theo đích: có ContentStore.Edit thì chuyển sang mọi đích, không có thì chỉ sang DichChoDraft.
    protected override string DenyByInput(ContentArticleStatusModel input, McpCallerContext caller)
    {
        // Edit is checked first, so a caller holding both roles may target any status. Returning
        // null means this check raises no objection.
        if (caller.Roles.Contains("ContentStore.Edit"))
            return null;
        // The null-conditional guards a null model. A missing status passes this check, as does
        // needs_data, and both are left to SetStatus.
        var moi = input?.Status;
        if (!moi.HasValue || moi.Value == DichChoDraft)
            return null;
        // Example: a Draft-only caller asking for hold gets this text, naming hold's description
        // and needs_data in description and snake_case form. It tells the agent the limit is
        // deliberate, so the agent records missing items in brief.data_needed instead of retrying.
        return $"Chuyển sang \"{EnumHelper.GetDescription(moi.Value)}\" cần role ContentStore.Edit; tài khoản này chỉ chuyển được sang " +
               $"\"{EnumHelper.GetDescription(DichChoDraft)}\" ({McpJson.ToSnakeCase(DichChoDraft.ToString())}). " +
               "Đây là ranh giới cố ý, không phải lỗi tạm thời: xếp bài vào hàng viết lại, tạm giữ hay từ chối là phán xét của người duyệt. " +
               "Ghi khoản còn thiếu vào brief.data_needed rồi báo người duyệt.";
    }

    protected override async Task<McpToolOutcome> ExecuteAsync(
        ContentArticleStatusModel input,
        ContentActor actor,
        IServiceProvider services,
        CancellationToken cancellationToken)
    {
        var service = services.GetRequiredService<IContentArticleService>();
        // This class does not check which transitions are allowed or whether a reason is given;
        // SetStatus decides, and its result is passed whole to McpToolOutcome.From.
        var result = await service.SetStatus(input, actor);
        return McpToolOutcome.From(result);
    }
}
