/*
 * Declares agency profile operations. Every call except the media preview takes the acting caller,
 * and every call except the navigation flags and the preview wraps its result in an
 * AgencyProfileResult. Edits to status, hours, exceptions, routes, staff, media and slug return
 * the updated profile detail, so one response carries the new state. Versions can be listed, read
 * and restored. Change requests can be created, listed, then approved or rejected.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    public interface IAgencyProfileService
    {
        Task<AgencyProfileResult<SmartTableResult<AgencyProfileSearchItem>>> Search(
            SmartTableParam param, AgencyProfileActor actor);

        /// <summary>
        /// Reads one profile by agency id, wrapped in the result type like the write operations.
        /// </summary>
        Task<AgencyProfileResult<AgencyProfileDetailItem>> Get(int agencyId, AgencyProfileActor actor);

        Task<AgencyProfileResult<AgencyProfileDetailItem>> CreateProfile(
            AgencyProfileCreateModel model, AgencyProfileActor actor);

        Task<AgencyProfileResult<AgencyProfileDetailItem>> Update(
            AgencyProfileUpdateModel model, AgencyProfileActor actor);

        Task<AgencyProfileResult<AgencyProfileDetailItem>> SetStatus(
            AgencyProfileSetStatusModel model, AgencyProfileActor actor);

        Task<AgencyProfileResult<AgencyProfileDetailItem>> Reopen(
            AgencyProfileReopenModel model, AgencyProfileActor actor);

        Task<AgencyProfileResult<AgencyProfileDetailItem>> UpsertHours(
            AgencyHoursUpsertModel model, AgencyProfileActor actor);

        /// <summary>Anonymous tokenli medya onizlemesi; gecerli token yoksa null (HTTP 404). storedPath ham gosterilmez.</summary>
        Task<(string Path, string ContentType)?> GetMediaPreviewFile(int mediaId, string token);

        Task<AgencyProfileResult<AgencyProfileDetailItem>> UpsertException(
            AgencyHourExceptionUpsertModel model, AgencyProfileActor actor);

        Task<AgencyProfileResult<AgencyProfileDetailItem>> SetRoutes(
            AgencyRoutesSetModel model, AgencyProfileActor actor);

        Task<AgencyProfileResult<AgencyProfileDetailItem>> UpsertStaff(
            AgencyStaffUpsertModel model, AgencyProfileActor actor);

        Task<AgencyProfileResult<AgencyProfileDetailItem>> DeleteStaff(
            AgencyStaffDeleteModel model, AgencyProfileActor actor);

        Task<AgencyProfileResult<AgencyProfileDetailItem>> ReorderStaff(
            AgencyStaffReorderModel model, AgencyProfileActor actor);

        Task<AgencyProfileResult<AgencyProfileDetailItem>> UploadMedia(
            AgencyMediaUploadModel model, AgencyProfileActor actor);

        Task<AgencyProfileResult<AgencyProfileDetailItem>> UpdateMedia(
            AgencyMediaUpdateModel model, AgencyProfileActor actor);

        Task<AgencyProfileResult<AgencyProfileDetailItem>> DeleteMedia(
            AgencyMediaDeleteModel model, AgencyProfileActor actor);

        Task<AgencyProfileResult<AgencyProfileDetailItem>> ReorderMedia(
            AgencyMediaReorderModel model, AgencyProfileActor actor);

        Task<AgencyProfileResult<AgencyProfileDetailItem>> ApproveMedia(
            AgencyMediaApproveModel model, AgencyProfileActor actor);

        Task<AgencyProfileResult<AgencyProfileDetailItem>> ChangeSlug(
            AgencyProfileChangeSlugModel model, AgencyProfileActor actor);

        /// <summary>
        /// Pages the version history with a start offset and page size rather than SmartTable
        /// parameters.
        /// </summary>
        Task<AgencyProfileResult<AgencyProfileVersionList>> Versions(
            int agencyId, int start, int pageSize, AgencyProfileActor actor);

        Task<AgencyProfileResult<AgencyProfileVersionDetailItem>> GetVersion(
            int agencyId, int versionNo, AgencyProfileActor actor);

        /// <summary>
        /// Restores from a version model and returns the resulting profile detail, not the version
        /// item.
        /// </summary>
        Task<AgencyProfileResult<AgencyProfileDetailItem>> RestoreVersion(
            AgencyProfileRestoreModel model, AgencyProfileActor actor);

        Task<AgencyProfileResult<AgencyProfileLookups>> Lookups(AgencyProfileActor actor);

        /// <summary>
        /// Returns the navigation flags directly, without the result wrapper, so there is no
        /// failure outcome to inspect here.
        /// </summary>
        Task<AgencyProfileNavFlags> NavPermissions(AgencyProfileActor actor);

        /// <summary>
        /// Returns a bulk result type rather than profile detail, unlike the single-exception
        /// upsert.
        /// </summary>
        Task<AgencyProfileResult<AgencyBulkExceptionResult>> BulkUpsertExceptions(
            AgencyHourExceptionBulkModel model, AgencyProfileActor actor);

        Task<AgencyProfileResult<AgencyChangeRequestItem>> CreateChangeRequest(
            AgencyChangeRequestCreateModel model, AgencyProfileActor actor);

        /// <summary>
        /// Both agencyId and status are nullable, and status is a plain int. Start and pageSize
        /// page the list.
        /// </summary>
        Task<AgencyProfileResult<AgencyChangeRequestList>> ChangeRequests(
            int? agencyId, int? status, int start, int pageSize, AgencyProfileActor actor);

        /// <summary>
        /// Approval and rejection both return the change request item, not the profile detail.
        /// </summary>
        Task<AgencyProfileResult<AgencyChangeRequestItem>> ApproveChangeRequest(
            AgencyChangeRequestApproveModel model, AgencyProfileActor actor);

        Task<AgencyProfileResult<AgencyChangeRequestItem>> RejectChangeRequest(
            AgencyChangeRequestRejectModel model, AgencyProfileActor actor);
    }
}
