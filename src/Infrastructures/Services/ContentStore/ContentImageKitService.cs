/*
 * Keeps three catalogs used when images are generated (style base versions, image frames and
 * reference images) and offers two read views plus save and delete for each. The reads load each
 * table untracked and map rows through ToItem, and GetKit also counts ContentImage rows per style
 * base code. Each save validates the model, rejects a code already held by another row, then
 * creates or loads the entity and writes it together with a ContentAuditLog row inside one
 * transaction, rolling back and rethrowing on any error. Deletes of style bases and frames are
 * refused while ContentImage rows still hold their code as a string. Input problems come back as
 * "VALIDATION_ERROR" results rather than exceptions.
 */
using Microsoft.EntityFrameworkCore;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.ContentStore;
using Lada.Framework.Data.Repositories;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
    /// <summary>
    /// Bộ đồ dùng chung của xưởng sinh ảnh: ba danh mục + CRUD. Ba danh mục gồm STYLE BASE
    /// (mỗi dòng 1 PHIÊN BẢN), KHUÔN ẢNH và ẢNH THAM CHIẾU. Mọi thao tác ghi đều kèm một dòng
    /// audit trong cùng transaction.
    /// </summary>
    public class ContentImageKitService : IContentImageKitService
    {
        /// <summary>Trần mã phiên bản STYLE BASE.</summary>
        private const int CodeMaxLength = 50;

        /// <summary>Trần mã khuôn.</summary>
        private const int FrameCodeMaxLength = 4;

        /// <summary>Trần mã ảnh tham chiếu.</summary>
        private const int ReferenceCodeMaxLength = 64;

        /// <summary>Trần tên ảnh tham chiếu / tên hiển thị STYLE BASE.</summary>
        private const int NameMaxLength = 200;

        /// <summary>Trần tên khuôn.</summary>
        private const int FrameNameMaxLength = 100;

        /// <summary>Trần mô tả.</summary>
        private const int DescriptionMaxLength = 1000;

        /// <summary>Trần đường dẫn ảnh/link mẫu.</summary>
        private const int UrlMaxLength = 500;

        /// <summary>Trần ghi chú STYLE BASE.</summary>
        private const int NoteMaxLength = 500;

        /// <summary>
        /// One repository per catalog table, plus _imageRepo, which is only read (for usage counts
        /// and delete checks), and _auditRepo, which every save and delete writes to.
        /// </summary>
        private readonly IRepository<ContentStyleBase> _styleRepo;
        private readonly IRepository<ContentImageFrame> _frameRepo;
        private readonly IRepository<ContentImageReference> _referenceRepo;
        private readonly IRepository<ContentImage> _imageRepo;
        private readonly IRepository<ContentAuditLog> _auditRepo;

        /// <summary>
        /// All five repositories are injected and stored unchanged; each save or delete opens its
        /// transaction on the repository of the entity it writes.
        /// </summary>
        public ContentImageKitService(
            IRepository<ContentStyleBase> styleRepo,
            IRepository<ContentImageFrame> frameRepo,
            IRepository<ContentImageReference> referenceRepo,
            IRepository<ContentImage> imageRepo,
            IRepository<ContentAuditLog> auditRepo)
        {
            _styleRepo = styleRepo;
            _frameRepo = frameRepo;
            _referenceRepo = referenceRepo;
            _imageRepo = imageRepo;
            _auditRepo = auditRepo;
        }

        /// <summary>
        /// Read view: every style base and frame, but only active references, each list sorted by
        /// its order key and then by Code so the result order is stable.
        /// </summary>
        public async Task<ContentImageKitSnapshot> GetSnapshot()
        {
            var styles = await _styleRepo.Query().AsNoTracking()
                .OrderBy(s => s.Lane).ThenBy(s => s.Code).ToListAsync();
            var frames = await _frameRepo.Query().AsNoTracking()
                .OrderBy(f => f.OrderNo).ThenBy(f => f.Code).ToListAsync();
            // Only this view filters on IsActive; GetKit below returns inactive references too.
            var references = await _referenceRepo.Query().AsNoTracking()
                .Where(r => r.IsActive)
                .OrderBy(r => r.OrderNo).ThenBy(r => r.Code).ToListAsync();

            return new ContentImageKitSnapshot
            {
                StyleBases = styles.Select(s => s.ToItem()).ToList(),
                Frames = frames.Select(f => f.ToItem()).ToList(),
                References = references.Select(r => r.ToItem()).ToList()
            };
        }

        /// <summary>
        /// Same three lists as GetSnapshot except that inactive references are kept and each style
        /// base item gets an ImageCount.
        /// </summary>
        public async Task<ContentImageKitSnapshot> GetKit()
        {
            var styles = await _styleRepo.Query().AsNoTracking()
                .OrderBy(s => s.Lane).ThenBy(s => s.Code).ToListAsync();
            var frames = await _frameRepo.Query().AsNoTracking()
                .OrderBy(f => f.OrderNo).ThenBy(f => f.Code).ToListAsync();
            // No IsActive filter here, so a switched-off reference still appears.
            var references = await _referenceRepo.Query().AsNoTracking()
                .OrderBy(r => r.OrderNo).ThenBy(r => r.Code).ToListAsync();
            var mapped = styles.Select(s => s.ToItem()).ToList();

            // Mỗi phiên bản STYLE BASE hiện số ảnh đã dùng nó để ghép prompt.
            var byCode = await _imageRepo.Query().AsNoTracking()
                .Where(i => i.StyleBaseVersion != null && i.StyleBaseVersion != "")
                .GroupBy(i => i.StyleBaseVersion!)
                .Select(g => new { Code = g.Key, Count = g.Count() })
                .ToListAsync();
            // Codes are matched case-insensitively in memory, so images grouped under "v1" count
            // toward an item whose Code is "V1".
            foreach (var item in mapped)
            {
                var hit = byCode.FirstOrDefault(c => string.Equals(c.Code, item.Code, StringComparison.OrdinalIgnoreCase));
                // A style base no image has used gets 0 rather than staying unset; for example,
                // three images grouped under its code give ImageCount 3.
                item.ImageCount = hit?.Count ?? 0;
            }

            return new ContentImageKitSnapshot
            {
                StyleBases = mapped,
                Frames = frames.Select(f => f.ToItem()).ToList(),
                References = references.Select(r => r.ToItem()).ToList()
            };
        }

        /// <summary>Tạo mới khi Id &lt;= 0; ngược lại sửa phiên bản #Id — Code khớp một-một với
        /// ContentImage.StyleBaseVersion. Mã trùng → lỗi kèm #Id của bản đã có.
        /// Bật IsDefault lật phần còn lại CÙNG LÀN về không mặc định.
        /// </summary>
        public async Task<ContentStoreResult<ContentStyleBaseItem>> SaveStyleBase(ContentStyleBaseModel? model, ContentActor actor)
        {
            // A missing actor becomes an empty ContentActor so the stamp and audit code below can
            // read its fields without null checks.
            actor ??= new ContentActor();
            if (model == null)
            {
                return ContentStoreResult<ContentStyleBaseItem>.Fail("VALIDATION_ERROR", "Thiếu payload khối STYLE BASE", null);
            }

            // Validation collects every field error at once, and Code, Lane and StyleBaseText are
            // known non-blank past this point, so the Trim calls below cannot hit null.
            var validation = ValidateStyleBase(model);
            if (!validation.IsValid)
            {
                return ContentStoreResult<ContentStyleBaseItem>.FromValidation(validation);
            }

            var code = model.Code.Trim();
            // Lane is stored upper-case, so " a " is saved as "A", and the same form is used by
            // the lane-A check and the one-default-per-lane query.
            var lane = model.Lane.Trim().ToUpperInvariant();
            var now = DateTimeOffset.UtcNow;
            // Any Id of 0 or below means create; a positive Id must name an existing row or the
            // call fails.
            var isNew = model.Id <= 0;

            // Looks for another row with the same trimmed Code; FirstOrDefaultAsync on an int
            // projection yields 0 when none exists, which is why the test is duplicate > 0.
            var duplicate = await _styleRepo.Query()
                .Where(s => s.Id != model.Id && s.Code == code)
                .Select(s => s.Id).FirstOrDefaultAsync();
            if (duplicate > 0)
            {
                return ContentStoreResult<ContentStyleBaseItem>.Fail(
                    "VALIDATION_ERROR", $"Đã có phiên bản mã \"{code}\" (#{duplicate}) — mã phải khớp một-một với ContentImage.StyleBaseVersion");
            }

            ContentStyleBase entity;
            if (isNew)
            {
                entity = new ContentStyleBase();
                // New rows are stamped with the actor and time; existing rows only get their
                // Updated fields set in the other branch.
                entity.Stamp(actor, now);
            }
            else
            {
                // Loaded without AsNoTracking, unlike the read views, because this instance is
                // changed and passed to UpdateAsync.
                var loaded = await _styleRepo.Query().FirstOrDefaultAsync(s => s.Id == model.Id);
                if (loaded == null)
                {
                    return ContentStoreResult<ContentStyleBaseItem>.Fail(
                        "VALIDATION_ERROR", $"Không có phiên bản #{model.Id}");
                }
                entity = loaded;
                entity.UpdatedBy = actor.UserId;
                entity.UpdatedByUserName = actor.UserName ?? string.Empty;
                entity.UpdatedTime = now;
            }

            // Every editable column is overwritten from the model, so a field left out of the
            // payload is cleared rather than kept.
            entity.Code = code;
            entity.Lane = lane;
            // Optional text goes through the local Trim helper, so blank input is stored as null
            // instead of an empty string.
            entity.DisplayName = Trim(model.DisplayName);
            entity.StyleBaseText = model.StyleBaseText.Trim();
            entity.DoNotText = Trim(model.DoNotText);
            entity.IsDefault = model.IsDefault;
            entity.IsActive = model.IsActive;
            entity.Note = Trim(model.Note);

            var warnings = new List<string>();
            // Only lane A texts are scanned, and what is found becomes a warning returned with the
            // result, never a refusal to save.
            if (lane == "A")
            {
                // Both blocks are joined and lower-cased before the search, so a match depends on
                // how the phrases in the shared list are cased.
                var haystack = ((entity.StyleBaseText ?? string.Empty) + "\n" + (entity.DoNotText ?? string.Empty)).ToLowerInvariant();
                foreach (var phrase in ImageSpecValidator.LaneAForbiddenPhrases)
                {
                    if (haystack.Contains(phrase))
                    {
                        warnings.Add($"Khối làn A chứa \"{phrase}\" — cụm này bị chặn trong prompt riêng của từng ảnh. Nếu đây là chủ ý (thương hiệu thể hiện bằng màu sơn xe và đồng phục, chữ overlay sau) thì bỏ qua.");
                    }
                }
            }

            // The entity write, the default flip and the audit row commit or roll back together.
            using var tx = _styleRepo.BeginTransaction();
            try
            {
                if (isNew) await _styleRepo.InsertAsync(entity);
                else await _styleRepo.UpdateAsync(entity);
                // Runs after the insert or update so entity.Id excludes the row itself; on update,
                // if this version had moved lanes, only defaults in its new lane are cleared.
                if (entity.IsDefault)
                {
                    // Cùng làn chỉ giữ MỘT bản mặc định.
                    var others = await _styleRepo.Query()
                        .Where(s => s.Id != entity.Id && s.Lane == lane && s.IsDefault)
                        .ToListAsync();
                    foreach (var other in others)
                    {
                        other.IsDefault = false;
                        other.UpdatedBy = actor.UserId;
                        other.UpdatedByUserName = actor.UserName ?? string.Empty;
                        other.UpdatedTime = now;
                        await _styleRepo.UpdateAsync(other);
                        // Each demoted version is reported back, so a caller can show which
                        // default was replaced.
                        warnings.Add($"Phiên bản \"{other.Code}\" không còn là bản mặc định của làn {lane}");
                    }
                }

                // The audit payload records only key fields and whether the row was created, not
                // the full text blocks.
                await _auditRepo.InsertAsync(ContentAuditLogFactory.Create(actor, "save_style_base", "ContentStyleBase",
                    entity.Id, ContentStoreJson.Serialize(new { entity.Code, entity.Lane, entity.IsDefault, entity.IsActive, isNew }), now));
                await tx.CommitAsync();
            }
            catch
            {
                // Rollback then rethrow, so database errors reach the caller as exceptions rather
                // than a failed result.
                await tx.RollbackAsync();
                throw;
            }

            // Warnings from the lane-A scan and the default flip are returned alongside the saved
            // item.
            return ContentStoreResult<ContentStyleBaseItem>.Ok(entity.ToItem(), warnings);
        }

        /// <summary>Xoá PHIÊN BẢN STYLE BASE #Id — phần đảo ngược của SaveStyleBase.
        /// ContentImage.StyleBaseVersion lưu CHUỖI MÃ: còn ảnh dùng mã này → chặn, bảo tắt thay
        /// vì xoá; hết ảnh dùng thì xoá cứng.
        /// </summary>
        public async Task<ContentStoreResult<ContentStyleBaseItem>> DeleteStyleBase(int id, ContentActor actor)
        {
            // Same null-actor default as the saves, since the audit row needs actor fields.
            actor ??= new ContentActor();
            var entity = await _styleRepo.Query().FirstOrDefaultAsync(s => s.Id == id);
            if (entity == null)
            {
                return ContentStoreResult<ContentStyleBaseItem>.Fail("VALIDATION_ERROR", $"Không có phiên bản #{id}");
            }

            // Images refer to a version by its Code string, not by Id, so usage is counted by
            // Code.
            var inUse = await _imageRepo.Query().CountAsync(i => i.StyleBaseVersion == entity.Code);
            if (inUse > 0)
            {
                // While any image uses the code the row is kept and the caller is told to set
                // IsActive false instead.
                return ContentStoreResult<ContentStyleBaseItem>.Fail(
                    "VALIDATION_ERROR", $"Phiên bản \"{entity.Code}\" đang được {inUse} ảnh tham chiếu — tắt (IsActive = false) thay vì xoá, để ảnh cũ vẫn ghép được prompt");
            }

            var now = DateTimeOffset.UtcNow;
            // Delete and audit go through the shared helper so both land in one transaction.
            await DeleteWithAudit(_styleRepo, entity, "delete_style_base", "ContentStyleBase",
                ContentStoreJson.Serialize(new { entity.Code, entity.Lane }), actor, now);
            // Returns the item as it was before deletion, built from the in-memory entity.
            return ContentStoreResult<ContentStyleBaseItem>.Ok(entity.ToItem());
        }

        /// <summary>Tạo mới khi Id &lt;= 0; ngược lại sửa khuôn #Id. Sửa đủ cột: để TemplateUrl
        /// null là xoá link mẫu của khuôn.</summary>
        public async Task<ContentStoreResult<ContentImageFrameItem>> SaveFrame(ContentImageFrameModel? model, ContentActor actor)
        {
            // Mirrors SaveStyleBase for frames, without lane handling, default flipping or
            // warnings.
            actor ??= new ContentActor();
            if (model == null)
            {
                return ContentStoreResult<ContentImageFrameItem>.Fail("VALIDATION_ERROR", "Thiếu payload khuôn ảnh");
            }

            // Code and Name are known non-blank past this point, so the Trim calls below are safe.
            var validation = ValidateFrame(model);
            if (!validation.IsValid)
            {
                return ContentStoreResult<ContentImageFrameItem>.FromValidation(validation);
            }

            var code = model.Code.Trim();
            var now = DateTimeOffset.UtcNow;
            var isNew = model.Id <= 0;

            // Duplicate codes are checked against all frames, active or not, excluding the frame
            // being edited.
            var duplicate = await _frameRepo.Query()
                .Where(f => f.Id != model.Id && f.Code == code)
                .Select(f => f.Id).FirstOrDefaultAsync();
            if (duplicate > 0)
            {
                return ContentStoreResult<ContentImageFrameItem>.Fail("VALIDATION_ERROR", $"Đã có khuôn mã \"{code}\" (#{duplicate})");
            }

            ContentImageFrame entity;
            if (isNew)
            {
                entity = new ContentImageFrame();
                entity.Stamp(actor, now);
            }
            else
            {
                // Tracked load so the changes below are picked up by UpdateAsync; a missing Id
                // returns a failure rather than creating a row.
                entity = await _frameRepo.Query().FirstOrDefaultAsync(f => f.Id == model.Id);
                if (entity == null)
                {
                    return ContentStoreResult<ContentImageFrameItem>.Fail("VALIDATION_ERROR", $"Không có khuôn #{model.Id}");
                }
                entity.UpdatedBy = actor.UserId;
                entity.UpdatedByUserName = actor.UserName ?? string.Empty;
                entity.UpdatedTime = now;
            }
            // All columns are overwritten, including width, height, IsManual and OrderNo, taken as
            // given without range checks here.
            entity.Code = code;
            entity.Name = model.Name.Trim();
            entity.Description = Trim(model.Description);
            entity.DefaultWidthPx = model.DefaultWidthPx;
            entity.DefaultHeightPx = model.DefaultHeightPx;
            // A blank TemplateUrl is stored as null, which removes the template link.
            entity.TemplateUrl = Trim(model.TemplateUrl);
            entity.IsManual = model.IsManual;
            entity.IsActive = model.IsActive;
            entity.OrderNo = model.OrderNo;

            // The frame write and its audit row share one transaction on the frame repository.
            using var tx = _frameRepo.BeginTransaction();
            try
            {
                if (isNew) await _frameRepo.InsertAsync(entity);
                else await _frameRepo.UpdateAsync(entity);
                await _auditRepo.InsertAsync(ContentAuditLogFactory.Create(actor, "save_image_frame", "ContentImageFrame",
                    entity.Id, ContentStoreJson.Serialize(new { entity.Code, entity.Name, entity.IsManual, entity.IsActive, isNew }), now));
                await tx.CommitAsync();
            }
            catch
            {
                await tx.RollbackAsync();
                throw;
            }

            return ContentStoreResult<ContentImageFrameItem>.Ok(entity.ToItem());
        }

        /// <summary>Xoá KHUÔN ẢNH #Id — phần đảo ngược của SaveFrame. Còn ảnh dùng mã khuôn này →
        /// chặn, bảo tắt thay vì xoá.</summary>
        public async Task<ContentStoreResult<ContentImageFrameItem>> DeleteFrame(int id, ContentActor actor)
        {
            actor ??= new ContentActor();
            var entity = await _frameRepo.Query().FirstOrDefaultAsync(f => f.Id == id);
            if (entity == null)
            {
                return ContentStoreResult<ContentImageFrameItem>.Fail("VALIDATION_ERROR", $"Không có khuôn #{id}");
            }

            // Images store the frame by FrameCode, so a frame still named by any image cannot be
            // removed.
            var inUse = await _imageRepo.Query().CountAsync(i => i.FrameCode == entity.Code);
            if (inUse > 0)
            {
                return ContentStoreResult<ContentImageFrameItem>.Fail(
                    "VALIDATION_ERROR", $"Khuôn \"{entity.Code}\" đang được {inUse} ảnh dùng — tắt thay vì xoá, để giao diện vẫn dịch được mã khuôn");
            }

            var now = DateTimeOffset.UtcNow;
            // The audit payload keeps Code and Name so the deleted frame can still be identified
            // from the log.
            await DeleteWithAudit(_frameRepo, entity, "delete_image_frame", "ContentImageFrame",
                ContentStoreJson.Serialize(new { entity.Code, entity.Name }), actor, now);
            return ContentStoreResult<ContentImageFrameItem>.Ok(entity.ToItem());
        }

        /// <summary>Tạo mới khi Id &lt;= 0; ngược lại sửa ảnh tham chiếu #Id. AssetUrl bắt buộc.</summary>
        public async Task<ContentStoreResult<ContentImageReferenceItem>> SaveReference(ContentImageReferenceModel? model, ContentActor actor)
        {
            // Mirrors SaveFrame for reference images; AssetUrl is required and Lane may be left
            // empty.
            actor ??= new ContentActor();
            if (model == null)
            {
                return ContentStoreResult<ContentImageReferenceItem>.Fail("VALIDATION_ERROR", "Thiếu payload ảnh tham chiếu");
            }

            // ValidateReference guarantees non-blank Code, Name and AssetUrl, and a Lane that is
            // empty, "A" or "B".
            var validation = ValidateReference(model);
            if (!validation.IsValid)
            {
                return ContentStoreResult<ContentImageReferenceItem>.FromValidation(validation);
            }

            var code = model.Code.Trim();
            var now = DateTimeOffset.UtcNow;
            var isNew = model.Id <= 0;

            // Duplicate check across all references, excluding the row being edited.
            var duplicate = await _referenceRepo.Query()
                .Where(r => r.Id != model.Id && r.Code == code)
                .Select(r => r.Id).FirstOrDefaultAsync();
            if (duplicate > 0)
            {
                return ContentStoreResult<ContentImageReferenceItem>.Fail("VALIDATION_ERROR", $"Đã có ảnh tham chiếu mã \"{code}\" (#{duplicate})");
            }

            ContentImageReference entity;
            if (isNew)
            {
                entity = new ContentImageReference();
                entity.Stamp(actor, now);
            }
            else
            {
                // Tracked load; a positive Id with no row fails instead of inserting.
                entity = await _referenceRepo.Query().FirstOrDefaultAsync(r => r.Id == model.Id);
                if (entity == null)
                {
                    return ContentStoreResult<ContentImageReferenceItem>.Fail("VALIDATION_ERROR", $"Không có ảnh tham chiếu #{model.Id}");
                }
                entity.UpdatedBy = actor.UserId;
                entity.UpdatedByUserName = actor.UserName ?? string.Empty;
                entity.UpdatedTime = now;
            }
            entity.Code = code;
            entity.Name = model.Name.Trim();
            entity.Description = Trim(model.Description);
            // AssetUrl passed the prefix check in validation and is stored trimmed.
            entity.AssetUrl = model.AssetUrl.Trim();
            // An empty lane becomes null, for example "" or "  " gives null and " b " gives "B".
            entity.Lane = NormalizeLane(model.Lane);
            entity.IsActive = model.IsActive;
            entity.OrderNo = model.OrderNo;

            using var tx = _referenceRepo.BeginTransaction();
            try
            {
                // Insert and audit share the reference repository's transaction.
                if (isNew) await _referenceRepo.InsertAsync(entity);
                else await _referenceRepo.UpdateAsync(entity);
                await _auditRepo.InsertAsync(ContentAuditLogFactory.Create(actor, "save_image_reference", "ContentImageReference",
                    entity.Id, ContentStoreJson.Serialize(new { entity.Code, entity.Name, entity.Lane, entity.IsActive, isNew }), now));
                await tx.CommitAsync();
            }
            catch
            {
                await tx.RollbackAsync();
                throw;
            }

            return ContentStoreResult<ContentImageReferenceItem>.Ok(entity.ToItem());
        }

        /// <summary>Xoá ảnh tham chiếu #Id — phần đảo ngược của <see cref="SaveReference"/>.</summary>
        public async Task<ContentStoreResult<ContentImageReferenceItem>> DeleteReference(int id, ContentActor actor)
        {
            actor ??= new ContentActor();
            // Reference images have no usage check here, so a found row is deleted directly.
            var entity = await _referenceRepo.Query().FirstOrDefaultAsync(r => r.Id == id);
            if (entity == null)
            {
                return ContentStoreResult<ContentImageReferenceItem>.Fail("VALIDATION_ERROR", $"Không có ảnh tham chiếu #{id}");
            }

            var now = DateTimeOffset.UtcNow;
            // Same shared helper as the other deletes.
            await DeleteWithAudit(_referenceRepo, entity, "delete_image_reference", "ContentImageReference",
                ContentStoreJson.Serialize(new { entity.Code, entity.Name }), actor, now);
            return ContentStoreResult<ContentImageReferenceItem>.Ok(entity.ToItem());
        }

        /// <summary>Mẫu xoá dùng chung cho ba bảng bộ đồ dùng: XOÁ trước, audit sau, cùng một
        /// transaction.</summary>
        private async Task DeleteWithAudit<T>(IRepository<T> repo, T entity, string action, string entityName,
            string diffJson, ContentActor actor, DateTimeOffset now) where T : BaseEntityWithKey<int>
        {
            // The transaction is opened on the repository passed in, and the audit insert below
            // runs inside it.
            using var tx = repo.BeginTransaction();
            try
            {
                // The row is deleted first; entity.Id is still read from the in-memory object
                // afterwards for the audit record.
                await repo.DeleteAsync(entity);
                // If the audit insert fails, the catch rolls back the delete as well.
                await _auditRepo.InsertAsync(ContentAuditLogFactory.Create(actor, action,
                    entityName, entity.Id, diffJson, now));
                await tx.CommitAsync();
            }
            catch
            {
                // Rethrows after rollback, so callers see the original exception.
                await tx.RollbackAsync();
                throw;
            }
        }

        // =========================================================================
        // Kiểm tra đầu vào — trả ContentStoreValidationResult, lỗi gắn TÊN TRƯỜNG CỦA
        // MODEL INPUT.
        // =========================================================================

        /// <summary>Các làn hợp lệ.</summary>
        private static readonly string[] AllowedLanes = new[] { "A", "B" };

        /// <summary>
        /// Checks every field and adds one error per problem, so a payload with a blank Code and a
        /// bad Lane reports both; error field names are the model's property names.
        /// </summary>
        private static ContentStoreValidationResult ValidateStyleBase(ContentStyleBaseModel model)
        {
            var result = new ContentStoreValidationResult();
            // Length is measured after trimming, matching what SaveStyleBase stores.
            if (string.IsNullOrWhiteSpace(model.Code))
            {
                result.AddError("VALIDATION_ERROR", "REQUIRED", nameof(model.Code), "Thiếu mã phiên bản (ví dụ laneA-2026-08-29)");
            }
            else if (model.Code.Trim().Length > CodeMaxLength)
            {
                result.AddError("VALIDATION_ERROR", "MAX_LENGTH", nameof(model.Code), $"Mã phiên bản dài quá {CodeMaxLength} ký tự");
            }

            // A null Lane is treated as empty; the value is compared upper-case, so "b" is
            // accepted.
            var lane = (model.Lane ?? string.Empty).Trim().ToUpperInvariant();
            if (lane.Length == 0)
            {
                result.AddError("VALIDATION_ERROR", "REQUIRED", nameof(model.Lane), "Thiếu làn (A hoặc B)");
            }
            else if (!AllowedLanes.Contains(lane))
            {
                result.AddError("VALIDATION_ERROR", "INVALID", nameof(model.Lane), "Làn chỉ nhận A (có thương hiệu) hoặc B (nền trơn)");
            }

            if (string.IsNullOrWhiteSpace(model.StyleBaseText))
            {
                result.AddError("VALIDATION_ERROR", "REQUIRED", nameof(model.StyleBaseText), "Thiếu khối STYLE BASE — đây là nội dung chính của bản ghi");
            }
            // DisplayName and Note are optional; only their trimmed length is limited.
            if (model.DisplayName != null && model.DisplayName.Trim().Length > NameMaxLength)
            {
                result.AddError("VALIDATION_ERROR", "MAX_LENGTH", nameof(model.DisplayName), $"Tên hiển thị dài quá {NameMaxLength} ký tự");
            }
            if (model.Note != null && model.Note.Trim().Length > NoteMaxLength)
            {
                result.AddError("VALIDATION_ERROR", "MAX_LENGTH", nameof(model.Note), $"Ghi chú dài quá {NoteMaxLength} ký tự");
            }
            return result;
        }

        /// <summary>
        /// Same collecting pattern for frames; Code and Name are required, the other fields
        /// optional.
        /// </summary>
        private static ContentStoreValidationResult ValidateFrame(ContentImageFrameModel model)
        {
            var result = new ContentStoreValidationResult();
            if (string.IsNullOrWhiteSpace(model.Code))
            {
                result.AddError("VALIDATION_ERROR", "REQUIRED", nameof(model.Code), "Thiếu mã khuôn (ví dụ E2b)");
            }
            else if (model.Code.Trim().Length > FrameCodeMaxLength)
            {
                result.AddError("VALIDATION_ERROR", "MAX_LENGTH", nameof(model.Code), $"Mã khuôn dài quá {FrameCodeMaxLength} ký tự");
            }

            if (string.IsNullOrWhiteSpace(model.Name))
            {
                result.AddError("VALIDATION_ERROR", "REQUIRED", nameof(model.Name), "Thiếu tên tiếng Việt của khuôn");
            }
            else if (model.Name.Trim().Length > FrameNameMaxLength)
            {
                result.AddError("VALIDATION_ERROR", "MAX_LENGTH", nameof(model.Name), $"Tên khuôn dài quá {FrameNameMaxLength} ký tự");
            }
            if (model.Description != null && model.Description.Trim().Length > DescriptionMaxLength)
            {
                result.AddError("VALIDATION_ERROR", "MAX_LENGTH", nameof(model.Description), $"Mô tả dài quá {DescriptionMaxLength} ký tự");
            }
            // The prefix check runs only when the length is within limit, so an overlong link
            // reports a single error.
            if (model.TemplateUrl != null && model.TemplateUrl.Trim().Length > UrlMaxLength)
            {
                result.AddError("VALIDATION_ERROR", "MAX_LENGTH", nameof(model.TemplateUrl), $"Link mẫu dài quá {UrlMaxLength} ký tự");
            }
            else if (!string.IsNullOrWhiteSpace(model.TemplateUrl) && !LaDuongDanAnhHopLe(model.TemplateUrl))
            {
                result.AddError("VALIDATION_ERROR", "INVALID", nameof(model.TemplateUrl), "Link mẫu phải bắt đầu bằng \"http://\" hoặc \"https://\"");
            }
            return result;
        }

        /// <summary>
        /// AssetUrl is required and checked for length before prefix, so each field yields at most
        /// one error.
        /// </summary>
        private static ContentStoreValidationResult ValidateReference(ContentImageReferenceModel model)
        {
            var result = new ContentStoreValidationResult();
            if (string.IsNullOrWhiteSpace(model.Code))
            {
                result.AddError("VALIDATION_ERROR", "REQUIRED", nameof(model.Code), "Thiếu mã ảnh tham chiếu");
            }
            else if (model.Code.Trim().Length > ReferenceCodeMaxLength)
            {
                result.AddError("VALIDATION_ERROR", "MAX_LENGTH", nameof(model.Code), $"Mã dài quá {ReferenceCodeMaxLength} ký tự");
            }

            if (string.IsNullOrWhiteSpace(model.Name))
            {
                result.AddError("VALIDATION_ERROR", "REQUIRED", nameof(model.Name), "Thiếu tên ảnh tham chiếu");
            }
            else if (model.Name.Trim().Length > NameMaxLength)
            {
                result.AddError("VALIDATION_ERROR", "MAX_LENGTH", nameof(model.Name), $"Tên dài quá {NameMaxLength} ký tự");
            }

            if (string.IsNullOrWhiteSpace(model.AssetUrl))
            {
                result.AddError("VALIDATION_ERROR", "REQUIRED", nameof(model.AssetUrl), "Chưa tải ảnh lên");
            }
            else if (model.AssetUrl.Trim().Length > UrlMaxLength)
            {
                result.AddError("VALIDATION_ERROR", "MAX_LENGTH", nameof(model.AssetUrl), $"Đường dẫn ảnh dài quá {UrlMaxLength} ký tự");
            }
            else if (!LaDuongDanAnhHopLe(model.AssetUrl))
            {
                // Unlike TemplateUrl, a site-relative path starting with "/" is allowed here.
                result.AddError("VALIDATION_ERROR", "INVALID", nameof(model.AssetUrl),
                    "Đường dẫn ảnh phải bắt đầu bằng \"/\", \"http://\" hoặc \"https://\"");
            }

            // Empty lane is allowed for references, unlike style bases where it is required.
            var lane = (model.Lane ?? string.Empty).Trim().ToUpperInvariant();
            if (lane.Length > 0 && !AllowedLanes.Contains(lane))
            {
                result.AddError("VALIDATION_ERROR", "INVALID", nameof(model.Lane), "Làn chỉ nhận A, B hoặc để trống (dùng cho mọi làn)");
            }
            if (model.Description != null && model.Description.Trim().Length > DescriptionMaxLength)
            {
                result.AddError("VALIDATION_ERROR", "MAX_LENGTH", nameof(model.Description), $"Mô tả dài quá {DescriptionMaxLength} ký tự");
            }
            return result;
        }

        /// <summary>"/x" là đường dẫn tương đối trên chính trang, "http(s)://" là URL ngoài;
        /// "//" và "/\" bị chặn.</summary>
        private static bool LaDuongDanAnhHopLe(string url)
        {
            // Trims first, so " /img/a.png" is accepted just as "/img/a.png" is.
            var value = (url ?? string.Empty).Trim();
            if (value.Length == 0) return false;
            // A leading "//" is read by browsers as a URL on another host, so it is refused; "/\"
            // is refused as well.
            if (value.StartsWith("//", StringComparison.Ordinal) || value.StartsWith("/\\", StringComparison.Ordinal))
            {
                return false;
            }

            return value.StartsWith("/", StringComparison.Ordinal)
                   || value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                   || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Chuẩn hoá làn về chữ HOA; rỗng → null.</summary>
        private static string? NormalizeLane(string? lane)
        {
            // Upper-cases after trimming so stored lanes match the upper-case values checked in
            // validation.
            var value = (lane ?? string.Empty).Trim().ToUpperInvariant();
            return value.Length == 0 ? null : value;
        }

        /// <summary>Null/khoảng trắng → null.</summary>
        private static string? Trim(string? value)
        {
            // Returns null for null or whitespace-only input, for example "  " gives null and "
            // abc " gives "abc".
            if (value == null) return null;
            var text = value.Trim();
            return text.Length == 0 ? null : text;
        }
    }
}
