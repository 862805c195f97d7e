/*
 * Assigns or clears an article's author and checker. It loads the article for editing and refuses
 * while the article is in Reviewing or PendingApproval. Each supplied ID must match an existing,
 * active author. The article update and an audit entry are then written in one transaction, and
 * the saved detail is returned.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

using System.Text.Json;
using Dapper;
using Lada.Framework.Data.Domains.ContentStore;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

public partial class ContentArticleService : IContentArticleService
{
    /// <summary>
    /// Gán người cho bài (AuthorId/CheckerId).
    /// </summary>
    public async Task<ContentStoreResult<ContentArticleDetailModel>> SetPeople(ContentArticlePeopleModel model, ContentActor actor)
    {
        // A null actor becomes an empty one, so Touch and the audit entry still receive an object.
        actor ??= new ContentActor();

        if (model == null)
            return ContentStoreResult<ContentArticleDetailModel>.Fail("VALIDATION_ERROR", "Thiếu payload gán người");

        var bài = await FindForEdit(model.ArticleId);
        if (bài == null)
            return ContentStoreResult<ContentArticleDetailModel>.Fail("ARTICLE_NOT_FOUND", NotFoundMessage(model.ArticleId));

        // Bài đã vào bước duyệt phải rút lại duyệt trước khi đổi tác giả / người kiểm tra.
        if (bài.Status == ContentArticleStatus.Reviewing || bài.Status == ContentArticleStatus.PendingApproval)
        {
            return ContentStoreResult<ContentArticleDetailModel>.Fail(
                "INVALID_TRANSITION",
                $"Bài #{bài.Id} đang ở \"{bài.Status.GetDescription()}\" — rút lại duyệt " +
                "(POST ContentArticle/RevokeApproval, role ContentStore.Approve) trước khi đổi tác giả / người kiểm tra",
                null,
                new Dictionary<string, object?> { ["Status"] = bài.Status.ToString() });
        }

        // Người được gán phải là tác giả đang hoạt động; thiếu / ngừng hoạt động thì báo lỗi.
        ContentStoreValidationResult kiểm_tra = new();
        // Both fields go through one loop so errors collect per field instead of stopping at the
        // first: an unknown AuthorId plus an inactive CheckerId yield two errors.
        foreach ((int? id, string trường) in new (int? Id, string Field)[] { (model.AuthorId, "AuthorId"), (model.CheckerId, "CheckerId") })
        {
            // A null ID skips the check but is still written below, so it clears that assignment.
            if (id is not int tác_giả_id) continue;

            ContentAuthor? tác_giả = await _authorRepo.Query().FirstOrDefaultAsync(a => a.Id == tác_giả_id);
            if (tác_giả == null)
                kiểm_tra.AddError("VALIDATION_ERROR", "AUTHOR_NOT_FOUND", trường, $"Không có tác giả #{tác_giả_id}");
            else if (!tác_giả.IsActive)
                kiểm_tra.AddError("VALIDATION_ERROR", "AUTHOR_INACTIVE", trường, $"Tác giả \"{tác_giả.FullName}\" đã ngừng hoạt động, không gán bài mới");
        }

        if (!kiểm_tra.IsValid)
            return ContentStoreResult<ContentArticleDetailModel>.FromValidation(kiểm_tra);

        // One timestamp is shared by Touch and the audit entry so both record the same moment.
        DateTimeOffset thời_điểm = DateTimeOffset.UtcNow;

        bài.AuthorId = model.AuthorId;
        bài.CheckerId = model.CheckerId;
        Touch(bài, actor, thời_điểm);

        // The article update and its audit row commit together; if either throws, both are rolled
        // back and the exception is rethrown.
        using var giao_dịch = _articleRepo.BeginTransaction();
        try
        {
            await _articleRepo.UpdateAsync(bài);

            await _auditRepo.InsertAsync(ContentAuditLogFactory.Create(actor, "set_article_people", nameof(ContentArticle), bài.Id,
                ContentStoreJson.Serialize(new { bài.AuthorId, bài.CheckerId }), thời_điểm));

            await giao_dịch.CommitAsync();
        }
        catch
        {
            await giao_dịch.RollbackAsync();
            throw;
        }

        // The result is reloaded through GetById after the commit, so it reflects the stored
        // state.
        return ContentStoreResult<ContentArticleDetailModel>.Ok(await GetById(bài.Id));
    }
}
