/*
 * Extension methods that convert HR job posts, candidates and attendance records between entities,
 * models and items. Each one passes its argument unchanged to the method of the same name on
 * Profiles.HrMappingExtensions and returns that result, so the conversion rules live there. No
 * state is kept here. Job posts and candidates convert in both directions, while attendance
 * converts only to items, either synchronously or through the async media-aware path.
 */
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

namespace Soldevel.BackEnd.Infrastructures.DTO
{
    public static partial class MappingExtensions
    {
        #region Hr

        #region JobPost

        public static JobPostModel ToModel(this Lada.Framework.Data.Domains.Hr.JobPost entity)
        {
            // The call names the class explicitly. Inside this class, a bare ToModel(entity) would
            // bind to this same method and recurse without end.
            return Profiles.HrMappingExtensions.ToModel(entity);
        }

        public static Items.Hr.JobPostItem ToItem(this Lada.Framework.Data.Domains.Hr.JobPost entity)
        {
            return Profiles.HrMappingExtensions.ToItem(entity);
        }

        public static Lada.Framework.Data.Domains.Hr.JobPost ToEntity(this JobPostModel model)
        {
            return Profiles.HrMappingExtensions.ToEntity(model);
        }

        #endregion


        #region Candidate

        /// <summary>
        /// C# picks the overload by the receiver's type, so JobPost, Candidate and Attendance can
        /// share the ToModel, ToItem and ToEntity names.
        /// </summary>
        public static CandidateModel ToModel(this Lada.Framework.Data.Domains.Hr.Candidate entity)
        {
            return Profiles.HrMappingExtensions.ToModel(entity);
        }

        /// <summary>
        /// C# cannot overload on return type alone, so this second candidate-to-model conversion
        /// needs its own name.
        /// </summary>
        public static CandidateReviewModel ToReviewModel(this Lada.Framework.Data.Domains.Hr.Candidate entity)
        {
            return Profiles.HrMappingExtensions.ToReviewModel(entity);
        }

        public static Items.Hr.CandidateItem ToItem(this Lada.Framework.Data.Domains.Hr.Candidate entity)
        {
            return Profiles.HrMappingExtensions.ToItem(entity);
        }

        public static Lada.Framework.Data.Domains.Hr.Candidate ToEntity(this CandidateModel model)
        {
            return Profiles.HrMappingExtensions.ToEntity(model);
        }

        #endregion

        #region Attendance

        /// <summary>
        /// Convert Attendance entity to AttendanceItem
        /// </summary>
        /// <param name="entity">Attendance entity</param>
        /// <returns>AttendanceItem</returns>
        public static Items.Hr.AttendanceItem ToItem(this Lada.Framework.Data.Domains.Hr.Attendance entity)
        {
            return Profiles.HrMappingExtensions.ToItem(entity);
        }

        /// <summary>
        /// Convert Attendance entity to AttendanceItem with media URLs populated from UnifiedMediaService
        /// </summary>
        /// <param name="entity">Attendance entity</param>
        /// <param name="unifiedMediaService">UnifiedMediaService for getting media URLs</param>
        /// <returns>AttendanceItem with media URLs</returns>
        public static async Task<Items.Hr.AttendanceItem> ToItemWithMedia(
            this Lada.Framework.Data.Domains.Hr.Attendance entity,
            Lada.Framework.Infrastructures.Services.IUnifiedMediaService unifiedMediaService)
        {
            // Asynchronous because media URLs come from the media service. Callers must await it,
            // unlike the plain ToItem.
            return await Profiles.HrMappingExtensions.ToItemWithMedia(entity, unifiedMediaService);
        }

        #endregion
        #endregion
    }
}
