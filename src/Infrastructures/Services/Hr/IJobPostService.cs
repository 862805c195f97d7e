/*
 * Declares job post handling keyed by int ids: paged search, create-or-update returning a
 * JobPostResult, lookup as an editable JobPostModel, delete with the acting user, status changes
 * and renewal.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Hr;
using Lada.Framework.Data.Domains.Hr;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

public interface IJobPostService
{
    Task<SmartTableResult<JobPostItem>> Search(SmartTableParam param);
    Task<JobPostResult> CreateOrUpdate(JobPostModel model);
    Task<JobPostModel?> GetById(int id);
    Task<BaseResult> Delete(int id, CurrentUser currentUser);
    /// <summary>
    /// The target JobStatus is passed apart from the model, so this one method can set any
    /// JobStatus value.
    /// </summary>
    Task<BaseResult> UpdateStatus(JobStatusModel model, JobStatus newStatus);
    Task<BaseResult> RenewAsync(JobRenewModel model);
}
