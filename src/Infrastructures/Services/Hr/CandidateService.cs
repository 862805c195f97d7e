/*
 * Handles listing, lookup, creation, editing, review-status changes and deletion of job candidates
 * through a candidate repository, and resolves recruiter display names from the user repository.
 * Search builds one filtered query from a dynamic predicate object, pages it, and then fills
 * recruiter names for the returned page in a single batched lookup. Create, Update and
 * UpdateReview share two private helpers. ApplyRecruiterAsync checks and assigns the recruiter.
 * ApplyOnboardedStampAsync keeps OnboardedTime in step with the status and asks the KPI
 * period-lock service whether a stamp may still be cleared. Create and Update also store CV files
 * through the upload service before the entity is written.
 */
using Dapper;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.Enums;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr
{
    public class CandidateService : ICandidateService
    {
        /// <summary>
        /// Source of candidate entities. Every public method reads from it, and the write methods
        /// persist through its Insert, Update and Delete calls.
        /// </summary>
        private readonly IRepository<Candidate> _candidateRepository;
        private readonly ICvUploadService _cvUploadService;
        /// <summary>
        /// Used both to check that a recruiter exists with the Employee user type and to look up
        /// recruiter full names by id.
        /// </summary>
        private readonly IUserRepository<User> _userRepository;
        /// <summary>
        /// Consulted only when a non-ONBOARDED status would clear an existing OnboardedTime. A
        /// closed onboarding period keeps the stamp.
        /// </summary>
        private readonly Soldevel.BackEnd.Infrastructures.Services.Kpi.IKpiPeriodLockService _periodLock;

        public CandidateService(IRepository<Candidate> candidateRepository, ICvUploadService cvUploadService, IUserRepository<User> userRepository,
            Soldevel.BackEnd.Infrastructures.Services.Kpi.IKpiPeriodLockService periodLock)
        {
            _candidateRepository = candidateRepository;
            _cvUploadService = cvUploadService;
            _userRepository = userRepository;
            _periodLock = periodLock;
        }

        public async Task<SmartTableResult<CandidateItem>> Search(SmartTableParam param)
        {
            // Each filter below is combined with AND. If RecruiterId is positive and
            // OnlyMissingRecruiter is true together, the result is always empty.
            var query = _candidateRepository.Query();

            if (param.Search.PredicateObject != null)
            {
                dynamic search = param.Search.PredicateObject;

                //search theo từ khóa
                if (search.Keyword != null)
                {
                    // The dynamic Keyword is trimmed and lowercased before use. A keyword that is
                    // only whitespace becomes empty and adds no filter.
                    string keyword = search.Keyword;
                    keyword = keyword.Trim().ToLower();
                    if (!string.IsNullOrEmpty(keyword))
                    {
                        // Performs a case-insensitive substring match on name, phone or address.
                        // For example, the keyword " NGUYEN " becomes "nguyen" and matches any of
                        // the three fields that contain it.
                        query = query.Where(x => x.FullName.ToLower().Contains(keyword)
                                || x.PhoneNumber.ToLower().Contains(keyword)
                                || x.Address.ToLower().Contains(keyword));
                    }
                }

                // search theo ngày nhập dữ liệu (từ đầu ngày bắt đầu đến cuối ngày kết thúc)
                if (search.CreatedStart != null && search.CreatedEnd != null)
                {
                    // The range applies only when both ends are given; a single bound is ignored.
                    // If start and end fall on the same calendar day, the range covers that whole
                    // day from its first to its last instant.
                    DateTimeOffset start = search.CreatedStart;
                    DateTimeOffset end = search.CreatedEnd;
                    var startParam = DateTimeHelper.StartOfDay(start);
                    var endParam = DateTimeHelper.EndOfDay(end);
                    query = query.Where(x => x.CreatedTime >= startParam && x.CreatedTime <= endParam);
                }

                //search theo trạng thái
                if (search.Status != null)
                {
                    // The dynamic value is cast straight to the enum, so any numeric value passes
                    // even if it is not a defined member.
                    CandidateStatus status = (CandidateStatus)search.Status;
                    query = query.Where(x => x.Status == status);
                }

                //search theo Job
                if (search.JobId != null)
                {
                    // A JobId of zero or below is treated as no filter, the same as a missing one.
                    int jobId = (int)search.JobId;
                    if (jobId > 0)
                    {
                        query = query.Where(x => x.JobId == jobId);
                    }
                }

                // search theo người phụ trách tuyển
                if (search.RecruiterId != null)
                {
                    // A RecruiterId of zero or below means no filter. Only positive ids narrow the
                    // result.
                    int recruiterId = (int)search.RecruiterId;
                    if (recruiterId > 0)
                    {
                        query = query.Where(x => x.RecruiterId == recruiterId);
                    }
                }

                // chỉ ứng viên chưa có người phụ trách tuyển (hàng đợi nhận ứng viên)
                if (search.OnlyMissingRecruiter != null)
                {
                    // Only true narrows the query to rows with no recruiter; false adds no filter.
                    bool m = (bool)search.OnlyMissingRecruiter;
                    if (m)
                    {
                        query = query.Where(x => x.RecruiterId == null);
                    }
                }
            }

            // luôn sắp xếp theo Id giảm dần
            param.Sort = new Sort { Predicate = "Id", Reverse = true };
            // Any sort sent by the client is replaced just above, so rows always come newest-id
            // first. Paging happens here, so the name lookup that follows only touches the rows on
            // this page.
            var gridData = await query.ToSmartTableResultAsync(param,
                x => x.ToItem());

            // Lấy tên người phụ trách tuyển (RecruiterId là FK logic, tra cứu theo batch id)
            await FillRecruiterNamesAsync(gridData.Items);

            return gridData;
        }

        /// <summary>
        /// Điền tên người phụ trách tuyển cho danh sách item theo batch id
        /// (RecruiterId là FK logic 1:1 → lookup nhanh, không cần join).
        /// </summary>
        private async Task FillRecruiterNamesAsync(IEnumerable<CandidateItem> items)
        {
            // Collects distinct positive recruiter ids. For example, items with recruiters 5, 5, 9
            // and none produce [5, 9], which are fetched in one query.
            var list = items.ToList();
            var recruiterIds = list.Where(x => x.RecruiterId.HasValue && x.RecruiterId.Value > 0)
                .Select(x => x.RecruiterId!.Value)
                .Distinct()
                .ToList();

            if (recruiterIds.Count == 0)
            {
                // Returns early when no item has a positive recruiter id, so no user query is
                // sent.
                return;
            }

            // Builds a map from id to full name. A null FullName is stored as an empty string.
            var users = await _userRepository.QueryAll()
                .Where(u => recruiterIds.Contains(u.Id))
                .Select(u => new { u.Id, FullName = u.FullName ?? "" })
                .ToDictionaryAsync(u => u.Id, u => u.FullName);

            foreach (var item in list.Where(x => x.RecruiterId.HasValue))
            {
                // Items whose recruiter id has no matching user get "". Ids of zero or below are
                // never looked up, so they also get "".
                item.RecruiterName = users.GetValueOrDefault(item.RecruiterId!.Value, "");
            }
        }

  /// <summary>
  /// Áp dụng người phụ trách tuyển lên entity (validate tồn tại). Trả về lỗi nếu không hợp lệ;
  /// không gán gì nếu id không đổi hoặc id <= 0 (bỏ trống).
  /// </summary>
  private async System.Threading.Tasks.Task<string?> ApplyRecruiterAsync(Candidate candidate, int? recruiterId)
  {
      // Returns null (no error) for a missing or non-positive id and leaves the current recruiter
      // as it is. Because of this, callers cannot clear a recruiter through this path.
      if (!recruiterId.HasValue || recruiterId.Value <= 0)
          return null;
      // An unchanged id skips the database check. For this reason Create resets RecruiterId to
      // null first, so its recruiter is always validated.
      if (candidate.RecruiterId == recruiterId.Value)
          return null;
      // Only checks that the user exists and has the Employee type. The entity is changed only
      // after this check passes.
      var userExists = await _userRepository.Query().AnyAsync(u => u.Id == recruiterId.Value && u.UserType == Lada.Framework.Data.Enums.UserType.Employee);
      if (!userExists)
          return "Người phụ trách tuyển phải là một nhân viên đang hoạt động";
      candidate.RecruiterId = recruiterId.Value;
      return null;
  }

  /// <summary>
  /// Đóng dấu ngày đi làm (OnboardedTime) theo luồng trạng thái — tách khỏi AppointmentTime.
  /// ONBOARDED → đóng dấu lần đầu (giữ dấu đầu tiên); rời ONBOARDED → xóa dấu
  /// khi kỳ đi làm chưa bị chốt; sau khi chốt thì giữ nguyên.
  /// </summary>
  private async System.Threading.Tasks.Task ApplyOnboardedStampAsync(Lada.Framework.Data.Domains.Hr.Candidate candidate, Lada.Framework.Data.Domains.Hr.CandidateStatus newStatus)
  {
      // Depends only on the new status, not the previous one. Saving ONBOARDED again keeps the
      // original stamp, and the time comes from the server clock with its local offset.
      if (newStatus == Lada.Framework.Data.Domains.Hr.CandidateStatus.ONBOARDED)
      {
          // preserve first stamp
          if (candidate.OnboardedTime == null)
              candidate.OnboardedTime = System.DateTimeOffset.Now;
          return;
      }
      // Rời khỏi ONBOARDED: cho phép xóa cho đến khi KPI period ĐI LÀM bị chốt.
      if (candidate.OnboardedTime == null)
          return;
      // Any non-ONBOARDED status clears the stamp unless its onboarding period is closed. A
      // candidate moved away while the period is open loses the stamp, and returning to ONBOARDED
      // later stamps the new current time.
      if (await _periodLock.IsOnboardPeriodClosedAsync(candidate.OnboardedTime.Value))
          return; // giữ nguyên sau khi đã chốt
      candidate.OnboardedTime = null;
  }

  public async Task<BaseResult> Delete(int id)
        {
            var result = new BaseResult();

            // Rejects a non-positive id before touching the database.
            if (id <= 0)
            {
                result.Result = Result.DATA_ERROR;
                result.Message = "Yêu cầu xóa không hợp lệ";
                return result;
            }

            var candidate = await _candidateRepository.Query()
                .FirstOrDefaultAsync(c => c.Id == id);

            if (candidate == null || candidate.Id <= 0)
            {
                result.Result = Result.DATA_ERROR;
                result.Message = "Không tìm thấy ứng viên yêu cầu";
                return result;
            }

            try
            {
                // Applies the common update fields to the entity just before the delete call.
                candidate = candidate.UpdateCommonInt();
                var resultId = await _candidateRepository.DeleteAsync(candidate);
                // Treats a non-positive return from DeleteAsync as failure. On success the
                // result's Result value is not set here.
                if (resultId <= 0)
                {
                    result.Result = Result.SERVICE_ERROR;
                    result.Message = "Hệ thống không thể thực hiện yêu cầu lúc này, vui lòng thử lại sau!";
                    return result;
                }
            }
            catch (Exception exception)
            {
                result.Result = Result.SERVICE_ERROR;
                // The message carries the full exception text, including the stack trace.
                result.Message = exception.ToString();
            }

            return result;
        }

        public async Task<CandidateReviewModel> GetReviewModelById(int id)
        {
            // Invalid or missing ids return an empty model rather than null, so callers receive a
            // default instance.
            var result = new CandidateReviewModel();

            if (id <= 0)
            {
                return result;
            }

            var data = await _candidateRepository.Query()
                .FirstOrDefaultAsync(c => c.Id == id);

            if (data == null || data.Id <= 0)
            {
                return result;
            }

            result = data.ToReviewModel();

            // Lấy tên người phụ trách tuyển (FK logic → tra cứu đơn lẻ)
            if (result.RecruiterId.HasValue && result.RecruiterId.Value > 0)
            {
                // A recruiter id with no matching user gives an empty name instead of null.
                result.RecruiterName = await _userRepository.QueryAll()
                    .Where(u => u.Id == result.RecruiterId.Value)
                    .Select(u => u.FullName ?? "")
                    .FirstOrDefaultAsync() ?? "";
            }

            return result;
        }

        public async Task<BaseResult> UpdateReview(CandidateReviewModel model)
        {
            var result = new BaseResult();

            // Rejects the request before any lookup when the id is not positive.
            if (model.Id <= 0)
            {
                result.Result = Result.DATA_ERROR;
                result.Message = "Yêu cầu không hợp lệ";
                return result;
            }

            var candidate = await _candidateRepository.Query()
                .FirstOrDefaultAsync(c => c.Id == model.Id);

            if (candidate == null || candidate.Id <= 0)
            {
                result.Result = Result.DATA_ERROR;
                result.Message = "Không tìm thấy ứng viên yêu cầu";
                return result;
            }

            try
            {
                // Recruiter (đổi người được giao) — validate.
                var recruiterError = await ApplyRecruiterAsync(candidate, model.RecruiterId);
                // The recruiter is checked before the stamp and status are touched, so a rejected
                // recruiter returns before any status field changes.
                if (recruiterError != null)
                {
                    result.Result = Result.DATA_ERROR;
                    result.Message = recruiterError;
                    return result;
                }

                // Audit update trước khi ghi status
                candidate = candidate.UpdateCommonInt();

                // Đóng dấu ngày đi làm theo luồng trạng thái.
                await ApplyOnboardedStampAsync(candidate, model.Status);

                // Gán status trực tiếp lên candidate.
                candidate.Status = model.Status;
                // The model's Status and StatusContent overwrite the stored values. Only Status
                // drives the onboarding stamp above.
                candidate.StatusContent = model.StatusContent;

                // A non-positive return from UpdateAsync is reported as a service error. On
                // success the result's Result value is left unset here.
                var resultId = await _candidateRepository.UpdateAsync(candidate);
                if (resultId <= 0)
                {
                    result.Result = Result.SERVICE_ERROR;
                    result.Message = "Hệ thống không thể thực hiện yêu cầu lúc này, vui lòng thử lại sau!";
                    return result;
                }
            }
            catch (Exception exception)
            {
                result.Result = Result.SERVICE_ERROR;
                // Like Delete, this reports the full exception text rather than just its message.
                result.Message = exception.ToString();
            }

            return result;
        }

        public async Task<BaseResult> Create(CandidateModel model)
        {
            var result = new BaseResult();

            try
            {
                // Kiểm tra trùng số điện thoại
                var existingCandidate = await _candidateRepository.Query()
                    .FirstOrDefaultAsync(c => c.PhoneNumber == model.PhoneNumber);

                // A duplicate is an exact PhoneNumber match against any existing candidate. A
                // match stops the request before the entity is built.
                if (existingCandidate != null)
                {
                    result.Result = Result.DATA_ERROR;
                    result.Message = "Số điện thoại này đã được đăng ký bởi ứng viên khác";
                    return result;
                }

                // The entity comes from the form model. The steps below reset OnboardedTime and
                // RecruiterId so that they depend only on the submitted status and recruiter.
                var candidate = model.ToEntity();

                // Đóng dấu create-audit trước, sau đó mới đặt stamp ngày đi làm.
                candidate = candidate.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);
                // Reset OnboardedTime để tạo mới luôn rebuild theo trạng thái form (tránh giữ stamp cũ).
                candidate.OnboardedTime = null;

                // Nhập ONBOARDED từ form → đóng dấu ngày đi làm theo trạng thái.
                await ApplyOnboardedStampAsync(candidate, model.Status);

                // Người phụ trách tuyển (validate)
                candidate.RecruiterId = null; // reset để tạo mới luôn gán theo form
                // With RecruiterId already null, any positive id from the form goes through the
                // Employee check. A rejected id stops creation before any file is uploaded.
                var recruiterError = await ApplyRecruiterAsync(candidate, model.RecruiterId);
                if (recruiterError != null)
                {
                    result.Result = Result.DATA_ERROR;
                    result.Message = recruiterError;
                    return result;
                }

                // Upload CV nếu có file
                if (model.CvFile != null)
                {
                    // The upload runs before the insert. If the upload fails, the request stops
                    // and nothing is inserted.
                    var uploadResult = await _cvUploadService.UploadCvAsync(model.CvFile);
                    if (uploadResult.Result == Result.SUCCESS)
                    {
                        // Copies every stored CV property from the upload result so the new row
                        // points at the uploaded file.
                        candidate.CvFileName = uploadResult.FileName;
                        candidate.CvFilePath = uploadResult.FilePath;
                        candidate.CvFileSize = uploadResult.FileSize;
                        candidate.CvFileType = uploadResult.FileType;
                        candidate.CvFileUrl = uploadResult.FileUrl;
                        candidate.CvUploadedTime = uploadResult.UploadedTime;
                    }
                    else
                    {
                        result.Result = Result.DATA_ERROR;
                        result.Message = "Lỗi upload CV: " + uploadResult.Message;
                        return result;
                    }
                }

                // A non-positive id from InsertAsync is reported as a service error. This happens
                // after the CV has already been uploaded.
                var resultId = await _candidateRepository.InsertAsync(candidate);
                if (resultId <= 0)
                {
                    result.Result = Result.SERVICE_ERROR;
                    result.Message = "Hệ thống không thể thực hiện yêu cầu lúc này, vui lòng thử lại sau!";
                    return result;
                }

                result.Result = Result.SUCCESS;
                result.Message = "Tạo ứng viên thành công";
            }
            catch (Exception exception)
            {
                result.Result = Result.SERVICE_ERROR;
                // Unlike Delete and UpdateReview, only the exception message is returned here.
                result.Message = "Lỗi hệ thống: " + exception.Message;
            }

            return result;
        }

        public async Task<CandidateModel> GetById(int id)
        {
            var result = new CandidateModel();

            if (id <= 0)
            {
                return result;
            }

            var candidate = await _candidateRepository.Query()
                .FirstOrDefaultAsync(c => c.Id == id);

            if (candidate == null || candidate.Id <= 0)
            {
                return result;
            }

            // CvFileUrl is rebuilt from the stored path by the upload service and replaces
            // whatever URL the entity held. When there is no path, the entity's value is kept.
            result = candidate.ToModel();
            if (!string.IsNullOrEmpty(candidate.CvFilePath))
                result.CvFileUrl = _cvUploadService.GetUrlFromPath(candidate.CvFilePath);

            // Lấy tên người phụ trách tuyển (FK logic → tra cứu đơn lẻ)
            if (result.RecruiterId.HasValue && result.RecruiterId.Value > 0)
            {
                // An empty name is returned when no user matches the recruiter id.
                result.RecruiterName = await _userRepository.QueryAll()
                    .Where(u => u.Id == result.RecruiterId.Value)
                    .Select(u => u.FullName ?? "")
                    .FirstOrDefaultAsync() ?? "";
            }

            return result;
        }

        public async Task<BaseResult> Update(CandidateModel model)
        {
            var result = new BaseResult();

            // Rejects a non-positive id before opening the try block or querying.
            if (model.Id <= 0)
            {
                result.Result = Result.DATA_ERROR;
                result.Message = "ID ứng viên không hợp lệ";
                return result;
            }

            try
            {
                var candidate = await _candidateRepository.Query()
                    .FirstOrDefaultAsync(c => c.Id == model.Id);

                // Missing candidates are reported as a data error, which is checked before the
                // phone check.
                if (candidate == null || candidate.Id <= 0)
                {
                    result.Result = Result.DATA_ERROR;
                    result.Message = "Không tìm thấy ứng viên yêu cầu";
                    return result;
                }

                // Kiểm tra trùng số điện thoại (trừ chính bản ghi này)
                var existingCandidate = await _candidateRepository.Query()
                    .FirstOrDefaultAsync(c => c.PhoneNumber == model.PhoneNumber && c.Id != model.Id);

                // The duplicate check excludes this candidate's own id, so keeping the current
                // number is allowed.
                if (existingCandidate != null)
                {
                    result.Result = Result.DATA_ERROR;
                    result.Message = "Số điện thoại này đã được đăng ký bởi ứng viên khác";
                    return result;
                }

                // Update các trường
                candidate.FullName = model.FullName;
                // The basic fields are copied from the model onto the loaded entity before
                // validation finishes. A later early return leaves them changed only in memory.
                candidate.PhoneNumber = model.PhoneNumber;
                candidate.YearOfBirth = model.YearOfBirth;
                candidate.Address = model.Address;
                candidate.Introduction = model.Introduction;

                // Nhập/sửa ONBOARDED qua form quản lý → đóng dấu ngày đi làm.
                await ApplyOnboardedStampAsync(candidate, model.Status);

                // Unlike UpdateReview, this form also overwrites the appointment time, note, job
                // and source.
                candidate.Status = model.Status;
                candidate.StatusContent = model.StatusContent;
                candidate.AppointmentTime = model.AppointmentTime;
                candidate.Note = model.Note;
                candidate.JobId = model.JobId;
                candidate.Source = model.Source;

                // Người phụ trách tuyển (validate)
                var recruiterError = await ApplyRecruiterAsync(candidate, model.RecruiterId);
                // A non-positive RecruiterId in the model keeps the existing recruiter, because
                // the helper returns null without assigning anything.
                if (recruiterError != null)
                {
                    result.Result = Result.DATA_ERROR;
                    result.Message = recruiterError;
                    return result;
                }

                // Upload CV mới nếu có file
                string? oldCvFilePath = null;
                if (model.CvFile != null)
                {
                    // Ghi nhớ CV cũ nếu có
                    if (!string.IsNullOrEmpty(candidate.CvFilePath))
                    {
                        // The old CV is deleted only after the new upload and the database update
                        // both succeed, so a failure leaves the record pointing at an existing file.
                        oldCvFilePath = candidate.CvFilePath;
                    }

                    // The candidate id is passed along with the file. A failed upload returns
                    // before the database update, so the old file path is left in place.
                    var uploadResult = await _cvUploadService.UploadCvAsync(model.CvFile, model.Id);
                    if (uploadResult.Result == Result.SUCCESS)
                    {
                        // These values point the entity at the new file. The old path was saved
                        // above so that file can be removed later.
                        candidate.CvFileName = uploadResult.FileName;
                        candidate.CvFilePath = uploadResult.FilePath;
                        candidate.CvFileSize = uploadResult.FileSize;
                        candidate.CvFileType = uploadResult.FileType;
                        candidate.CvFileUrl = uploadResult.FileUrl;
                        candidate.CvUploadedTime = uploadResult.UploadedTime;
                    }
                    else
                    {
                        result.Result = Result.DATA_ERROR;
                        result.Message = "Lỗi upload CV: " + uploadResult.Message;
                        return result;
                    }
                }

                // Applies the common update fields after all field changes and just before the
                // write.
                candidate = candidate.UpdateCommonInt();
                var resultId = await _candidateRepository.UpdateAsync(candidate);
                if (resultId <= 0)
                {
                    result.Result = Result.SERVICE_ERROR;
                    result.Message = "Hệ thống không thể thực hiện yêu cầu lúc này, vui lòng thử lại sau!";
                    return result;
                }

                // The old file is removed only if the new upload produced a different path. If the
                // upload reports the same path, nothing is deleted.
                if (!string.IsNullOrEmpty(oldCvFilePath) && oldCvFilePath != candidate.CvFilePath)
                {
                    await _cvUploadService.DeleteCvAsync(oldCvFilePath);
                }

                result.Result = Result.SUCCESS;
                result.Message = "Cập nhật ứng viên thành công";
            }
            catch (Exception exception)
            {
                result.Result = Result.SERVICE_ERROR;
                // Any exception, including one from the old-CV delete after a successful update,
                // is reported as a system error with only its message.
                result.Message = "Lỗi hệ thống: " + exception.Message;
            }

            return result;
        }
    }
}
