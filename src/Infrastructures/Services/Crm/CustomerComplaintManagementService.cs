/*
 * Runs the back-office workflows for customer complaints and for requests to change a customer's
 * assigned manager. It works through two repositories, a user repository and the customer service.
 * The two Search methods build an IQueryable from optional dynamic filter fields, default the sort
 * to Id, and pass the query and param to ToSmartTableResultAsync. The change-request search then
 * fetches user names for the returned page in one extra query. The complaint actions move a
 * complaint from Open to Processing to Resolved, and the change-request actions move a Pending
 * request to Approved or Rejected. Each action checks input and state first, returning a Fail
 * result with a message, and turns an exception from the save into an Error result.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Crm
{
    /// <summary>
    /// Holds no state besides its injected dependencies, so every action reloads its entity by Id
    /// and re-checks the status before changing it.
    /// </summary>
    public class CustomerComplaintManagementService : ICustomerComplaintManagementService
    {
        /// <summary>
        /// Search and GetById load the Customer navigation with complaints, while the action
        /// methods load the bare complaint row.
        /// </summary>
        private readonly IRepository<CustomerComplaint> _complaintRepository;
        /// <summary>
        /// Approval changes the customer only through _customerService; this repository saves only
        /// the request row.
        /// </summary>
        private readonly IRepository<CustomerManagerChangeRequest> _changeRequestRepository;
        /// <summary>
        /// Used only for reads: checking that a new manager exists and mapping user ids to FullName
        /// for the change-request grid.
        /// </summary>
        private readonly IUserRepository<User> _userRepository;
        private readonly ICustomerService _customerService;

        public CustomerComplaintManagementService(
            IRepository<CustomerComplaint> complaintRepository,
            IRepository<CustomerManagerChangeRequest> changeRequestRepository,
            IUserRepository<User> userRepository,
            ICustomerService customerService)
        {
            _complaintRepository = complaintRepository;
            _changeRequestRepository = changeRequestRepository;
            _userRepository = userRepository;
            _customerService = customerService;
        }

        /// <summary>
        /// Returns one grid page of complaints. Filters combine with AND, and a null
        /// PredicateObject applies no filter at all.
        /// </summary>
        public async Task<SmartTableResult<CustomerComplaintItem>> Search(SmartTableParam param)
        {
            IQueryable<CustomerComplaint> query = _complaintRepository.Query().Include(x => x.Customer);

            if (param.Search.PredicateObject != null)
            {
                // The filter is read dynamically, so each property is null-checked first, and an
                // absent property adds no condition.
                dynamic filter = param.Search.PredicateObject;

                if (filter.Keyword != null)
                {
                    // The keyword is trimmed and lowercased, so " AB12 " becomes "ab12", and a
                    // blank keyword adds no filter. It matches when the code, order code or
                    // customer name contains it ignoring case, or when the phone number contains
                    // it as typed.
                    string keyword = ((string)filter.Keyword).Trim().ToLower();
                    if (!string.IsNullOrEmpty(keyword))
                    {
                        query = query.Where(x => x.Code.ToLower().Contains(keyword)
                                              || x.OrderCode.ToLower().Contains(keyword)
                                              || x.Customer.FullName.ToLower().Contains(keyword)
                                              || x.Customer.PhoneNumber.Contains(keyword));
                    }
                }

                if (filter.Status != null)
                {
                    ComplaintStatus status = filter.Status;
                    query = query.Where(x => x.Status == status);
                }

                if (filter.ComplaintType != null)
                {
                    ComplaintType complaintType = filter.ComplaintType;
                    query = query.Where(x => x.ComplaintType == complaintType);
                }

                if (filter.CustomerId != null)
                {
                    // A CustomerId of zero or less counts as no filter.
                    int customerId = filter.CustomerId;
                    if (customerId > 0)
                    {
                        query = query.Where(x => x.CustomerId == customerId);
                    }
                }

                // The date range applies only when both ends are given. Each end passes through
                // StartOfDay or EndOfDay and both bounds are inclusive, so one date given for both
                // ends covers that date.
                if (filter.CreatedStart != null && filter.CreatedEnd != null)
                {
                    DateTimeOffset createdStart = filter.CreatedStart;
                    DateTimeOffset createdEnd = filter.CreatedEnd;
                    DateTimeOffset startTime = DateTimeHelper.StartOfDay(createdStart);
                    DateTimeOffset endTime = DateTimeHelper.EndOfDay(createdEnd);
                    query = query.Where(x => x.CreatedTime >= startTime && x.CreatedTime <= endTime);
                }
            }

            // Without a sort predicate the grid is ordered by Id with Reverse set. This must
            // happen before ToSmartTableResultAsync, which receives param.
            if (string.IsNullOrWhiteSpace(param.Sort?.Predicate))
            {
                param.Sort = new Sort { Predicate = nameof(CustomerComplaint.Id), Reverse = true };
            }

            var gridData = await query.ToSmartTableResultAsync(param, x => x.ToItem());
            return gridData;
        }

        public async Task<CustomerComplaintDetailItem> GetById(int id)
        {
            // Loads Customer and Images for the detail view; an unknown id returns null instead of
            // failing.
            var entity = await _complaintRepository.Query().Include(x => x.Customer).Include(x => x.Images).FirstOrDefaultAsync(x => x.Id == id);
            return entity?.ToDetailItem();
        }

        /// <summary>
        /// Accepts an Open complaint by moving it to Processing. Any other status, Processing
        /// included, is refused, so calling this twice fails the second time.
        /// </summary>
        public async Task<BaseResult> StartProcessing(ComplaintProcessModel model)
        {
            var result = new BaseResult();

            var complaint = await _complaintRepository.Query().FirstOrDefaultAsync(x => x.Id == model.Id);
            if (complaint == null)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy khiếu nại";
                return result;
            }

            if (complaint.Status != ComplaintStatus.Open)
            {
                result.Result = Result.Fail;
                result.Message = "Chỉ tiếp nhận được khiếu nại ở trạng thái mới tạo";
                return result;
            }

            try
            {
                complaint.Status = ComplaintStatus.Processing;
                // UpdateCommonInt is given model.UpdatedBy and UpdatedByUserName, and the entity
                // it returns is the one saved.
                complaint = complaint.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);
                await _complaintRepository.UpdateAsync(complaint);
            }
            catch (Exception ex)
            {
                // A save failure becomes Result.Error with the exception message; otherwise the
                // BaseResult is returned as it was created.
                result.Result = Result.Error;
                result.Message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Stores the staff reply. Replying to an Open complaint also moves it to Processing, so
        /// Respond can replace StartProcessing.
        /// </summary>
        public async Task<BaseResult> Respond(ComplaintProcessModel model)
        {
            var result = new BaseResult();

            // The reply is checked before the database read, so an empty or whitespace-only reply
            // fails without a query.
            string staffResponse = model.StaffResponse?.Trim();
            if (string.IsNullOrEmpty(staffResponse))
            {
                result.Result = Result.Fail;
                result.Message = "Chưa nhập nội dung phản hồi";
                return result;
            }

            var complaint = await _complaintRepository.Query().FirstOrDefaultAsync(x => x.Id == model.Id);
            if (complaint == null)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy khiếu nại";
                return result;
            }

            if (complaint.Status != ComplaintStatus.Open && complaint.Status != ComplaintStatus.Processing)
            {
                result.Result = Result.Fail;
                result.Message = "Khiếu nại đã đóng, không phản hồi được nữa";
                return result;
            }

            try
            {
                // A later reply overwrites the stored StaffResponse instead of adding to it.
                complaint.StaffResponse = staffResponse;
                if (complaint.Status == ComplaintStatus.Open)
                {
                    complaint.Status = ComplaintStatus.Processing;
                }
                complaint = complaint.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);
                await _complaintRepository.UpdateAsync(complaint);
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Closes only a Processing complaint; an Open one must first go through StartProcessing or
        /// Respond.
        /// </summary>
        public async Task<BaseResult> Resolve(ComplaintProcessModel model)
        {
            var result = new BaseResult();

            var complaint = await _complaintRepository.Query().FirstOrDefaultAsync(x => x.Id == model.Id);
            if (complaint == null)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy khiếu nại";
                return result;
            }

            if (complaint.Status != ComplaintStatus.Processing)
            {
                result.Result = Result.Fail;
                result.Message = "Chỉ đóng được khiếu nại đang xử lý (hãy tiếp nhận trước)";
                return result;
            }

            string staffResponse = model.StaffResponse?.Trim();
            // The reply may come from this call or from an earlier Respond. For example, a null
            // StaffResponse here passes when "Refund sent" is already stored, but fails when both
            // are empty.
            if (string.IsNullOrEmpty(staffResponse) && string.IsNullOrEmpty(complaint.StaffResponse))
            {
                result.Result = Result.Fail;
                result.Message = "Cần có phản hồi cho khách trước khi đóng khiếu nại";
                return result;
            }

            try
            {
                // Only a non-empty new reply replaces the stored one, and ResolvedTime is set from
                // DateTimeHelper.CurrentTime at this point.
                if (!string.IsNullOrEmpty(staffResponse))
                {
                    complaint.StaffResponse = staffResponse;
                }
                complaint.Status = ComplaintStatus.Resolved;
                complaint.ResolvedTime = DateTimeHelper.CurrentTime();
                complaint = complaint.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);
                await _complaintRepository.UpdateAsync(complaint);
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Unlike the complaint search, the keyword here matches only the customer name (ignoring
        /// case) and the phone number (as typed).
        /// </summary>
        public async Task<SmartTableResult<ManagerChangeRequestItem>> SearchChangeRequests(SmartTableParam param)
        {
            IQueryable<CustomerManagerChangeRequest> query = _changeRequestRepository.Query().Include(x => x.Customer);

            if (param.Search.PredicateObject != null)
            {
                dynamic filter = param.Search.PredicateObject;

                if (filter.Keyword != null)
                {
                    string keyword = ((string)filter.Keyword).Trim().ToLower();
                    if (!string.IsNullOrEmpty(keyword))
                    {
                        query = query.Where(x => x.Customer.FullName.ToLower().Contains(keyword)
                                              || x.Customer.PhoneNumber.Contains(keyword));
                    }
                }

                if (filter.Status != null)
                {
                    ManagerChangeRequestStatus status = filter.Status;
                    query = query.Where(x => x.Status == status);
                }
            }

            if (string.IsNullOrWhiteSpace(param.Sort?.Predicate))
            {
                param.Sort = new Sort { Predicate = nameof(CustomerManagerChangeRequest.Id), Reverse = true };
            }

            var gridData = await query.ToSmartTableResultAsync(param, x => x.ToItem());

            // Đổ tên nhân viên phụ trách hiện tại + người xử lý
            var userIds = gridData.Items.Select(x => x.CurrentManagerId).Concat(gridData.Items.Select(x => x.ProcessedBy)).Where(x => x > 0).Distinct().ToList();
            // An empty page, or one whose ids are all zero, skips the user query.
            if (userIds.Count > 0)
            {
                // The ids come only from the current page. Zeros are dropped and duplicates
                // removed, so managers 3, 3, 7 and processors 0, 7, 9 give 3, 7, 9, fetched in a
                // single query.
                var usersDict = await _userRepository.Query()
                    .Where(u => userIds.Contains(u.Id))
                    .ToDictionaryAsync(u => u.Id, u => u.FullName);
                foreach (var item in gridData.Items)
                {
                    // Ids with no matching user leave the name fields as ToItem set them.
                    if (usersDict.TryGetValue(item.CurrentManagerId, out string currentName))
                    {
                        item.CurrentManagerName = currentName;
                    }
                    if (usersDict.TryGetValue(item.ProcessedBy, out string processedName))
                    {
                        item.ProcessedByName = processedName;
                    }
                }
            }

            return gridData;
        }

        /// <summary>
        /// Checks the input, that the request exists and is Pending, and that the new manager
        /// exists, all before AssignManager changes the customer. The request is marked Approved
        /// only after AssignManager succeeds, and a failed assignment returns its own result with
        /// the request still Pending.
        /// </summary>
        public async Task<BaseResult> ApproveChangeRequest(ManagerChangeRequestProcessModel model)
        {
            var result = new BaseResult();

            if (model.NewManagerId <= 0)
            {
                result.Result = Result.Fail;
                result.Message = "Chưa chọn nhân viên phụ trách mới";
                return result;
            }

            var request = await _changeRequestRepository.Query().FirstOrDefaultAsync(x => x.Id == model.Id);
            if (request == null)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy yêu cầu";
                return result;
            }

            if (request.Status != ManagerChangeRequestStatus.Pending)
            {
                result.Result = Result.Fail;
                result.Message = "Yêu cầu đã được xử lý trước đó";
                return result;
            }

            // Checked here so that a nonexistent user id fails with its own message before the
            // customer is changed.
            bool newManagerExists = await _userRepository.Query().AnyAsync(u => u.Id == model.NewManagerId);
            if (!newManagerExists)
            {
                result.Result = Result.Fail;
                result.Message = "Nhân viên phụ trách mới không tồn tại";
                return result;
            }

            // The customer id comes from the stored request, not from the model, so the caller
            // chooses only the new manager.
            var assignResult = await _customerService.AssignManager(new AssignManagerModel
            {
                Id = request.CustomerId,
                ManagerId = model.NewManagerId,
                UpdatedBy = model.UpdatedBy,
                UpdatedByUserName = model.UpdatedByUserName,
            }, true);
            if (assignResult.Result != Result.Success)
            {
                return assignResult;
            }

            try
            {
                request.Status = ManagerChangeRequestStatus.Approved;
                request.ProcessedTime = DateTimeHelper.CurrentTime();
                request.ProcessedBy = model.UpdatedBy;
                // The approval note is optional and is stored as an empty string when missing.
                request.ProcessedNote = model.ProcessedNote?.Trim() ?? string.Empty;
                request = request.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);
                await _changeRequestRepository.UpdateAsync(request);
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// A rejection needs a non-blank reason, checked before the request is loaded, and the
        /// customer's manager stays unchanged.
        /// </summary>
        public async Task<BaseResult> RejectChangeRequest(ManagerChangeRequestProcessModel model)
        {
            var result = new BaseResult();

            string processedNote = model.ProcessedNote?.Trim();
            if (string.IsNullOrEmpty(processedNote))
            {
                result.Result = Result.Fail;
                result.Message = "Chưa nhập lý do từ chối";
                return result;
            }

            var request = await _changeRequestRepository.Query().FirstOrDefaultAsync(x => x.Id == model.Id);
            if (request == null)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy yêu cầu";
                return result;
            }

            if (request.Status != ManagerChangeRequestStatus.Pending)
            {
                result.Result = Result.Fail;
                result.Message = "Yêu cầu đã được xử lý trước đó";
                return result;
            }

            try
            {
                request.Status = ManagerChangeRequestStatus.Rejected;
                request.ProcessedTime = DateTimeHelper.CurrentTime();
                // ProcessedBy holds the acting user's id, which SearchChangeRequests later maps to
                // ProcessedByName.
                request.ProcessedBy = model.UpdatedBy;
                request.ProcessedNote = processedNote;
                request = request.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);
                await _changeRequestRepository.UpdateAsync(request);
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }
            return result;
        }
    }
}
