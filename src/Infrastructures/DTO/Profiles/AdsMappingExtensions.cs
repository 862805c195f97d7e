/*
 * Extension methods that convert each advertising domain entity (connection, account, campaign,
 * group, schedule, ad, keyword, creative, daily metric, sync log) into its item DTO. Every method
 * is a one-line call to the generic MapTo extension with both types spelled out, so adding an
 * entity means adding one line here.
 */
using AutoMapper;
using Lada.Framework.Data.Domains.Ads;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles
{
    public static class AdsMappingExtensions
    {
        public static AdsConnectionItem ToItem(this AdsConnection entity) => entity.MapTo<AdsConnection, AdsConnectionItem>();
        public static AdsAccountItem ToItem(this AdsAccount entity) => entity.MapTo<AdsAccount, AdsAccountItem>();
        public static AdsCampaignItem ToItem(this AdsCampaign entity) => entity.MapTo<AdsCampaign, AdsCampaignItem>();
        public static AdsGroupItem ToItem(this AdsGroup entity) => entity.MapTo<AdsGroup, AdsGroupItem>();
        public static AdsScheduleItem ToItem(this AdsSchedule entity) => entity.MapTo<AdsSchedule, AdsScheduleItem>();
        /// <summary>
        /// The entity type AdsItem maps to AdsAdItem, not to a type named after the entity, because
        /// the Item suffix is already part of the entity name.
        /// </summary>
        public static AdsAdItem ToItem(this AdsItem entity) => entity.MapTo<AdsItem, AdsAdItem>();
        public static AdsKeywordItem ToItem(this AdsKeyword entity) => entity.MapTo<AdsKeyword, AdsKeywordItem>();
        public static AdsCreativeItem ToItem(this AdsCreative entity) => entity.MapTo<AdsCreative, AdsCreativeItem>();
        public static AdsMetricDailyItem ToItem(this AdsMetricDaily entity) => entity.MapTo<AdsMetricDaily, AdsMetricDailyItem>();
        public static AdsSyncLogItem ToItem(this AdsSyncLog entity) => entity.MapTo<AdsSyncLog, AdsSyncLogItem>();
    }
}
