/*
 * Validates media text and image files, maps stored media paths, changes slugs while keeping
 * redirect history, and reads and restores profile versions. ChangeSlug and Reopen both use
 * MoveSlugToHistoryAsync, which only prepares inserts and updates in a SlugHistoryWrites object
 * that CommitAsync applies later. RestoreVersion parses a stored snapshot, then asks four restore
 * helpers in turn to fill a shared change map, a notice list and a list of deferred row writes. It
 * commits only when the change map is not empty, running those deferred writes inside the commit.
 * Restored profile fields are merged over the current values and applied group by group, and any
 * group that fails current validation keeps its present values.
 */
using AutoMapper;
using Google.Apis.Auth.OAuth2;
using ImageMagick;
using IdentityModel;
using Lada.Framework.Data;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;
using System.Text.Json.Serialization;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    public partial class AgencyProfileService : IAgencyProfileService
    {
        private static List<Issue> ValidateMediaText(AgencyMediaRole role, string? altText, string? caption, int mediaId)
        {
            // Issues are collected rather than returned at the first failure, so one response can
            // report role, alt text, caption and content problems together.
            var issues = new List<Issue>();
            if (!Enum.IsDefined(role))
                issues.Add(new Issue("VALIDATION_ERROR", nameof(AgencyMediaUpdateModel.Role), "Vai ảnh phải là Ảnh bìa, Thư viện ảnh, Đội ngũ hoặc Xe."));
            // Alt text is required, so null fails; caption is optional. Both share the
            // MediaTextMaxLength limit.
            if (altText == null || altText.Length > MediaTextMaxLength)
                issues.Add(new Issue("VALIDATION_ERROR", nameof(AgencyMediaUpdateModel.AltText), $"Mô tả ảnh (alt) bắt buộc, tối đa {MediaTextMaxLength} ký tự — tả ngắn ảnh chụp gì, ví dụ \"Mặt tiền bưu cục Hải Phòng\"."));
            if (caption != null && caption.Length > MediaTextMaxLength)
                issues.Add(new Issue("VALIDATION_ERROR", nameof(AgencyMediaUpdateModel.Caption), $"Chú thích ảnh tối đa {MediaTextMaxLength} ký tự."));
            AddContentIssues(issues, AgencyContentRules.MediaTexts(mediaId, altText, caption));
            return issues;
        }

        /// <summary>
        /// The type is judged from the leading bytes only, against fixed signatures of three, eight
        /// and twelve bytes. Each length guard runs before its slice, so a short buffer never
        /// slices out of range. Empty or unmatched input returns null.
        /// </summary>
        private static DetectedImage? DetectImage(ReadOnlySpan<byte> bytes)
        {
            if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF) return DetectedImage.Jpeg;
            if (bytes.Length >= 8 && bytes[..8].SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })) return DetectedImage.Png;
            if (bytes.Length >= 12 && bytes[..4].SequenceEqual("RIFF"u8) && bytes[8..12].SequenceEqual("WEBP"u8)) return DetectedImage.WebP;
            return null;
        }

        /// <summary>
        /// Decodes the header and requires its format to agree with the family found by
        /// DetectImage, with non-zero width and height and a pixel count within MaxMediaPixels.
        /// Returns null when the image is acceptable, otherwise a user-facing message.
        /// </summary>
        private static string? CheckImageHeader(byte[] bytes, DetectedImage detected)
        {
            try
            {
                var info = new MagickImageInfo(bytes);
                var formatOk = detected switch
                {
                    DetectedImage.Jpeg => info.Format is MagickFormat.Jpeg or MagickFormat.Jpg or MagickFormat.Pjpeg,
                    DetectedImage.Png => info.Format is >= MagickFormat.Png and <= MagickFormat.Png8,
                    _ => info.Format == MagickFormat.WebP
                };
                if (!formatOk || info.Width == 0 || info.Height == 0)
                    return "File ảnh hỏng hoặc không đúng định dạng — thử xuất lại ảnh rồi tải lên.";
                // The product is computed as long so large sides cannot overflow int. For example,
                // 50,000 × 50,000 = 2,500,000,000, which is above int.MaxValue.
                if ((long)info.Width * info.Height > MaxMediaPixels)
                    return $"Ảnh quá lớn ({info.Width}×{info.Height} điểm ảnh, tối đa {MaxMediaPixels / 1_000_000} triệu) — thu nhỏ ảnh rồi tải lên lại.";
                return null;
            }
            catch (MagickException)
            {
                return "File ảnh hỏng hoặc không đọc được — thử xuất lại ảnh rồi tải lên.";
            }
        }


        /// <summary>
        /// Turns an absolute path under the configured Media.RootPath into a relative one and
        /// returns anything else unchanged, including when either value is blank. For example, root
        /// "/srv/media" and file "/srv/media/a/b.jpg" give "a/b.jpg".
        /// </summary>
        private async Task<string> ToStoredMediaPathAsync(string systemPath)
        {
            var root = await _appConfig.GetConfigValueAsync("Media.RootPath");
            if (!string.IsNullOrWhiteSpace(root) && !string.IsNullOrWhiteSpace(systemPath))
            {
                // The root gets exactly one trailing separator, so "/srv/media2/c.jpg" is not
                // treated as inside "/srv/media"; the prefix test ignores case.
                string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fileFull = Path.GetFullPath(systemPath);
                if (fileFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) return Path.GetRelativePath(rootFull, fileFull);
            }
            return systemPath;
        }

        #region Đổi đường dẫn trang

        /// <summary>Đổi đường dẫn trang bưu cục (quyền AgencyProfile.ChangeSlug). Slug cũ được ghi vào lịch sử để chuyển hướng; chọn lại một slug cũ của chính bưu cục thì lấy nó ra khỏi lịch sử. Mỗi lần đổi ghi một phiên bản.</summary>
        public Task<AgencyProfileResult<AgencyProfileDetailItem>> ChangeSlug(AgencyProfileChangeSlugModel model, AgencyProfileActor actor) =>
            Guarded(async () =>
            {
                var scope = await RequireAccessAsync(actor, model.AgencyId);
                if (!scope.HasRole("AgencyProfile.ChangeSlug")) return Forbidden("Bạn không có quyền đổi đường dẫn trang bưu cục.");

                var profile = await FindProfileAsync(model.AgencyId);
                if (profile is null) return NotFound(model.AgencyId);
                if (model.ExpectedVersion is { } expected && expected != profile.VersionNo) return await ConflictAsync(profile, scope, expected);

                // A null slug becomes empty and then fails the validity check instead of throwing.
                var slug = model.NewSlug?.Trim() ?? string.Empty;
                if (!AgencyProfileNaming.IsValidSlug(slug))
                    return Fail("INVALID_SLUG",
                        "Đường dẫn chỉ gồm chữ thường không dấu, chữ số và dấu gạch ngang, dài 3–120 ký tự (ví dụ hai-phong-le-chan).", nameof(model.NewSlug));
                if (AgencyProfileNaming.IsReservedSlug(slug))
                    return Fail("INVALID_SLUG", $"\"{slug}\" là đường dẫn dành riêng của trang bưu cục — chọn đường dẫn khác, ví dụ theo tên khu vực.", nameof(model.NewSlug));
                // Choosing the current slug again returns the detail without creating a version.
                if (slug == profile.Slug) return AgencyProfileResult<AgencyProfileDetailItem>.Ok(await BuildDetailAsync(profile, scope), "");

                var slugOwner = await _profileRepo.Query().AnyAsync(p => p.Slug == slug && p.AgencyId != profile.AgencyId);
                // A slug in live use by another profile is refused outright.
                if (slugOwner) return SlugTaken(slug, "đang là đường dẫn của bưu cục khác");

                // A slug found in the history of another agency is refused, because its old links
                // still lead there. A slug found in this agency's own history is restored below.
                var history = await _slugHistoryRepo.QueryAll().FirstOrDefaultAsync(h => h.OldSlug == slug);
                if (history is not null && history.AgencyId != profile.AgencyId)
                    return SlugTaken(slug, "đã từng là đường dẫn của bưu cục khác — link cũ ngoài internet vẫn chuyển về bưu cục đó");

                var now = DateTimeOffset.Now;
                var oldSlug = profile.Slug;
                // The current slug goes into history, and a restored history entry is marked
                // deleted in the same writes object, so both changes are applied by the single
                // commit.
                var writes = await MoveSlugToHistoryAsync(profile.AgencyId, oldSlug, actor, now);

                if (history is not null) { history.IsDeleted = true; Stamp(history, actor, now, false); writes.Updates.Add(history); }
                profile.Slug = slug;
                var changes = new { changes = new { slug = new { from = oldSlug, to = slug } }, restored = history is not null };
                try
                {
                    await CommitAsync(profile, actor, "ChangeSlug", changes, model.ChangeNote, contentChanged: true, writes.ApplyAsync);
                }
                catch (Exception ex) when (MentionsIndex(ex, "UX_AgencyProfile_Slug") || MentionsIndex(ex, "UX_AgencySlugHistory_OldSlug"))
                {
                    return SlugTaken(slug, "vừa bị hồ sơ khác dùng");
                }
                return AgencyProfileResult<AgencyProfileDetailItem>.Ok(await BuildDetailAsync(profile, scope), history is not null
                    ? $"Đã quay về đường dẫn cũ \"{slug}\"; \"{oldSlug}\" chuyển hướng về đây."
                    : $"Đã đổi đường dẫn thành \"{slug}\"; \"{oldSlug}\" chuyển hướng về đây.");
            });


        /// <summary>Ghi slug cũ vào lịch sử của bưu cục; nếu slug đó đã có trong lịch sử của bưu cục khác thì để nguyên.</summary>
        private async Task<SlugHistoryWrites> MoveSlugToHistoryAsync(int agencyId, string oldSlug, AgencyProfileActor actor, DateTimeOffset now)
        {
            // If no history row exists for the slug, one is inserted. If the row belongs to this
            // agency, it is undeleted and its ChangedAt refreshed. If it belongs to another
            // agency, it is left alone and the returned writes stay empty.
            var writes = new SlugHistoryWrites(_slugHistoryRepo);
            var entry = await _slugHistoryRepo.QueryAll().FirstOrDefaultAsync(h => h.OldSlug == oldSlug);
            if (entry is null)
            {
                entry = new AgencySlugHistory { OldSlug = oldSlug, AgencyId = agencyId, ChangedAt = now };
                Stamp(entry, actor, now, true);
                writes.Inserts.Add(entry);
            }
            else if (entry.AgencyId == agencyId)
            {
                entry.IsDeleted = false;
                entry.ChangedAt = now;
                Stamp(entry, actor, now, false);
                writes.Updates.Add(entry);
            }
            return writes;
        }

        /// <summary>
        /// The failure always names NewSlug as the field, whichever operation hit the clash.
        /// </summary>
        private static AgencyProfileResult<AgencyProfileDetailItem> SlugTaken(string slug, string reason) =>
            Fail("SLUG_TAKEN", $"Đường dẫn \"{slug}\" {reason}. Chọn đường dẫn khác.", nameof(AgencyProfileChangeSlugModel.NewSlug));

        #endregion

        #region Phiên bản + khôi phục

        public Task<AgencyProfileResult<AgencyProfileVersionDetailItem>> GetVersion(int agencyId, int versionNo, AgencyProfileActor actor) =>
            Guarded(async () =>
            {
                var scope = await RequireAccessAsync(actor, agencyId);
                // The versions role is checked before anything about the profile or version is
                // read.
                if (!scope.HasRole("AgencyProfile.Versions")) return AgencyProfileResult<AgencyProfileVersionDetailItem>.Fail("FORBIDDEN", "Bạn không có quyền xem lịch sử phiên bản.", null);
                var profile = await FindProfileAsync(agencyId);
                if (profile is null) return AgencyProfileResult<AgencyProfileVersionDetailItem>.Fail("BRANCH_NOT_FOUND", $"Bưu cục #{agencyId} chưa có hồ sơ hoặc không tồn tại.", new[] { "AgencyId" });
                var version = await FindVersionAsync(agencyId, versionNo);
                if (version is null) return AgencyProfileResult<AgencyProfileVersionDetailItem>.Fail("VERSION_NOT_FOUND", $"Bưu cục #{agencyId} không có phiên bản {versionNo}.", new[] { "VersionNo" });
                var parsed = ParseSnapshot(version.SnapshotJson);
                // An unreadable snapshot returns VALIDATION_ERROR rather than throwing.
                if (parsed is null) return AgencyProfileResult<AgencyProfileVersionDetailItem>.Fail("VALIDATION_ERROR", $"Ảnh chụp phiên bản {versionNo} không đọc được.", new[] { "VersionNo" });

                return AgencyProfileResult<AgencyProfileVersionDetailItem>.Ok(new AgencyProfileVersionDetailItem
                {
                    AgencyId = agencyId, VersionNo = version.VersionNo, ChangedBy = version.ChangedBy, ChangeNote = version.ChangeNote,
                    CreatedTime = version.CreatedTime, IsCurrent = version.VersionNo == profile.VersionNo, Snapshot = parsed.Snapshot,
                }, "");
            });

        public Task<AgencyProfileResult<AgencyProfileDetailItem>> RestoreVersion(AgencyProfileRestoreModel model, AgencyProfileActor actor) =>
            Guarded(async () =>
            {
                var scope = await RequireAccessAsync(actor, model.AgencyId);
                if (!scope.HasRole("AgencyProfile.Restore")) return Forbidden("Bạn không có quyền khôi phục phiên bản hồ sơ bưu cục.");

                var profile = await FindProfileAsync(model.AgencyId);
                if (profile is null) return NotFound(model.AgencyId);
                if (model.ExpectedVersion is { } expected && expected != profile.VersionNo) return await ConflictAsync(profile, scope, expected);

                var version = await FindVersionAsync(profile.AgencyId, model.VersionNo);
                if (version is null) return Fail("VERSION_NOT_FOUND", $"Bưu cục #{profile.AgencyId} không có phiên bản {model.VersionNo}.", nameof(model.VersionNo));
                // Restoring the version that is already current returns the detail without a
                // commit.
                if (version.VersionNo == profile.VersionNo) return AgencyProfileResult<AgencyProfileDetailItem>.Ok(await BuildDetailAsync(profile, scope), "");

                var parsed = ParseSnapshot(version.SnapshotJson);
                if (parsed is null) return Fail("VALIDATION_ERROR", $"Ảnh chụp phiên bản {version.VersionNo} không đọc được.", nameof(model.VersionNo));

                var versionNo = version.VersionNo;
                var now = DateTimeOffset.Now;
                var notices = new List<string>();
                var changes = new Dictionary<string, object?>();
                // The restore helpers never write directly; they append deferred writes here, and
                // these run only inside the commit below.
                var rowWrites = new List<Func<Task>>();

                // The helpers run in this order and share changes and notices, but the last one
                // takes notices as its third argument.
                await RestoreProfileFieldsAsync(profile, parsed, versionNo, changes, notices);
                await RestoreHoursAsync(profile.AgencyId, parsed, versionNo, actor, now, rowWrites, changes, notices);
                await RestoreHourExceptionsAsync(profile.AgencyId, parsed, versionNo, actor, now, rowWrites, changes, notices);
                await RestoreRoutesAndStaffAsync(profile.AgencyId, parsed, notices, versionNo, actor, now, rowWrites, changes);

                // With no differences, no version is created, but the notices are still returned.
                if (changes.Count == 0)
                {
                    var same = AgencyProfileResult<AgencyProfileDetailItem>.Ok(await BuildDetailAsync(profile, scope), $"Nội dung phiên bản {versionNo} giống hiện tại — không tạo phiên bản mới.");
                    same.Notices = notices;
                    return same;
                }
                // An empty cleaned note is replaced by a default note naming the restored version,
                // and the deferred writes run in the order they were added.
                await CommitAsync(profile, actor, "Restore", new { fromVersion = versionNo, changes, notices }, Clean(model.ChangeNote) ?? $"Khôi phục phiên bản {versionNo}", contentChanged: true, async () =>
                {
                    foreach (var apply in rowWrites) await apply();
                });
                var ok = AgencyProfileResult<AgencyProfileDetailItem>.Ok(await BuildDetailAsync(profile, scope), $"Đã khôi phục nội dung phiên bản {versionNo} thành phiên bản {profile.VersionNo}. Trạng thái công bố, đường dẫn và ảnh giữ nguyên.");
                ok.Notices = notices;
                return ok;
            });

        private static ParsedSnapshot? ParseSnapshot(string? json)
        {
            // Blank text, a root that is not an object, and Json.NET read or conversion errors all
            // yield null.
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                if (JToken.Parse(json) is not JObject root) return null;
                // The raw object is kept so its Profile section can be merged field by field; if
                // ToObject returns null, an empty typed snapshot is used.
                return new ParsedSnapshot(root, root.ToObject<AgencyProfileSnapshot>(TolerantSnapshotSerializer) ?? new AgencyProfileSnapshot());
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Matches on both agency and number, so a version number that belongs to another agency
        /// returns null.
        /// </summary>
        private Task<AgencyProfileVersion?> FindVersionAsync(int agencyId, int versionNo) =>
            _versionRepo.Query().FirstOrDefaultAsync(v => v.AgencyId == agencyId && v.VersionNo == versionNo);

        /// <summary>Khôi phục nội dung hồ sơ: trường thiếu trong ảnh chụp lấy theo hiện tại; nhóm nào vi phạm luật hiện hành thì giữ nguyên và báo lại; ảnh chia sẻ không còn thuộc bưu cục thì giữ ảnh hiện tại.</summary>
        private async Task RestoreProfileFieldsAsync(AgencyProfile profile, ParsedSnapshot parsed, int versionNo, Dictionary<string, object?> changes, List<string> notices)
        {
            // Without a Profile section, a notice is added and no profile field is changed.
            if (parsed.Root["Profile"] is not JObject content) { notices.Add($"Phiên bản {versionNo} không có phần thông tin hồ sơ — giữ nguyên hiện tại."); return; }
            // The merge starts from the current values with the snapshot laid over them. With
            // MergeNullValueHandling.Merge, an explicit null clears a field, while an absent
            // property keeps it. For example, {"Email": null} clears Email, and a snapshot without
            // Email keeps the current one.
            var merged = JObject.FromObject(CurrentProfileSnapshot(profile), TolerantSnapshotSerializer);
            merged.Merge(content, new JsonMergeSettings { MergeNullValueHandling = MergeNullValueHandling.Merge });
            var snap = merged.ToObject<AgencyProfileSnapshotProfile>(TolerantSnapshotSerializer)!;

            // Only the listed content fields reach the candidate, so Slug, PublishStatus,
            // ClosedAt, RedirectToAgencyId and timestamps from the merged snapshot are never
            // restored here.
            var candidate = Normalize(new AgencyProfileUpdateModel
            {
                AgencyId = profile.AgencyId, DisplayName = snap.DisplayName, IsHub = snap.IsHub,
                Latitude = snap.Latitude, Longitude = snap.Longitude, GooglePlaceId = snap.GooglePlaceId,
                PhoneMain = snap.PhoneMain, PhoneAds = snap.PhoneAds, ZaloOaUrl = snap.ZaloOaUrl,
                FacebookUrl = snap.FacebookUrl, GbpUrl = snap.GbpUrl, Email = snap.Email,
                PausedMessage = snap.PausedMessage,
                Intro = snap.Intro, FaqJson = snap.FaqJson, AcceptsGoodsJson = snap.AcceptsGoodsJson,
                PriceHintJson = snap.PriceHintJson, CapabilitiesJson = snap.CapabilitiesJson,
                ServiceAreaNote = snap.ServiceAreaNote, MetaTitle = snap.MetaTitle,
                MetaDescription = snap.MetaDescription, OgMediaId = snap.OgMediaId,
            });
            notices.AddRange(PrepareContent(candidate, RestorableGroups));
            // An OG image that differs from the current one must still belong to this agency;
            // otherwise the current image is kept and a notice explains why.
            if (candidate.OgMediaId is { } ogId && ogId != profile.OgMediaId &&
                !await _mediaRepo.Query().AnyAsync(m => m.Id == ogId && m.AgencyId == profile.AgencyId))
            {
                candidate.OgMediaId = profile.OgMediaId;
                notices.Add($"Ảnh chia sẻ mạng xã hội của phiên bản {versionNo} (#{ogId}) đã bị gỡ — giữ ảnh hiện tại.");
            }

            // Each group is validated on its own, so a failing group keeps its current values
            // while the passing groups are still applied by ApplyGroup, which records into
            // changes.
            foreach (var group in RestorableGroups)
            {
                var problems = await ValidateUpdateAsync(candidate, new[] { group }, profile.AgencyId, revealDuplicate: false);
                if (problems.Count > 0)
                {
                    notices.Add($"Giữ nguyên nhóm \"{group.GetDescription()}\" hiện tại — dữ liệu phiên bản {versionNo} vi phạm luật hiện hành: " + string.Join(" ", problems.Select(i => i.Message)));
                    continue;
                }
                ApplyGroup(profile, candidate, group, changes);
            }
        }

        /// <summary>Ảnh chụp phần thông tin hồ sơ hiện tại.</summary>
        private static AgencyProfileSnapshotProfile CurrentProfileSnapshot(AgencyProfile p) => new AgencyProfileSnapshotProfile
        {
            Slug = p.Slug, DisplayName = p.DisplayName, IsHub = p.IsHub, PublishStatus = p.PublishStatus,
            PausedMessage = p.PausedMessage, ClosedAt = p.ClosedAt, RedirectToAgencyId = p.RedirectToAgencyId,
            Latitude = p.Latitude, Longitude = p.Longitude, GooglePlaceId = p.GooglePlaceId,
            PhoneMain = p.PhoneMain, PhoneAds = p.PhoneAds, ZaloOaUrl = p.ZaloOaUrl,
            FacebookUrl = p.FacebookUrl, GbpUrl = p.GbpUrl, Email = p.Email,
            Intro = p.Intro, FaqJson = p.FaqJson, AcceptsGoodsJson = p.AcceptsGoodsJson,
            PriceHintJson = p.PriceHintJson, CapabilitiesJson = p.CapabilitiesJson,
            ServiceAreaNote = p.ServiceAreaNote, MetaTitle = p.MetaTitle,
            MetaDescription = p.MetaDescription, OgMediaId = p.OgMediaId,
            PublishedAt = p.PublishedAt, ContentUpdatedAt = p.ContentUpdatedAt,
        };

        #endregion
    }
}
