/*
 * Decides whether a proposed slug can be used. The input is trimmed and its length and pattern are
 * checked, then it is looked up first among articles and then among URL records. If it is taken,
 * SuggestSlug supplies an alternative, and everything is returned in one ContentSlugCheckModel.
 */
using Lada.Framework.Data.Domains.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using LadaContentStore = Lada.Framework.Data.Domains.ContentStore;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

public partial class ContentArticleService : IContentArticleService
{
    public async Task<ContentSlugCheckModel> CheckSlug(string slug)
    {
        // A null slug becomes empty, so it fails the length check instead of throwing.
        slug = (slug ?? string.Empty).Trim();

        var result = new ContentSlugCheckModel { Slug = slug };
        if (slug.Length == 0 || slug.Length > SlugMaxLength || !SlugRegex.IsMatch(slug))
        {
            result.Available = false;
            result.Message = $"Slug chỉ gồm a-z, 0-9 và dấu gạch ngang giữa các cụm, tối đa {SlugMaxLength} ký tự";
            return result;
        }

        var taken = await _articleRepo.Query()
            .Where(a => a.Slug == slug)
            .Select(a => new { a.Id })
            .FirstOrDefaultAsync();

        // URL records are queried only when no article matched, so TakenBy names one owner, for
        // example "ContentArticle #42".
        if (taken != null)
            result.TakenBy = $"{nameof(LadaContentStore.ContentArticle)} #{taken.Id}";
        else
        {
            var inUrlRecords = await _urlRecordRepo.QueryAll()
                .AnyAsync(u => u.Slug == slug);
            if (inUrlRecords)
                result.TakenBy = nameof(UrlRecord);
        }

        result.Available = result.TakenBy == null;
        if (!result.Available)
        {
            result.Suggestion = await SuggestSlug(slug);
            // A null suggestion gets a message quoting the tried range; with five tries, slug
            // "foo" shows foo-2…foo-6.
            if (result.Suggestion == null)
                result.Message = $"Đã thử {SlugSuggestionTries} biến thể {slug}-2…{slug}-{SlugSuggestionTries + 1} nhưng đều bận — đặt slug khác";
        }
        return result;
    }
}
