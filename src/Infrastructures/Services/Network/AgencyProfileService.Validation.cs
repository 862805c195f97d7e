/*
 * Prepares and checks agency profile edits before they are applied. A staff upsert proposal has
 * its sort position fixed from the agency's stored staff rows, then the proposal is passed on to
 * RunProposalCoreAsync. Update validation runs only the checks for the field groups being changed
 * and collects every issue instead of stopping at the first one. Some checks read outside data:
 * the allowed phone prefixes from configuration, the intro corpus, goods categories and media
 * rows.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ImageMagick;
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public partial class AgencyProfileService : IAgencyProfileService
{
    // ========================================================================
    // Staff index ordering
    // ========================================================================

    private async Task<AgencyProfileResult<AgencyProfileDetailItem>> RunProposalAsync(
        int agencyId, AgencyFieldGroup group, ChangePayload p, int? expectedVersion, int currentVersion,
        AgencyProfileActor actor, AgencyProfileScope scope, ProposalRun run)
    {
        // Only an Upsert staff proposal is changed here; every other group and action goes
        // straight to the core run.
        if (group == AgencyFieldGroup.Staff)
        {
            AgencyStaffProposalModel? upsert = p.Staff;
            if (upsert != null && upsert.Action == AgencyStaffProposalAction.Upsert)
            {
                // Loads only the id and sort order of this agency's staff, which is all the
                // ordering below needs.
                var existing = await _staffRepo.Query()
                    .Where(x => x.AgencyId == agencyId)
                    .Select(x => new { x.Id, x.SortOrder })
                    .ToListAsync();

                // An id of zero or less marks a new staff row. It goes after the highest stored
                // order, not after the count, so gaps never cause a clash. For example, stored
                // orders 1, 2, 5 give 6, and no rows give 1.
                if (upsert.Id <= 0)
                {
                    upsert.SortOrder = existing.Count == 0
                        ? 1
                        : existing.Max(x => x.SortOrder) + 1;
                }
                else
                {
                    // An existing row keeps its stored order, whatever the client sent. If the id
                    // is not among this agency's staff, the client's value is left unchanged.
                    var target = existing.FirstOrDefault(x => x.Id == upsert.Id);
                    if (target != null)
                        upsert.SortOrder = target.SortOrder;
                }
            }
        }

        // The core run receives the same payload object, so it sees the SortOrder written above.
        return await RunProposalCoreAsync(
            agencyId, group, p, expectedVersion, currentVersion, actor, scope, run);
    }

    // ========================================================================
    // Field validation per group
    // ========================================================================

    private async Task<List<Issue>> ValidateUpdateAsync(
        AgencyProfileUpdateModel m,
        IReadOnlyCollection<AgencyFieldGroup> groups,
        int agencyId,
        bool revealDuplicate)
    {
        // Issues pile up across all groups; an empty list means the update passed.
        var issues = new List<Issue>();

        // A null value counts as not supplied and always passes. Length is counted in .NET string
        // characters.
        void CheckLength(string field, string? value, int max)
        {
            if (value != null && value.Length > max)
                issues.Add(new Issue("VALIDATION_ERROR", field, field + " tối đa " + max + " ký tự."));
        }

        // Each block runs only when its group is in groups, so fields outside the edited groups
        // are never checked.
        if (groups.Contains(AgencyFieldGroup.Identity))
        {
            string? nameError = AgencyProfileNaming.ValidateDisplayName(m.DisplayName);
            if (nameError != null)
                issues.Add(new Issue("INVALID_DISPLAY_NAME", "DisplayName", nameError));
        }

        if (groups.Contains(AgencyFieldGroup.Coord))
        {
            // If only one of the two coordinates is given, that is an error, reported on Latitude.
            if (m.Latitude.HasValue != m.Longitude.HasValue)
            {
                issues.Add(new Issue("INVALID_COORDINATES", "Latitude",
                    "Nhập đủ cả vĩ độ và kinh độ, hoặc bỏ trống cả hai."));
            }
            else if (m.Latitude is decimal lat && m.Longitude is decimal lng
                && !AgencyProfileValidation.IsInVietnam(lat, lng))
            {
                // The Vietnam range check is reached only when both coordinates are present.
                issues.Add(new Issue("INVALID_COORDINATES", "Latitude",
                    "Toạ độ nằm ngoài lãnh thổ Việt Nam (vĩ độ 8–24, kinh độ 102–110). Kiểm tra có dán ngược kinh độ/vĩ độ không."));
            }
            // The place id is length-checked whatever the coordinate checks found.
            CheckLength("GooglePlaceId", m.GooglePlaceId, 64);
        }

        if (groups.Contains(AgencyFieldGroup.Phone))
        {
            if (m.PhoneMain != null)
            {
                // The format check comes first. The configured prefixes are read only for a
                // well-formed number, so a bad number gets one issue, not two.
                if (!AgencyProfileValidation.IsE164Vn(m.PhoneMain))
                {
                    issues.Add(new Issue("INVALID_PHONE", "PhoneMain", "Số điện thoại chính không hợp lệ — nhập dạng 0xxx xxx xxx hoặc +84…"));
                }
                else
                {
                    string raw = await _appConfig.GetConfigValueAsync(ConfigAllowedPhonePrefixes);
                    // The same parsed prefixes are listed in the error message, so the user sees
                    // what is allowed.
                    IReadOnlyList<string> prefixes = AgencyProfileValidation.ParsePrefixes(raw);
                    if (!AgencyProfileValidation.MatchesAllowedPrefix(m.PhoneMain, prefixes))
                        issues.Add(new Issue("INVALID_PHONE", "PhoneMain",
                            "Đầu số điện thoại chính không nằm trong danh sách được phép (" + string.Join(", ", prefixes) + ")."));
                }
            }

            // The ads number gets only the format check, with no prefix rule.
            if (m.PhoneAds != null && !AgencyProfileValidation.IsE164Vn(m.PhoneAds))
                issues.Add(new Issue("INVALID_PHONE", "PhoneAds", "Số điện thoại quảng cáo không hợp lệ."));

            foreach ((string field, string? url) in new[]
            {
                ("ZaloOaUrl", m.ZaloOaUrl),
                ("FacebookUrl", m.FacebookUrl),
                ("GbpUrl", m.GbpUrl),
            })
            {
                // A link that is not http/https, too long, or both, produces a single issue for
                // that field.
                if (url != null && (!AgencyProfileValidation.IsHttpUrl(url) || url.Length > 255))
                    issues.Add(new Issue("VALIDATION_ERROR", field, field + " phải là link http/https đầy đủ, tối đa 255 ký tự."));
            }

            if (m.Email != null && (!AgencyProfileValidation.IsEmail(m.Email) || m.Email.Length > 120))
                issues.Add(new Issue("VALIDATION_ERROR", "Email", "Email không hợp lệ."));
        }

        if (groups.Contains(AgencyFieldGroup.Status))
        {
            // The paused message can get both a length issue and content issues at once.
            CheckLength("PausedMessage", m.PausedMessage, 400);
            if (m.PausedMessage != null)
                AddContentIssues(issues, new[] { new AgencyPublicText("PausedMessage", m.PausedMessage) });
        }

        if (groups.Contains(AgencyFieldGroup.Content))
        {
            var texts = new List<AgencyPublicText>();

            // Strip HTML before counting/adding
            string intro = AgencyContentRules.HtmlToText(m.Intro);
            // The intro is checked after HTML is stripped. An intro that is empty after stripping
            // adds no content text.
            if (intro.Length > 0)
                texts.Add(new AgencyPublicText("Intro", intro));

            // A null result means FaqJson could not be parsed. FAQ texts join the content check
            // only when the list also passes ValidateFaq.
            List<AgencyFaqItem>? faq = AgencyContentRules.ParseFaq(m.FaqJson);
            if (faq == null)
            {
                issues.Add(new Issue("VALIDATION_ERROR", "FaqJson",
                    "Hỏi đáp phải là mảng JSON các câu dạng {\"Q\": \"câu hỏi\", \"A\": \"câu trả lời\"}."));
            }
            else
            {
                var faqError = AgencyContentRules.ValidateFaq(faq);
                if (faqError != null)
                    issues.Add(new Issue("VALIDATION_ERROR", "FaqJson", faqError));
                else
                    texts.AddRange(AgencyContentRules.FaqTexts(faq));
            }

            // Intro and FAQ texts go through the content rules together in one call.
            AddContentIssues(issues, texts);

            // Words are counted on the stripped intro. The corpus is loaded only for intros of 150
            // words or more, so short intros cost no extra query.
            if (AgencyContentRules.CountWords(intro) >= 150)
            {
                AgencyIntroCorpus corpus = await LoadIntroCorpusAsync();
                AgencyIntroDuplicate? duplicate = corpus.FindDuplicate(agencyId, AgencyContentRules.Trigrams(intro));
                // revealDuplicate decides whether the message names the matching agency, its id
                // and the similarity percent, or stays generic.
                if (duplicate != null)
                    issues.Add(new Issue("DUPLICATE_INTRO", "Intro",
                        revealDuplicate ? "Giới thiệu giống " + duplicate.Percent + "% với bưu cục \"" + duplicate.DisplayName + "\" (#" + duplicate.AgencyId + ") — mỗi trang phải viết riêng."
                        : "Giới thiệu giống quá nhiều với trang của một bưu cục khác — mỗi trang phải viết riêng."));
            }
        }

        if (groups.Contains(AgencyFieldGroup.Goods))
        {
            if (m.AcceptsGoodsJson != null)
            {
                // Null means the JSON is not an integer array. An empty array passes and skips the
                // database query.
                List<int>? ids = AgencyProfileService.ParseIntArray(m.AcceptsGoodsJson);
                if (ids == null)
                {
                    issues.Add(new Issue("VALIDATION_ERROR", "AcceptsGoodsJson", "Loại hàng phải là mảng JSON các mã loại hàng."));
                }
                else if (ids.Count > 0)
                {
                    // Only categories of content type GoodsType count, so an id that belongs to
                    // another content type is reported as missing.
                    List<int> existing = await _categoryRepo.Query()
                        .Where(c => c.ContentType == Lada.Framework.Data.Enums.ContentType.GoodsType && ids.Contains(c.Id))
                        .Select(c => c.Id)
                        .ToListAsync();
                    // Except removes duplicates, so each missing id is reported once. For example,
                    // ids [3, 3, 9] with existing [3] give missing [9].
                    List<int> missing = ids.Except(existing).ToList();
                    if (missing.Count > 0)
                        issues.Add(new Issue("VALIDATION_ERROR", "AcceptsGoodsJson",
                            "Mã loại hàng không tồn tại: " + string.Join(", ", missing) + "."));
                }
            }

            if (m.PriceHintJson != null && !AgencyProfileService.IsJson(m.PriceHintJson, null))
                issues.Add(new Issue("VALIDATION_ERROR", "PriceHintJson", "Giá tham khảo phải là JSON hợp lệ."));

            if (m.CapabilitiesJson != null && !AgencyProfileService.IsJson(m.CapabilitiesJson, null))
                issues.Add(new Issue("VALIDATION_ERROR", "CapabilitiesJson", "Năng lực phải là JSON hợp lệ."));
        }

        if (groups.Contains(AgencyFieldGroup.Area))
        {
            CheckLength("ServiceAreaNote", m.ServiceAreaNote, 400);
        }

        if (groups.Contains(AgencyFieldGroup.Seo))
        {
            CheckLength("MetaTitle", m.MetaTitle, 70);
            CheckLength("MetaDescription", m.MetaDescription, 320);

            // A null OgMediaId skips this check. Otherwise the media row must carry this agency's
            // id.
            if (m.OgMediaId is int ogId && !await _mediaRepo.Query()
                    .AnyAsync(x => x.Id == ogId && x.AgencyId == agencyId))
                issues.Add(new Issue("VALIDATION_ERROR", "OgMediaId",
                    "Ảnh Open Graph phải là ảnh của chính bưu cục này."));
        }

        // Callers treat an empty list as success.
        return issues;
    }

    /// <summary>
    /// Each image format has a fixed numeric value, so the numbers stay the same if members are
    /// reordered.
    /// </summary>
    private enum DetectedImage
    {
        Jpeg = 0,
        Png = 1,
        WebP = 2,
    }
}
