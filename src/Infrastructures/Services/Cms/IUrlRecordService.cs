/*
 * Declares URL slug records for several entity kinds: lookups by post, slug, id or entity, paged
 * search, add, update, and slug generation through three overloads.
 */
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Cms;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms
{
    /// <summary>
    /// Values are set explicitly from 1, so a stored number keeps its meaning if members are
    /// reordered, and 0 matches no member.
    /// </summary>
    public enum UrlEntityType
    {
        Post = 1,
        Tag = 2,
        Category = 3,
        Topic = 4,
        Product = 5,
        JobPost = 6,
    }
    public interface IUrlRecordService
    {
        Task<Soldevel.BackEnd.Infrastructures.DTO.Models.Cms.UrlRecordModel> GetByPostId(int postId);
        Task<Lada.Framework.DTO.BaseResult> Update(Soldevel.BackEnd.Infrastructures.DTO.Models.Cms.UrlRecordModel model);
        /// <summary>
        /// GenerateUrlRecord(slug, 5) resolves to the overload with int? below, since a non-zero
        /// int does not convert implicitly to UrlEntityType; pass an UrlEntityType value to reach
        /// the overload taking an entity type.
        /// </summary>
        Task<string> GenerateUrlRecord(string slug);
        /// <summary>
        /// currentId defaults to 0 here, while the overload below takes a nullable id instead.
        /// </summary>
        Task<string> GenerateUrlRecord(string slug, UrlEntityType urlEntityType, int currentId = 0);
        Task<UrlRecord> GetUrlRecordBySlug(string slug);
        Task<string> GenerateUrlRecord(string slug, int? currentId);
        Task<BaseResult> Add(UrlRecord urlRecord);
        Task<SmartTableResult<UrlRecordItem>> Search(SmartTableParam param);
        public Task<UrlRecordModel> GetById(int id);
        Task<Soldevel.BackEnd.Infrastructures.DTO.Results.Cms.UrlRecordResult> CreateOrUpdate(
            Soldevel.BackEnd.Infrastructures.DTO.Models.Cms.UrlRecordModel urlRecordModel);
        /// <summary>
        /// Pairs an entity id with its UrlEntityType, because ids of different entity kinds are
        /// separate number ranges.
        /// </summary>
        Task<Soldevel.BackEnd.Infrastructures.DTO.Models.Cms.UrlRecordModel> GetByEntityAsync(int id, UrlEntityType entityType);
        Task<Lada.Framework.DTO.BaseResult> UpdateUrlRecordInfo(
            Soldevel.BackEnd.Infrastructures.DTO.Models.Cms.UrlRecordUpdateModel model);

    }
}
