/*
 * Covers the image lifecycle of an agency profile: upload, soft delete, reordering within a role,
 * approval or unapproval, and serving preview files. Each mutating method runs inside Guarded and
 * follows the same order. It resolves the caller's scope, checks field policy, loads the profile
 * and rejects a stale ExpectedVersion. It then changes entities in memory, persists them through
 * CommitAsync or WriteVersionAsync with a writeChildren callback, and finally rebuilds the detail
 * view with BuildDetailAsync. Database rows hold a stored path, and _mediaFiles moves or deletes
 * the matching files, so every DB step has a paired file step that is undone or deferred when the
 * other side fails.
 */
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Internal;
using System.Security.Principal;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public partial class AgencyProfileService
{
    /// <summary>
    /// Cheap checks come first, before anything is buffered or written: text, the per-agency count,
    /// then file size. Next come content sniffing and reprocessing, file placement, and finally the
    /// row insert, with the placed file deleted if the insert throws.
    /// </summary>
    public Task<AgencyProfileResult<AgencyProfileDetailItem>> UploadMedia(AgencyMediaUploadModel model,
        AgencyProfileActor actor)
        => Guarded(async () =>
        {
            AgencyProfileScope scope = await RequireAccessAsync(actor, model.AgencyId);
            if (!AgencyProfileFieldPolicy.CanUploadMedia(scope))
                return ForbiddenField(AgencyFieldGroup.Media);

            AgencyProfile? profile = await FindProfileAsync(model.AgencyId);
            if (profile == null)
                return NotFound(model.AgencyId);
            // The optimistic concurrency check runs only when the client sends a version; a null
            // ExpectedVersion skips it entirely.
            if (model.ExpectedVersion is int expectedUpload && expectedUpload != profile.VersionNo)
            {
                var conflictUpload = await ConflictAsync(profile, scope, expectedUpload);
                return conflictUpload;
            }

            string? altText = Clean(model.AltText);
            string? caption = Clean(model.Caption);
            // The cleaned values are the ones validated here and also the ones stored and written
            // to the change record, so the two always agree.
            List<Issue> textIssues = ValidateMediaText(model.Role, altText, caption, 0);
            if (textIssues.Count > 0)
                return FromIssues(textIssues);

            // The cap counts rows of every role for the agency, so with a cap of N an agency
            // holding N images is refused even if the new image has a different role.
            int imageCount = await _mediaRepo.Query().CountAsync(m => m.AgencyId == profile.AgencyId);
            if (imageCount >= MaxMediaPerAgency)
                return Fail("VALIDATION_ERROR",
                    $"Mỗi bưu cục tối đa {MaxMediaPerAgency} ảnh — gỡ bớt ảnh cũ trước khi tải thêm.", "File");

            IFormFile? file = model.File;
            if (file == null || file.Length == 0)
                return Fail("INVALID_MEDIA", "Chưa chọn ảnh để tải lên.", "File");
            // The message uses integer division, so a limit of 5,242,880 bytes shows as 5 MB, and
            // a limit that is not a whole number of megabytes is shown rounded down.
            if (file.Length > MaxMediaBytes)
                return Fail("INVALID_MEDIA",
                    $"Ảnh vượt quá {MaxMediaBytes / (1024 * 1024)} MB — nén hoặc chụp lại ở chất lượng thấp hơn.", "File");

            byte[] bytes;
            // The whole upload is read into memory once, so sniffing, header checks and
            // reprocessing all see the same bytes; the source stream is disposed as soon as the
            // copy finishes.
            await using (var buffer = new MemoryStream())
            {
                Stream source = file.OpenReadStream();
                await using (source)
                    await source.CopyToAsync(buffer);
                bytes = buffer.ToArray();
            }

            // The format comes from the file content, and the client's file name and content type
            // are ignored from here on.
            DetectedImage? detected = DetectImage(bytes);
            if (!detected.HasValue)
                return Fail("INVALID_MEDIA",
                    "File không phải ảnh JPEG, PNG hay WebP (kiểm theo nội dung file, không theo tên hay đuôi).",
                    "File");
            // Returns a message describing a bad header for the detected format, or null when the
            // header is acceptable.
            string? formatError = CheckImageHeader(bytes, detected.Value);
            if (formatError != null)
                return Fail("INVALID_MEDIA", formatError, "File");

            (string extension, string contentType) = detected.Value switch
            {
                DetectedImage.Jpeg => (".jpg", "image/jpeg"),
                DetectedImage.Png => (".png", "image/png"),
                _ => (".webp", "image/webp")
            };
            // `await using var` keeps this stream alive until the lambda ends, which is required
            // because the FormFile below reads from it during ProcessImageAsync.
            await using var serverStream = new MemoryStream(bytes);
            // The name is rebuilt as buu-cuc-{AgencyId}-{32 hex digits}{ext}, with the extension
            // taken from the detected format. Headers must be assigned before ContentType, because
            // FormFile stores its content type in Headers.
            var iFormfile = new FormFile(serverStream, 0, bytes.Length, "File",
                $"buu-cuc-{profile.AgencyId}-{Guid.NewGuid():N}{extension}")
            {
                Headers = new HeaderDictionary(),
                ContentType = contentType
            };
            var
                processed = await _mediaService.ProcessImageAsync(iFormfile, ImageType.AGENCY);
            // Only a REQUEST result with a non-blank message passes the service's own text
            // through; every other failure gets the generic retry message.
            if (processed.Result != Lada.Framework.DTO.Result.OK)
                return Fail("INVALID_MEDIA",
                    processed.Result == Lada.Framework.DTO.Result.REQUEST && !string.IsNullOrWhiteSpace(processed.Message)
                        ? processed.Message!
                        : "Không xử lý được ảnh — thử lại hoặc chọn ảnh khác.", "File");
            AgencyMediaRole role = model.Role;
            // When no order is given, the new image goes after the highest order in the same role.
            // If the maximum is 3 it gets 4; with no rows MaxAsync yields null, null + 1 stays
            // null, and the ?? gives 1.
            int sortOrder = model.SortOrder ?? await _mediaRepo.Query()
                                               .Where(m => m.AgencyId == profile.AgencyId && m.Role == role)
                                               .MaxAsync(m => (int?)m.SortOrder) + 1 ?? 1;
            // Without self-approve rights the upload is always pending, whatever the client sends.
            // With those rights, a missing IsApproved counts as approved.
            bool approved = AgencyProfileFieldPolicy.CanSelfApproveUpload(scope) && (model.IsApproved ?? true);
            string storedPath = await ToStoredMediaPathAsync(processed.SystemPath);
            // The approval flag selects where the file is placed. If placement reports an error,
            // every copy under the stored path is removed before failing.
            string? placeError = await _mediaFiles.PlaceNewAsync(storedPath, approved);
            if (placeError != null)
            {
                await _mediaFiles.DeleteAllAsync(storedPath);
                return Fail("INVALID_MEDIA", placeError, "File");
            }

            DateTimeOffset now = DateTimeOffset.Now;
            var media = new AgencyMedia
            {
                AgencyId = profile.AgencyId,
                Role = role,
                SystemPath = storedPath,
                Url = processed.Url,
                Width = processed.Width,
                Height = processed.Height,
                AltText = altText,
                Caption = caption,
                SortOrder = sortOrder,
                IsRealPhoto = model.IsRealPhoto,
                IsApproved = approved,
                UploadedBy = actor.UserId
            };
            // Passes true for this new row, while the update paths in this class pass false.
            Stamp(media, actor, now, true);

            // This is a mutable dictionary rather than an anonymous object so the insert callback
            // can add the Id, which exists only after the row is written. A pending upload is not
            // flagged as a content change.
            var diff = new Dictionary<string, object?>
            {
                ["Role"] = role, ["AltText"] = altText, ["Caption"] = caption,
                ["IsRealPhoto"] = model.IsRealPhoto, ["IsApproved"] = approved, ["SortOrder"] = sortOrder,
                ["Url"] = (object?)media.Url, ["Width"] = media.Width, ["Height"] = media.Height,
                ["Bytes"] = bytes.Length, ["Format"] = detected.Value.ToString()
            };
            try
            {
                await CommitAsync(profile, actor, "UploadMedia", diff, null, contentChanged: approved, writeChildren: async () =>
                {
                    await _mediaRepo.InsertAsync(media);
                    // Id mới chỉ có sau khi ghi — bổ sung vào bản ghi thay đổi.
                    diff["Id"] = media.Id;
                });
            }
            catch
            {
                // The bare `throw` rethrows the original exception after the orphaned file has
                // been removed.
                await _mediaFiles.DeleteAllAsync(storedPath); // không để lại ảnh mồ côi nếu ghi DB lỗi
                throw;
            }

            AgencyProfileDetailItem detail = await BuildDetailAsync(profile, scope);
            string message = approved
                ? "Đã tải ảnh lên."
                : "Đã tải ảnh lên — ảnh chờ duyệt trước khi hiện trên trang bưu cục.";
            return AgencyProfileResult<AgencyProfileDetailItem>.Ok(detail, message);
        });

    /// <summary>
    /// Needs general write access to the media group, not upload rights. The row is soft-deleted,
    /// and any Open Graph link and staff photo links pointing at it are cleared in the same commit.
    /// </summary>
    public Task<AgencyProfileResult<AgencyProfileDetailItem>> DeleteMedia(AgencyMediaDeleteModel model,
        AgencyProfileActor actor)
        => Guarded(async () =>
        {
            AgencyProfileScope scope = await RequireAccessAsync(actor, model.AgencyId);
            if (!AgencyProfileFieldPolicy.CanWrite(AgencyFieldGroup.Media, scope))
                return ForbiddenField(AgencyFieldGroup.Media);

            AgencyProfile? profile = await FindProfileAsync(model.AgencyId);
            if (profile == null)
                return NotFound(model.AgencyId);
            if (model.ExpectedVersion is int expectedUpdate && expectedUpdate != profile.VersionNo)
            {
                var conflictUpdate = await ConflictAsync(profile, scope, expectedUpdate);
                return conflictUpdate;
            }

            AgencyMedia? media = await FindMediaAsync(profile.AgencyId, model.Id);
            if (media == null)
                return MediaNotFound(model.Id);

            DateTimeOffset now = DateTimeOffset.Now;
            media.IsDeleted = true;
            Stamp(media, actor, now, false);
            // This must be computed before OgMediaId is cleared; the flag feeds both the change
            // record and the content-changed decision.
            bool unlinkOg = profile.OgMediaId == media.Id;
            if (unlinkOg)
                profile.OgMediaId = null;

            // Collects every staff row of this agency that uses the image, so none is left
            // pointing at a deleted row.
            List<AgencyStaffDisplay> staffRows = await _staffRepo.Query()
                                                      .Where(s => s.AgencyId == profile.AgencyId &&
                                                                  s.PhotoMediaId == media.Id)
                                                      .ToListAsync();
            foreach (AgencyStaffDisplay? row in staffRows)
            {
                row.PhotoMediaId = null;
                Stamp(row, actor, now, false);
            }

            // Deleting counts as a visible change if the image was approved, was the Open Graph
            // image, or was the photo of any staff row shown on the web. A pending image used only
            // by hidden staff gives false.
            bool statusShown = media.IsApproved || unlinkOg || staffRows.Any(s => s.ShowOnWeb);
            await CommitAsync(profile, actor, "DeleteMedia",
                new
                {
                    Id = media.Id, media.Role, media.Url, wasApproved = media.IsApproved, unlinkOg,
                    unlinkedStaffIds = staffRows.Select(s => s.Id).ToList()
                },
                null, contentChanged: statusShown,
                writeChildren: async () =>
                {
                    await _mediaRepo.UpdateAsync(media);
                    foreach (AgencyStaffDisplay row in staffRows)
                        await _staffRepo.UpdateAsync(row);
                });
            // Files are removed only after the commit returns, so a failed commit leaves both the
            // row and its files in place.
            await _mediaFiles.DeleteAllAsync(media.SystemPath);
            AgencyProfileDetailItem detail = await BuildDetailAsync(profile, scope);
            return AgencyProfileResult<AgencyProfileDetailItem>.Ok(detail);
        });

    /// <summary>
    /// The request must list every image of one role exactly once, in the new order. Each image's
    /// position becomes its 1-based SortOrder.
    /// </summary>
    public Task<AgencyProfileResult<AgencyProfileDetailItem>> ReorderMedia(AgencyMediaReorderModel model,
        AgencyProfileActor actor)
        => Guarded(async () =>
        {
            AgencyProfileScope scope = await RequireAccessAsync(actor, model.AgencyId);
            // The role is checked before the policy call, because the policy decision depends on
            // the role.
            if (!Enum.IsDefined(model.Role))
                return Fail("VALIDATION_ERROR", "Vai ảnh không hợp lệ.", "Role");
            if (!AgencyProfileFieldPolicy.CanReorderMedia(model.Role, scope))
                return ForbiddenField(AgencyFieldGroup.Media);

            AgencyProfile? profile = await FindProfileAsync(model.AgencyId);
            if (profile == null)
                return NotFound(model.AgencyId);
            if (model.ExpectedVersion is int expectedMedia && expectedMedia != profile.VersionNo)
            {
                var conflictMedia = await ConflictAsync(profile, scope, expectedMedia);
                return conflictMedia;
            }

            // Null is treated as an empty list, which passes only when the role has no images; in
            // that case nothing moves and the current detail is returned.
            List<int> ids = model.Ids ?? new List<int>();
            if (ids.Distinct().Count() != ids.Count)
                return Fail("VALIDATION_ERROR", "Danh sách ảnh bị lặp.", "Ids");

            AgencyMediaRole role = model.Role;
            List<AgencyMedia> rows = await _mediaRepo.Query()
                                          .Where(m => m.AgencyId == profile.AgencyId && m.Role == role)
                                          .ToListAsync();
            // Each unknown id gets its own error key, "Ids:{id}", so the client can mark
            // individual entries.
            List<int> unknown = ids.Where(id => rows.All(r => r.Id != id)).ToList();
            if (unknown.Count > 0)
                return AgencyProfileResult<AgencyProfileDetailItem>.Fail("MEDIA_NOT_FOUND",
                    $"Không tìm thấy ảnh {string.Join(", ", unknown.Select(e => "#" + e))} trong nhóm \"{Describe(role)}\" của bưu cục này.",
                    unknown.Select(f => "Ids:" + f).ToArray());
            // With no duplicates and no unknown ids, equal counts mean the list is a full
            // permutation. For rows {7, 9, 12} and ids [12, 7, 9], row 12 gets 1, row 7 gets 2 and
            // row 9 gets 3.
            if (ids.Count != rows.Count)
                return Fail("VALIDATION_ERROR",
                    $"Phải gửi đủ {rows.Count} ảnh của nhóm \"{Describe(role)}\" theo thứ tự mới (đang gửi {ids.Count}).",
                    "Ids");

            DateTimeOffset now = DateTimeOffset.Now;
            var moved = new List<AgencyMedia>();
            for (int i = 0; i < ids.Count; i++)
            {
                AgencyMedia row = rows.Single(r => r.Id == ids[i]);
                // Rows already in their position are neither stamped nor written, so only real
                // moves appear in the update.
                if (row.SortOrder == i + 1)
                    continue;
                row.SortOrder = i + 1;
                Stamp(row, actor, now, false);
                moved.Add(row);
            }

            // A reorder that changes nothing returns early without committing, so no version is
            // written.
            if (moved.Count == 0)
            {
                AgencyProfileDetailItem unchanged = await BuildDetailAsync(profile, scope);
                return AgencyProfileResult<AgencyProfileDetailItem>.Ok(unchanged);
            }

            await CommitAsync(profile, actor, "ReorderMedia", new { role, ids },
                null, contentChanged: moved.Any(m => m.IsApproved),
                writeChildren: async () =>
                {
                    foreach (AgencyMedia row in moved)
                        await _mediaRepo.UpdateAsync(row);
                });
            AgencyProfileDetailItem detail = await BuildDetailAsync(profile, scope);
            return AgencyProfileResult<AgencyProfileDetailItem>.Ok(detail);
        });

    /// <summary>
    /// Requires the AgencyProfile.MediaApprove role. Changing approval moves the file between its
    /// approved and pending locations, and that move is tied to the database transaction.
    /// </summary>
    public Task<AgencyProfileResult<AgencyProfileDetailItem>> ApproveMedia(AgencyMediaApproveModel model,
        AgencyProfileActor actor)
        => Guarded(async () =>
        {
            AgencyProfileScope scope = await RequireAccessAsync(actor, model.AgencyId);
            if (!scope.HasRole("AgencyProfile.MediaApprove"))
                return Forbidden("Bạn không có quyền duyệt ảnh bưu cục.");

            AgencyProfile? profile = await FindProfileAsync(model.AgencyId);
            if (profile == null)
                return NotFound(model.AgencyId);
            if (model.ExpectedVersion is int expectedApprove && expectedApprove != profile.VersionNo)
            {
                var conflictApprove = await ConflictAsync(profile, scope, expectedApprove);
                return conflictApprove;
            }

            AgencyMedia? media = await FindMediaAsync(profile.AgencyId, model.Id);
            if (media == null)
                return MediaNotFound(model.Id);
            // A request that asks for the current state succeeds without writing a version or
            // moving any file.
            if (media.IsApproved == model.IsApproved)
            {
                AgencyProfileDetailItem idempotentBuild = await BuildDetailAsync(profile, scope);
                return AgencyProfileResult<AgencyProfileDetailItem>.Ok(idempotentBuild);
            }

            // The entity is changed in memory before the transaction starts; the move-failure path
            // below sets the flag back.
            media.IsApproved = model.IsApproved;
            Stamp(media, actor, DateTimeOffset.Now, false);
            // Đổi trạng thái duyệt là dời file sang thư mục tương ứng, bên trong cùng một transaction với bản ghi DB.
            bool fileMoveStarted = false;
            Exception? moveError = null;
            // WriteVersionAsync is used inside an explicit transaction so the file move can run
            // after the DB writes but before the commit.
            using (var tx = _profileRepo.BeginTransaction())
            {
                try
                {
                    await WriteVersionAsync(profile, actor, model.IsApproved ? "ApproveMedia" : "UnapproveMedia",
                        new { media.Id, wasApproved = !model.IsApproved, nowApproved = model.IsApproved }, null,
                        contentChanged: true,
                        writeChildren: async () => await _mediaRepo.UpdateAsync(media));
                    // The flag is set before the move itself, so a move that fails partway still
                    // triggers a reverse move in the catch.
                    fileMoveStarted = true;
                    try
                    {
                        await _mediaFiles.MoveAsync(media.SystemPath, model.IsApproved);
                    }
                    catch (Exception fileError) when (fileError is
                                                          IOException or UnauthorizedAccessException
                                                          or InvalidOperationException)
                    {
                        moveError = fileError;
                        throw;
                    }

                    await tx.CommitAsync();
                }
                catch (Exception ex)
                {
                    // DB không lưu được nhưng file đã dời sai thư mục → dời ngược lại (best-effort) trước khi trả lỗi.
                    if (fileMoveStarted)
                    {
                        // Reverse-move errors of the same three types are swallowed, so the
                        // original exception still decides the outcome.
                        try { await _mediaFiles.MoveAsync(media.SystemPath, !model.IsApproved); }
                        catch (Exception
                               rollbackError) when (rollbackError is IOException or UnauthorizedAccessException
                                                        or InvalidOperationException)
                        {
                        }
                    }

                    await tx.RollbackAsync();
                    // A move failure is returned as a result rather than thrown, and the in-memory
                    // flag is restored to match the rolled-back row.
                    if (moveError != null && ReferenceEquals(ex, moveError))
                    {
                        media.IsApproved = !model.IsApproved;
                        return Fail("INVALID_MEDIA",
                            "Chưa dời được file ảnh — báo quản trị hệ thống kiểm quyền ghi và vị trí thư mục ảnh chờ duyệt (phải tách rời thư mục media — không nằm trong, không chứa nó). Trạng thái duyệt chưa đổi.",
                            nameof(model.Id));
                    }

                    // Other errors are rethrown; write conflicts are first wrapped in
                    // AgencyProfileWriteConflictException.
                    if (IsWriteConflict(ex))
                        throw new AgencyProfileWriteConflictException(ex);
                    throw;
                }
            }
            AgencyProfileDetailItem detail = await BuildDetailAsync(profile, scope);
            return AgencyProfileResult<AgencyProfileDetailItem>.Ok(detail,
                model.IsApproved ? "Đã duyệt ảnh." : "Đã bỏ duyệt ảnh — ảnh không còn hiện trên trang bưu cục.");
        });


    /// <summary>File và loại ảnh của một ảnh bưu cục — đã kiểm mã xem trước.</summary>
    public async Task<(string Path, string ContentType)?> GetMediaPreviewFile(int mediaId, string? token)
    {
        // The lookup uses the id alone, with no agency filter, so the preview token is the only
        // gate. Any failure returns null: missing row, bad token, missing file, or an extension
        // outside the three listed. For example, ".JPEG" lowercases to image/jpeg, while ".gif"
        // gives null.
        AgencyMedia? media = await _mediaRepo.Query().FirstOrDefaultAsync(m => m.Id == mediaId);
        if (media == null || !_mediaFiles.ValidatePreviewToken(media, token))
            return null;
        string? found = await _mediaFiles.ResolveExistingAsync(media.SystemPath);
        if (found == null)
            return null;
        string? type = Path.GetExtension(found).ToLowerInvariant() switch
        {
            ".webp" => "image/webp",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            _ => null
        };
        return type == null ? null : (found, type);
    }

    /// <summary>
    /// Matching on both ids makes an image of another agency look the same as a missing one.
    /// </summary>
    private Task<AgencyMedia?> FindMediaAsync(int agencyId, int mediaId)
        => _mediaRepo.Query().FirstOrDefaultAsync(m => m.Id == mediaId && m.AgencyId == agencyId);

    /// <summary>
    /// nameof yields the plain string "Id", which is used as the error field key.
    /// </summary>
    private static AgencyProfileResult<AgencyProfileDetailItem> MediaNotFound(int mediaId)
        => Fail("MEDIA_NOT_FOUND", $"Không tìm thấy ảnh #{mediaId} của bưu cục này.", nameof(AgencyMediaUpdateModel.Id));
}
