/*
 * Manages periodic KPI reviews, one per subject (an individual user or an agency) per quarter or
 * year, and moves each review from draft to finalized. Reads (Search, GetById) pass through the
 * visibility filter, while writes (CreateOrUpdate, Finalize, Delete) first pass the
 * management-scope check, and a failed check on an existing record is reported as not found. The
 * aggregation service supplies the period's score: GetById shows it live, and Finalize copies its
 * TotalScore into AggregatedScore only once the period has ended and every month and indicator is
 * complete. A finalized review can no longer be edited or deleted. After mapping, list and detail
 * results get subject and reviewer names filled in.
 */
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Kpi;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Kpi;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    /// <summary>
    /// Bảng đánh giá tổng hợp + chốt kỳ (quý / năm). Một bản / chủ thể / kỳ.
    /// </summary>
    public class KpiPeriodicReviewService : IKpiPeriodicReviewService
    {
        private readonly IRepository<KpiPeriodicReview> _reviewRepository;
        private readonly IRepository<Lada.Framework.Data.Domains.Categories.Agency> _agencyRepository;
        private readonly IUserRepository<User> _userRepository;
        /// <summary>
        /// Decides which reviews a user may read; it is used only by ApplyVisibilityAsync, so it
        /// governs Search and GetById.
        /// </summary>
        private readonly IKpiVisibilityResolver _visibility;
        /// <summary>
        /// Decides whether a user may change a subject's reviews: CheckAsync yields an error
        /// message, and null means the action is allowed.
        /// </summary>
        private readonly IKpiManagementScopeResolver _managementScope;
        private readonly IKpiAggregationService _aggregationService;

        public KpiPeriodicReviewService(
            IRepository<KpiPeriodicReview> reviewRepository,
            IRepository<Lada.Framework.Data.Domains.Categories.Agency> agencyRepository,
            IUserRepository<User> userRepository,
            IKpiVisibilityResolver visibility,
            IKpiManagementScopeResolver managementScope,
            IKpiAggregationService aggregationService
        )
        {
            _reviewRepository = reviewRepository;
            _agencyRepository = agencyRepository;
            _userRepository = userRepository;
            _visibility = visibility;
            _managementScope = managementScope;
            _aggregationService = aggregationService;
        }

        public async Task<SmartTableResult<KpiPeriodicReviewItem>> Search(
            SmartTableParam param,
            CurrentUser currentUser
        )
        {
            var query = _reviewRepository.Query();

            // A filter field is applied only when it is present in the predicate object, so an
            // absent field adds no restriction; each dynamic value is converted to a typed local
            // first, so the lambdas capture plain typed values.
            if (param.Search?.PredicateObject != null)
            {
                dynamic predicateObject = param.Search.PredicateObject;

                if (predicateObject.SubjectKind != null)
                {
                    KpiSubjectKind subjectKind = predicateObject.SubjectKind;
                    query = query.Where(x => x.SubjectKind == subjectKind);
                }

                if (predicateObject.SubjectId != null)
                {
                    int subjectId = predicateObject.SubjectId;
                    query = query.Where(x => x.SubjectId == subjectId);
                }

                if (predicateObject.PeriodType != null)
                {
                    KpiPeriodType periodType = predicateObject.PeriodType;
                    query = query.Where(x => x.PeriodType == periodType);
                }

                if (predicateObject.PeriodYear != null)
                {
                    int periodYear = predicateObject.PeriodYear;
                    query = query.Where(x => x.PeriodYear == periodYear);
                }

                if (predicateObject.PeriodIndex != null)
                {
                    int periodIndex = predicateObject.PeriodIndex;
                    query = query.Where(x => x.PeriodIndex == periodIndex);
                }

                if (predicateObject.Status != null)
                {
                    KpiReviewStatus status = predicateObject.Status;
                    query = query.Where(x => x.Status == status);
                }
            }

            // Visibility is applied after the caller's filters, so those filters can only narrow
            // what the user is already allowed to see.
            query = await ApplyVisibilityAsync(query, currentUser.UserId);
            // Any sort sent by the client is replaced, so results always come back newest-created
            // first.
            param.Sort = new Sort { Predicate = nameof(KpiPeriodicReview.CreatedTime), Reverse = true };

            var result = await query.ToSmartTableResultAsync(param, x => ToItem(x));
            // Names are looked up only for the items on the returned page, after paging has been
            // done.
            await FillDisplayNamesAsync(result.Items);
            return result;
        }

        public async Task<KpiPeriodicReviewDetail> GetById(int id, CurrentUser currentUser)
        {
            // This is the same visibility filter as Search, so an id outside the caller's view
            // behaves exactly like a missing id.
            var query = await ApplyVisibilityAsync(_reviewRepository.Query(), currentUser.UserId);
            var entity = await query.FirstOrDefaultAsync(x => x.Id == id);
            if (entity is null)
            {
                // Không tồn tại hoặc ngoài vùng xem — giữ lối về giống 'không có quyền'.
                return null;
            }

            var item = ToItem(entity);
            await FillDisplayNamesAsync(new[] { item });

            // Mức tổng của cả kỳ — chỉ để tham khảo khi xem bản đánh giá; con số chốt vẫn lưu ở
            // entity.AggregatedScore.
            var aggregation = await _aggregationService.AggregateAsync(
                new KpiAggregationQuery
                {
                    SubjectKind = entity.SubjectKind,
                    SubjectId = entity.SubjectId,
                    PeriodType = entity.PeriodType,
                    PeriodYear = entity.PeriodYear,
                    PeriodIndex = entity.PeriodIndex,
                },
                currentUser.UserId
            );

            // The aggregation is computed live with the caller's user id, while
            // Review.AggregatedScore stays null until Finalize, so the two numbers can differ.
            return new KpiPeriodicReviewDetail { Review = item, Aggregation = aggregation };
        }

        public async Task<BaseResult> CreateOrUpdate(
            KpiPeriodicReviewModel model,
            CurrentUser currentUser
        )
        {
            // Validation runs before any database access, so bad enum values, years or quarters
            // fail without a query.
            var validationError = ValidateInput(model);
            if (validationError is not null)
            {
                return Failed(validationError);
            }

            // Annual reviews always store PeriodIndex 0, whatever the client sent; e.g. an annual
            // model with PeriodIndex 3 is saved and duplicate-checked with 0, while a quarterly
            // one keeps its value from 1 to 4.
            int periodIndex = model.PeriodType == KpiPeriodType.Annual ? 0 : model.PeriodIndex;

            KpiPeriodicReview entity = null;
            // An Id of 0 or less means create; a positive Id means update that record.
            if (model.Id > 0)
            {
                entity = await _reviewRepository.Query().FirstOrDefaultAsync(x => x.Id == model.Id);
            }

            // Sửa thì kiểm thẩm quyền trên chủ thể của bản ghi cũ; tạo mới thì trên chủ thể gửi lên.
            var checkSubjectKind = entity?.SubjectKind ?? model.SubjectKind;
            // When Id > 0 but no record exists, the check falls back to the submitted subject, but
            // its result is then overridden by the not-found return below.
            var checkSubjectId = entity?.SubjectId ?? model.SubjectId;
            var permissionError = await _managementScope.CheckAsync(
                checkSubjectKind,
                checkSubjectId,
                currentUser.UserId
            );
            // For updates, a missing record and a record outside the caller's scope get the same
            // not-found message, so the reply does not reveal whether the id exists.
            if (model.Id > 0 && (entity is null || permissionError is not null))
            {
                return Failed("Không tìm thấy bản đánh giá");
            }
            if (permissionError is not null)
            {
                return Failed(permissionError);
            }

            var now = DateTimeOffset.Now;
            if (entity is not null)
            {
                // Đã chốt thì không mở lại để sửa.
                if (entity.Status == KpiReviewStatus.Finalized)
                {
                    return Failed("Bản đánh giá đã chốt — không sửa được nữa");
                }

                // Only rating, note and recommendation change on update, and the subject and
                // period stay fixed, which is why the duplicate check below is needed only when
                // creating; a null note or recommendation stays null.
                entity.Rating = model.Rating;
                entity.ReviewNote = model.ReviewNote?.Trim();
                entity.Recommendation = model.Recommendation?.Trim();
                entity.UpdatedTime = now;
                entity.UpdatedBy = currentUser.UserId;
                entity.UpdatedByUserName = currentUser.UserName;

                await _reviewRepository.UpdateAsync(entity);
                return new BaseResult { Result = Result.Success, Message = "Cập nhật bản đánh giá thành công" };
            }

            // Enforces one review per subject and period, using the normalized periodIndex so that
            // two annual requests with different indexes still collide.
            bool exists = await _reviewRepository
                .Query()
                .AnyAsync(x =>
                    x.SubjectKind == model.SubjectKind
                    && x.SubjectId == model.SubjectId
                    && x.PeriodType == model.PeriodType
                    && x.PeriodYear == model.PeriodYear
                    && x.PeriodIndex == periodIndex
                );
            if (exists)
            {
                // For a quarterly period with index 2, DescribePeriod yields "Quý 2/" followed by
                // the year, and that label is appended to the message.
                return Failed("Chủ thể đã có bản đánh giá " + DescribePeriod(model.PeriodType, model.PeriodYear, periodIndex));
            }

            // A new review starts as Draft with its creator recorded as reviewer; Finalize later
            // overwrites ReviewedById with whoever finalizes it.
            entity = new KpiPeriodicReview
            {
                SubjectKind = model.SubjectKind,
                SubjectId = model.SubjectId,
                PeriodType = model.PeriodType,
                PeriodYear = model.PeriodYear,
                PeriodIndex = periodIndex,
                Rating = model.Rating,
                ReviewNote = model.ReviewNote?.Trim(),
                Recommendation = model.Recommendation?.Trim(),
                ReviewedById = currentUser.UserId,
                // AggregatedScore để null tới khi Finalize chốt: nháp mà lưu giá trị thì hiện trường
                // sẽ đọc nhầm là số đã khoá — còn điểm tham khảo thì GetById vẫn tính phát.
                Status = KpiReviewStatus.Draft,
                CreatedTime = now,
                CreatedBy = currentUser.UserId,
                CreatedByUserName = currentUser.UserName,
                UpdatedTime = now,
                UpdatedBy = currentUser.UserId,
                UpdatedByUserName = currentUser.UserName,
            };

            await _reviewRepository.InsertAsync(entity);
            return new BaseResult { Result = Result.Success, Message = "Tạo bản đánh giá thành công" };
        }

        public async Task<BaseResult> Finalize(KpiPeriodicReviewFinalizeModel model, CurrentUser currentUser)
        {
            var entity = await _reviewRepository.Query().FirstOrDefaultAsync(x => x.Id == model.Id);
            if (entity is null)
            {
                return Failed("Không tìm thấy bản đánh giá");
            }

            var permissionError = await _managementScope.CheckAsync(
                entity.SubjectKind,
                entity.SubjectId,
                currentUser.UserId
            );
            // As in CreateOrUpdate, a record outside the caller's scope is reported as not found
            // rather than as a permission error.
            if (permissionError is not null)
            {
                return Failed("Không tìm thấy bản đánh giá");
            }

            if (entity.Status == KpiReviewStatus.Finalized)
            {
                return Failed("Bản đánh giá đã chốt");
            }

            // Điểm tổng của chính xác kỳ này.
            var aggregation = await _aggregationService.AggregateAsync(
                new KpiAggregationQuery
                {
                    SubjectKind = entity.SubjectKind,
                    SubjectId = entity.SubjectId,
                    PeriodType = entity.PeriodType,
                    PeriodYear = entity.PeriodYear,
                    PeriodIndex = entity.PeriodIndex,
                },
                currentUser.UserId
            );

            // The checks run in a fixed order: the aggregation exists, the period has ended, all
            // months are closed, at least one indicator was assigned, and no value is pending; the
            // first check that fails decides the message.
            if (aggregation is null)
            {
                return Failed("Chưa tính được điểm tổng hợp của kỳ — không chốt được bản đánh giá");
            }

            // Chỉ chốt sau khi kỳ đã kết thúc.
            if (DateTimeOffset.Now <= aggregation.ToDate)
            {
                // The comparison uses <=, so finalizing at exactly ToDate is still refused; the
                // period counts as ended only strictly after ToDate.
                return Failed(
                    "Kỳ " + DescribePeriod(entity.PeriodType, entity.PeriodYear, entity.PeriodIndex)
                    + " chưa kết thúc — chỉ chốt được bản đánh giá sau khi hết kỳ"
                );
            }

            // Tháng chưa chốt thì điểm cả kỳ là nửa vời — chốt số này là chốt nửa chừng.
            if (aggregation.UnclosedMonthCount > 0)
            {
                // The aggregation's own Note is embedded in the message to say which months are
                // still open.
                return Failed(
                    $"Kỳ {DescribePeriod(entity.PeriodType, entity.PeriodYear, entity.PeriodIndex)} "
                    + $"{aggregation.Note} — chốt đủ các tháng rồi mới chốt được bản đánh giá"
                );
            }
            if (aggregation.Items.Count == 0)
            {
                return Failed(
                    "Kỳ " + DescribePeriod(entity.PeriodType, entity.PeriodYear, entity.PeriodIndex)
                    + " không có chỉ tiêu nào đã giao — không có gì để chốt"
                );
            }
            if (aggregation.PendingCount > 0)
            {
                // PendingCount is the number of indicators still lacking an actual value for the
                // period; any non-zero count blocks finalizing.
                return Failed(
                    $"Còn {aggregation.PendingCount} chỉ số chưa có giá trị thực trong kỳ — "
                    + "xử lý xong rồi mới chốt được, tránh đóng dấu điểm thiếu"
                );
            }

            var now = DateTimeOffset.Now;
            // The score is frozen here, so later changes to the underlying data no longer affect
            // AggregatedScore, although GetById still shows the live aggregation beside it.
            entity.AggregatedScore = aggregation.TotalScore;
            entity.Status = KpiReviewStatus.Finalized;
            entity.ReviewedById = currentUser.UserId;
            entity.ReviewedTime = now;
            entity.UpdatedTime = now;
            entity.UpdatedBy = currentUser.UserId;
            entity.UpdatedByUserName = currentUser.UserName;

            await _reviewRepository.UpdateAsync(entity);
            // TotalScore is formatted with at most two decimals, e.g. 87.456 shows as 87.46 and 90
            // as 90.
            return new BaseResult
            {
                Result = Result.Success,
                Message = $"Đã chốt bản đánh giá với điểm tổng hợp {aggregation.TotalScore:0.##}",
            };
        }

        public async Task<BaseResult> Delete(int id, CurrentUser currentUser)
        {
            var entity = await _reviewRepository.Query().FirstOrDefaultAsync(x => x.Id == id);
            if (entity is null)
            {
                return Failed("Không tìm thấy bản đánh giá");
            }

            var permissionError = await _managementScope.CheckAsync(
                entity.SubjectKind,
                entity.SubjectId,
                currentUser.UserId
            );
            if (permissionError is not null)
            {
                return Failed("Không tìm thấy bản đánh giá");
            }

            if (entity.Status == KpiReviewStatus.Finalized)
            {
                return Failed("Bản đánh giá đã chốt — không xoá được");
            }

            // This is a soft delete: the row stays, flagged IsDeleted, with its audit fields
            // updated; a finalized review was already refused above.
            entity.IsDeleted = true;
            entity.UpdatedTime = DateTimeOffset.Now;
            entity.UpdatedBy = currentUser.UserId;
            entity.UpdatedByUserName = currentUser.UserName;

            await _reviewRepository.UpdateAsync(entity);
            return new BaseResult { Result = Result.Success, Message = "Xoá bản đánh giá thành công" };
        }

        /// <summary>
        /// Lọc theo vùng xem: chủ thể cá nhân theo danh sách người dùng xem được, chủ thể đơn vị
        /// theo danh sách đơn vị xem được.
        /// </summary>
        private async Task<IQueryable<KpiPeriodicReview>> ApplyVisibilityAsync(
            IQueryable<KpiPeriodicReview> query,
            int currentUserId
        )
        {
            // A user who may view everything gets the query back unchanged, and the id lists are
            // never loaded.
            if (await _visibility.CanViewAllAsync(currentUserId))
            {
                return query;
            }

            var visibleUserIds = await _visibility.GetVisibleUserIdsAsync(currentUserId);
            var visibleAgencyIds = await _visibility.GetVisibleAgencyIdsAsync(currentUserId);

            // A review is kept only when its id is in the list for its kind, because SubjectId
            // refers to a user for Individual and to an agency for Organization; a review of any
            // other kind is excluded.
            return query.Where(x =>
                (x.SubjectKind == KpiSubjectKind.Individual && visibleUserIds.Contains(x.SubjectId))
                || (
                    x.SubjectKind == KpiSubjectKind.Organization
                    && visibleAgencyIds.Contains(x.SubjectId)
                )
            );
        }

        /// <summary>
        /// Returns the first failing rule's message, or null when the model is valid; the checks
        /// run in this order.
        /// </summary>
        private static string ValidateInput(KpiPeriodicReviewModel model)
        {
            if (!Enum.IsDefined(typeof(KpiSubjectKind), model.SubjectKind))
            {
                return "Loại chủ thể không hợp lệ";
            }

            if (!Enum.IsDefined(typeof(KpiPeriodType), model.PeriodType))
            {
                return "Loại kỳ đánh giá không hợp lệ (chỉ có quý và năm)";
            }

            // The year must lie between 2020 and 2100, both inclusive.
            if (model.PeriodYear is < 2020 or > 2100)
            {
                return "Năm của kỳ không hợp lệ";
            }

            // The index is checked only for quarterly periods; an annual index is ignored because
            // CreateOrUpdate replaces it with 0.
            if (model.PeriodType == KpiPeriodType.Quarterly && model.PeriodIndex is < 1 or > 4)
            {
                return "Quý phải từ 1 đến 4";
            }

            return null;
        }

        /// <summary>
        /// Copies the stored fields and adds enum descriptions and a period label; SubjectName and
        /// ReviewedByName are not set here but by FillDisplayNamesAsync.
        /// </summary>
        private static KpiPeriodicReviewItem ToItem(KpiPeriodicReview entity)
        {
            return new KpiPeriodicReviewItem
            {
                Id = entity.Id,
                SubjectKind = entity.SubjectKind,
                SubjectKindStr = entity.SubjectKind.GetDescription(),
                SubjectId = entity.SubjectId,
                PeriodType = entity.PeriodType,
                PeriodTypeStr = entity.PeriodType.GetDescription(),
                PeriodYear = entity.PeriodYear,
                PeriodIndex = entity.PeriodIndex,
                PeriodLabel = DescribePeriod(entity.PeriodType, entity.PeriodYear, entity.PeriodIndex),
                AggregatedScore = entity.AggregatedScore,
                Rating = entity.Rating,
                ReviewNote = entity.ReviewNote,
                Recommendation = entity.Recommendation,
                ReviewedById = entity.ReviewedById,
                ReviewedTime = entity.ReviewedTime,
                Status = entity.Status,
                StatusStr = entity.Status.GetDescription(),
            };
        }

        private static string DescribePeriod(KpiPeriodType periodType, int year, int index)
        {
            // An annual label leaves out the index; a quarterly label for index 3 is "Quý 3/"
            // followed by the year.
            return periodType == KpiPeriodType.Annual ? $"Năm {year}" : $"Quý {index}/{year}";
        }

        /// <summary>
        /// Điền tên chủ thể (cá nhân hoặc đơn vị) và tên người duyệt.
        /// </summary>
        private async Task FillDisplayNamesAsync(IEnumerable<KpiPeriodicReviewItem> items)
        {
            // The sequence is materialized once, so the queries and the loop below work on the
            // same item objects that the caller holds.
            var list = items.ToList();
            if (list.Count == 0)
            {
                return;
            }

            // Reviewer ids are merged with the ids of individual subjects so that one user query
            // serves both, and Distinct removes the duplicate when a person is both subject and
            // reviewer.
            var userIds = list.Where(x => x.SubjectKind == KpiSubjectKind.Individual)
                .Select(x => x.SubjectId)
                .Concat(list.Select(x => x.ReviewedById))
                .Distinct()
                .ToList();

            var agencyIds = list.Where(x => x.SubjectKind == KpiSubjectKind.Organization)
                .Select(x => x.SubjectId)
                .Distinct()
                .ToList();

            // The user query always runs here, since every item contributes a reviewer id.
            var users = await _userRepository
                .QueryAll()
                .Where(u => userIds.Contains(u.Id))
                .Select(u => new { u.Id, u.FullName })
                .ToDictionaryAsync(u => u.Id, u => u.FullName ?? "");

            // The agency query is skipped when no item has an organization subject.
            var agencies = agencyIds.Count == 0
                ? new Dictionary<int, string>()
                : await _agencyRepository
                    .QueryAll()
                    .Where(a => agencyIds.Contains(a.Id))
                    .Select(a => new { a.Id, a.Name })
                    .ToDictionaryAsync(a => a.Id, a => a.Name ?? "");

            foreach (var item in list)
            {
                // A subject or reviewer with no matching row gets an empty name rather than null.
                item.SubjectName = item.SubjectKind == KpiSubjectKind.Individual
                    ? users.GetValueOrDefault(item.SubjectId, "")
                    : agencies.GetValueOrDefault(item.SubjectId, "");
                item.ReviewedByName = users.GetValueOrDefault(item.ReviewedById, "");
            }
        }

        /// <summary>
        /// All failures share this shape: Result.Fail with the given message and no other data.
        /// </summary>
        private static BaseResult Failed(string message)
        {
            return new BaseResult { Result = Result.Fail, Message = message };
        }
    }
}
