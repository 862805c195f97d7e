/*
 * Handles leads through one injected Lead repository and keeps no other state. It offers a paged,
 * filtered search for a smart table and inserts new leads with creation and update timestamps. It
 * picks between inserting and editing by id, changes a lead's status with an optional claim of a
 * person in charge, and loads a lead as a status model. Each write first fetches the stored entity
 * by id or maps a new one, then calls the repository's insert or update. Exceptions are caught and
 * reported inside the returned result object instead of being thrown.
 */
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Crm;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Crm;

public class LeadService : ILeadService
{
    private readonly IRepository<Lead> _leadRepository;
    public LeadService(IRepository<Lead> leadRepository)
    {
        _leadRepository = leadRepository;
    }

    /// <summary>
    /// Filters are added one at a time, and each one narrows the query further; when picUserId is
    /// given, only that user's leads and the unassigned ones (PicId 0) remain, and null skips this
    /// filter.
    /// </summary>
    public async Task<SmartTableResult<LeadItem>> Search(SmartTableParam param, int? picUserId = null)
    {
        var query = _leadRepository.Query();

        // Filter by Pic (own or unassigned)
        if (picUserId != null)
            query = query.Where(x => x.PicId == picUserId || x.PicId == 0);

        // The predicate object is dynamic, so each member is read at runtime and converted by
        // assigning it to a typed local; a member that is null adds no filter.
        dynamic searchObj = param.Search.PredicateObject;
        if (searchObj != null)
        {
            if (searchObj.Keyword != null)
            {
                string keyword = searchObj.Keyword;
                // The keyword is trimmed and lowercased, e.g. "  Ann " becomes "ann", and matched
                // against the lowercased full name; phone numbers are matched as stored against
                // that same text; a keyword of only spaces ends up empty and adds no filter.
                keyword = keyword.Trim().ToLower();
                if (!string.IsNullOrEmpty(keyword))
                    query = query.Where(x => x.FullName.ToLower().Contains(keyword)
                                             || x.PhoneNumber.Contains(keyword));
            }
            // The date filter applies only when both ends are present; the start goes through
            // StartOfDay, the end through EndOfDay, and both bounds are inclusive.
            if (searchObj.CreatedStart != null && searchObj.CreatedEnd != null)
            {
                DateTimeOffset start = searchObj.CreatedStart;
                DateTimeOffset end = searchObj.CreatedEnd;
                DateTimeOffset startParam = start.StartOfDay();
                DateTimeOffset endParam = end.EndOfDay();
                query = query.Where(x => x.CreatedTime >= startParam && x.CreatedTime <= endParam);
            }
            if (searchObj.Status != null)
            {
                Lada.Framework.Data.Enums.LeadStatus status = searchObj.Status;
                query = query.Where(x => x.LeadStatus == status);
            }
        }

        // Any sort sent by the caller is replaced, so results always come with the highest Id
        // first.
        param.Sort = new Sort
        {
            Predicate = "Id",
            Reverse = true,
        };
        // The framework extension does the paging on the filtered query and maps each row to
        // LeadItem.
        var result = await query.ToSmartTableResultAsync(param, x => x.ToItem());
        return result;
    }
    public async Task<LeadResult> Create(LeadModel model)
    {
        LeadResult result = new LeadResult();
        // A single time value fills both stamps, so a new lead has equal created and updated
        // times.
        var currentTime = DateTimeHelper.CurrentTime();
        var lead = model.ToEntity();
        lead.CreatedTime = currentTime;
        lead.UpdatedTime = currentTime;

        try
        {
            // The Id is read back after the insert, relying on the repository to fill it; on any
            // exception the result carries Error, the full exception text and Id 0.
            await _leadRepository.InsertAsync(lead);
            result.Id = lead.Id;
        }
        catch (Exception e)
        {
            result.Result = Lada.Framework.DTO.Result.Error;
            result.Message = e.ToString();
            result.Id = 0;
        }

        return result;
    }
    /// <summary>
    /// The choice rests on the mapped entity's Id: a value above zero edits the stored row, and
    /// zero or below inserts through the private overload.
    /// </summary>
    public async Task<LeadResult> CreateOrUpdate(LeadModel model)
    {
        var lead = model.ToEntity();
        if (lead.Id > 0)
        {
            var updateResult = await Update(lead);
            return updateResult;
        }

        var createdResult = await Create(lead);
        return createdResult;
    }


    private async Task<LeadResult> Create(Lead lead)
    {
        LeadResult result = new LeadResult();
        var currentTime = DateTimeHelper.CurrentTime();

        try
        {
            lead.CreatedTime = currentTime;
            lead.UpdatedTime = currentTime;

            await _leadRepository.InsertAsync(lead);
            result.Id = lead.Id;
        }
        catch (Exception e)
        {
            result.Result = Lada.Framework.DTO.Result.Error;
            result.Message = e.ToString();
            result.Id = 0;
        }

        return result;
    }

    /// <summary>
    /// The result starts as Success and changes only on the not-found path or when an exception is
    /// caught.
    /// </summary>
    private async Task<LeadResult> Update(Lead lead)
    {
        LeadResult result = new LeadResult { Result = Lada.Framework.DTO.Result.Success };
        var currentTime = DateTimeHelper.CurrentTime();

        var leadForUpdate = await _leadRepository.Query().FirstOrDefaultAsync(c => c.Id == lead.Id);
        if (leadForUpdate == null || lead.Id <= 0)
        {
            result.Result = Lada.Framework.DTO.Result.NotFound;
            result.Message = "Không tìm thấy hồ sơ yêu cầu!";
            return result;
        }
        try
        {
            // Only name, phone, source path, message and the update time are copied; the stored
            // status and person in charge are left as they were.
            leadForUpdate.FullName = lead.FullName;
            leadForUpdate.PhoneNumber = lead.PhoneNumber;
            leadForUpdate.SourcePath = lead.SourcePath;
            leadForUpdate.Message = lead.Message;
            leadForUpdate.UpdatedTime = currentTime;
            await _leadRepository.UpdateAsync(leadForUpdate);
            result.Id = leadForUpdate.Id;
        }
        catch (Exception e)
        {
            result.Result = Lada.Framework.DTO.Result.Error;
            result.Message = e.ToString();
        }
        return result;
    }

    public async Task<Lada.Framework.DTO.BaseResult> UpdateLeadStatus(LeadStatusModel model)
    {
        Lada.Framework.DTO.BaseResult result = new Lada.Framework.DTO.BaseResult();
        var leadForUpdate = await _leadRepository.Query().FirstOrDefaultAsync(c => c.Id == model.Id);
        if (leadForUpdate == null)
        {
            result.Result = Lada.Framework.DTO.Result.NotFound;
            result.Message = "Không tìm thấy lead yêu cầu";
            return result;
        }

        try
        {
            // A positive PicId in the model asks to claim the lead; if the lead already has a
            // person in charge, the method returns NotFound and changes nothing.
            if (model.PicId > 0)
            {
                if (leadForUpdate.PicId > 0)
                {
                    result.Result = Lada.Framework.DTO.Result.NotFound;
                    result.Message = "Lead đã có người phụ trách";
                    return result;
                }

                leadForUpdate.PicId = model.UpdatedBy;
                leadForUpdate.PicUserName = model.UpdatedByUserName;
            }

            // Status, status text and the updater are written whether or not a claim was made.
            leadForUpdate.LeadStatus = model.LeadStatus;
            leadForUpdate.StatusContent = model.StatusContent;
            leadForUpdate.UpdatedBy = model.UpdatedBy;
            leadForUpdate.UpdatedByUserName = model.UpdatedByUserName;

            await _leadRepository.UpdateAsync(leadForUpdate);
            return result;
        }
        catch (Exception e)
        {
            result.Result = Lada.Framework.DTO.Result.NotFound;
            result.Message = e.Message;
            return result;
        }
    }

    public async Task<LeadStatusModel> GetReviewModelById(int id)
    {
        var result = new LeadStatusModel();
        // A non-positive id or an unknown lead yields a fresh empty LeadStatusModel rather than
        // null.
        if (id <= 0) return result;

        var lead=await _leadRepository.Query().FirstOrDefaultAsync(c => c.Id == id);
        if (lead == null || lead.Id <= 0) return result;

        result = lead.ToStatusModel();

        return result;
    }
}
