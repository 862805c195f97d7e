/*
 * Serves search, lookup, create, update and delete for call-log records through a CallLog
 * repository, and consults a User repository to link each call to a user through the shared
 * FinalDN value. Search builds one query by chaining filters taken from a dynamic predicate
 * object, then pages and maps it with ToSmartTableResultAsync. CreateOrUpdate sends records with a
 * positive Id to Update and all others to Create. Create and Update both work out UserId and
 * UserName from FinalDN before saving, and Delete only flags the row as deleted. The write methods
 * catch exceptions and report them as an Error result with the exception text instead of throwing.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Crm;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Crm
{
    public class CallLogService : ICallLogService
    {
        /// <summary>
        /// Call-log rows are read, inserted and updated through this repository; user rows are only
        /// read, to match FinalDN or an id.
        /// </summary>
        private readonly IRepository<CallLog> _callLogRepository;
        private readonly IUserRepository<User> _userRepository;

        public CallLogService(
            IRepository<CallLog> callLogRepository,
            IUserRepository<User> userRepository)
        {
            _callLogRepository = callLogRepository;
            _userRepository = userRepository;
        }

        /// <summary>
        /// Each filter below adds its own Where to the same query, so all filters that are present
        /// must hold together (logical AND).
        /// </summary>
        public async Task<SmartTableResult<CallLogItem>> Search(SmartTableParam param)
        {
            try
            {
                // Every search starts from rows whose FromDN equals the literal "10000"; the
                // caller's filters can only narrow this set further.
                var query = _callLogRepository.Query()
                    .Where(x => x.FromDN == "10000");

                if (param.Search?.PredicateObject != null)
                {
                    // Members of the predicate object are bound at run time, so the string and
                    // DateTimeOffset conversions below also happen at run time; a conversion that
                    // fails throws into the catch at the end.
                    dynamic search = param.Search.PredicateObject;

                    if (search.Keyword != null)
                    {
                        string keyword = search.Keyword;
                        // Number and ID columns are searched with a plain Contains on the lowered
                        // keyword, while the display names are lowered first; for example " Anh "
                        // becomes "anh", and input that is only whitespace becomes empty and adds
                        // no filter.
                        keyword = keyword.Trim().ToLower();
                        if (!string.IsNullOrEmpty(keyword))
                        {
                            query = query.Where(x =>
                                (x.FromNo != null && x.FromNo.Contains(keyword))
                                || (x.ToNo != null && x.ToNo.Contains(keyword))
                                || (x.FromDispName != null && x.FromDispName.ToLower().Contains(keyword))
                                || (x.ToDispName != null && x.ToDispName.ToLower().Contains(keyword))
                                || (x.CallID != null && x.CallID.Contains(keyword))
                                || (x.HistoryID != null && x.HistoryID.Contains(keyword))
                            );
                        }
                    }
                    // Both ends must be present; if only one is sent, no time filter is applied.
                    if (search.TimeStart != null && search.TimeEnd != null)
                    {
                        DateTimeOffset start = search.TimeStart;
                        DateTimeOffset end = search.TimeEnd;
                        // Each bound is converted to local wall-clock time and passed through the
                        // day helpers, and the query keeps rows whose TimeStart lies between the
                        // two results, bounds included.
                        var startParam = DateTimeHelper.StartOfDay(start.ToLocalTime().DateTime);
                        var endParam = DateTimeHelper.EndOfDay(end.ToLocalTime().DateTime);
                        query = query.Where(x => x.TimeStart >= startParam && x.TimeStart <= endParam);
                    }

                    if (search.LeadStatus != null)
                    {
                        string statusStr = search.LeadStatus.ToString();
                        // Enum.TryParse accepts a member name or a numeric string and is
                        // case-sensitive here; a value that does not parse is ignored rather than
                        // rejected.
                        if (!string.IsNullOrEmpty(statusStr) && Enum.TryParse<LeadStatus>(statusStr, out LeadStatus status))
                        {
                            query = query.Where(x => x.LeadStatus == status);
                        }
                    }

                    if (search.CallType != null)
                    {
                        string callType = search.CallType;
                        if (!string.IsNullOrEmpty(callType))
                        {
                            // CallType must match exactly, so unlike the keyword this comparison
                            // does not lowercase the input.
                            query = query.Where(x => x.CallType == callType);
                        }
                    }

                    if (search.UserId != null)
                    {
                        string userIdStr = search.UserId.ToString();
                        // A value that is not an integer, or is zero or negative, adds no user
                        // filter.
                        if (int.TryParse(userIdStr, out int userId) && userId > 0)
                        {
                            var user = await _userRepository.Query().FirstOrDefaultAsync(u => u.Id == userId);
                            // A user with a FinalDN is matched through the FinalDN column; for
                            // example user 7 with FinalDN "101" matches logs whose FinalDN is
                            // "101" even when their UserId is empty. Without a FinalDN, or if the
                            // user is not found, the stored UserId column is used instead.
                            if (user != null && !string.IsNullOrEmpty(user.FinalDN))
                            {
                                query = query.Where(x => x.FinalDN == user.FinalDN);
                            }
                            else
                            {
                                query = query.Where(x => x.UserId == userId);
                            }
                        }
                    }

                    // FromNo filter
                    if (search.FromNo != null)
                    {
                        string fromNo = search.FromNo;
                        if (!string.IsNullOrEmpty(fromNo))
                        {
                            // This substring match is separate from the keyword filter, so both
                            // can apply at the same time.
                            query = query.Where(x => x.FromNo != null && x.FromNo.Contains(fromNo));
                        }
                    }

                    // ToNo filter
                    if (search.ToNo != null)
                    {
                        string toNo = search.ToNo;
                        if (!string.IsNullOrEmpty(toNo))
                        {
                            query = query.Where(x => x.ToNo != null && x.ToNo.Contains(toNo));
                        }
                    }
                }

                // Default sórt by CreatedTime desc
                param.Sort = new Sort { Predicate = "CreatedTime", Reverse = true };

                // Because the sort was replaced just above, any sort order the caller sent is
                // discarded. Each page row is mapped to an item with ToItem.
                var result = await query.ToSmartTableResultAsync(param, x => x.ToItem());
                return result;
            }
            catch (Exception)
            {
                // Any failure, including a bad filter conversion, returns an empty result, so the
                // caller sees the same thing as a search with no matches.
                return new SmartTableResult<CallLogItem>();
            }
        }

        public async Task<CallLogModel> GetById(int id)
        {
            var callLog = await _callLogRepository.Query()
                .FirstOrDefaultAsync(x => x.Id == id);

            // A missing id gives null, which the controller answers with NotFound.
            return callLog?.ToModel();
        }

        /// <summary>
        /// The model is mapped only to read its Id; a zero or negative Id creates a new record, and
        /// a positive Id updates the stored one.
        /// </summary>
        public async Task<CallLogResult> CreateOrUpdate(CallLogModel model)
        {
            var callLog = model.ToEntity();
            if (callLog.Id > 0)
            {
                return await Update(callLog);
            }
            // Create receives the original model and maps it again itself.
            return await Create(model);
        }

        public async Task<CallLogResult> Create(CallLogModel model)
        {
            var result = new CallLogResult();
            // CreatedTime and UpdatedTime get the same server instant, whatever times the model
            // carried.
            var currentTime = DateTimeHelper.CurrentTime();
            var callLog = model.ToEntity();
            callLog.CreatedTime = currentTime;
            callLog.UpdatedTime = currentTime;

            // Lookup User if FinalDN is present
            if (!string.IsNullOrEmpty(callLog.FinalDN))
            {
                // The first user with the same FinalDN supplies the link; if none is found, UserId
                // and UserName keep the values mapped from the model.
                var user = await _userRepository.Query()
                    .FirstOrDefaultAsync(u => u.FinalDN == callLog.FinalDN);
                if (user != null)
                {
                    callLog.UserId = user.Id;
                    // The display name falls back from FullName to UserName and then to an empty
                    // string, so it is never null once a user matches.
                    callLog.UserName = user.FullName ?? user.UserName ?? "";
                }
            }

            try
            {
                await _callLogRepository.InsertAsync(callLog);
                // The new Id is read from the entity after InsertAsync and returned to the caller.
                result.Id = callLog.Id;
                result.Result = Lada.Framework.DTO.Result.OK;
                result.Message = "Tạo call log thành công";
            }
            catch (Exception ex)
            {
                result.Result = Lada.Framework.DTO.Result.Error;
                // The message carries the full exception text, and Id is reset to 0 so callers do
                // not take it as a saved record.
                result.Message = ex.ToString();
                result.Id = 0;
            }

            return result;
        }

        /// <summary>
        /// Copies the listed fields onto the stored entity, so columns not copied here, such as
        /// CreatedTime and IsDeleted, keep their saved values whatever the incoming entity holds.
        /// </summary>
        public async Task<CallLogResult> Update(CallLog callLog)
        {
            var result = new CallLogResult();
            var currentTime = DateTimeHelper.CurrentTime();

            try
            {
                var existingCallLog = await _callLogRepository.Query()
                    .FirstOrDefaultAsync(x => x.Id == callLog.Id);

                // An Id with no stored row is reported as NotFound instead of being inserted.
                if (existingCallLog == null)
                {
                    result.Result = Lada.Framework.DTO.Result.NotFound;
                    result.Message = "Không tìm thấy call log";
                    return result;
                }

                existingCallLog.HistoryID = callLog.HistoryID;
                existingCallLog.CallID = callLog.CallID;
                existingCallLog.Duration = callLog.Duration;
                existingCallLog.TimeStart = callLog.TimeStart;
                existingCallLog.TimeAnswered = callLog.TimeAnswered;
                existingCallLog.TimeEnd = callLog.TimeEnd;
                existingCallLog.ReasonTerminated = callLog.ReasonTerminated;
                existingCallLog.FromNo = callLog.FromNo;
                existingCallLog.ToNo = callLog.ToNo;
                existingCallLog.FromDN = callLog.FromDN;
                existingCallLog.ToDN = callLog.ToDN;
                existingCallLog.DialNo = callLog.DialNo;
                existingCallLog.ReasonChanged = callLog.ReasonChanged;
                existingCallLog.FinalNumber = callLog.FinalNumber;
                existingCallLog.FinalDN = callLog.FinalDN;
                // The user link is worked out again on every update and cleared when FinalDN is
                // empty or matches no user, unlike Create, which keeps the model's values in that
                // case.
                if (!string.IsNullOrEmpty(callLog.FinalDN))
                {
                    var user = await _userRepository.Query()
                        .FirstOrDefaultAsync(u => u.FinalDN == callLog.FinalDN);
                    if (user != null)
                    {
                        existingCallLog.UserId = user.Id;
                        existingCallLog.UserName = user.FullName ?? user.UserName ?? "";
                    }
                    else
                    {
                        existingCallLog.UserId = null;
                        existingCallLog.UserName = null;
                    }
                }
                else
                {
                    existingCallLog.UserId = null;
                    existingCallLog.UserName = null;
                }
                existingCallLog.BillCode = callLog.BillCode;
                existingCallLog.BillRate = callLog.BillRate;
                existingCallLog.BillCost = callLog.BillCost;
                existingCallLog.BillName = callLog.BillName;
                existingCallLog.Chain = callLog.Chain;
                existingCallLog.FromType = callLog.FromType;
                existingCallLog.ToType = callLog.ToType;
                existingCallLog.FinalType = callLog.FinalType;
                existingCallLog.FromDispName = callLog.FromDispName;
                existingCallLog.ToDispName = callLog.ToDispName;
                existingCallLog.FinalDispName = callLog.FinalDispName;
                existingCallLog.MissedQueueCalls = callLog.MissedQueueCalls;
                existingCallLog.CallType = callLog.CallType;
                existingCallLog.LeadStatus = callLog.LeadStatus;
                existingCallLog.StatusContent = callLog.StatusContent;
                // UpdatedTime is set on the server, while UpdatedBy and UpdatedByUserName come
                // from the caller as given.
                existingCallLog.UpdatedTime = currentTime;
                existingCallLog.UpdatedBy = callLog.UpdatedBy;
                existingCallLog.UpdatedByUserName = callLog.UpdatedByUserName;

                await _callLogRepository.UpdateAsync(existingCallLog);

                result.Id = existingCallLog.Id;
                result.Result = Lada.Framework.DTO.Result.OK;
                result.Message = "Cập nhật call log thành công";
            }
            catch (Exception ex)
            {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = ex.ToString();
                result.Id = 0;
            }

            return result;
        }

        /// <summary>
        /// Performs a soft delete: the row stays in the table with IsDeleted set and a new
        /// UpdatedTime.
        /// </summary>
        public async Task<BaseResult> Delete(int id)
        {
            var result = new BaseResult();

            try
            {
                var callLog = await _callLogRepository.Query()
                    .FirstOrDefaultAsync(x => x.Id == id);

                if (callLog == null)
                {
                    // A missing id returns NotFound without touching the repository.
                    result.Result = Lada.Framework.DTO.Result.NotFound;
                    result.Message = "Không tìm thấy call log";
                    return result;
                }

                callLog.IsDeleted = true;
                callLog.UpdatedTime = DateTimeHelper.CurrentTime();

                await _callLogRepository.UpdateAsync(callLog);

                result.Result = Lada.Framework.DTO.Result.OK;
                result.Message = "Xóa call log thành công";
            }
            catch (Exception ex)
            {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = ex.ToString();
            }

            return result;
        }
    }
}
