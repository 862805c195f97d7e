/*
 * Declares an async audit writer and the fixed action names passed to it.
 */
using Lada.Framework.Infrastructures;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    public interface IKpiAuditService
    {
        /// <summary>
        /// Records one action on an entity named by type and string id, with before and after
        /// values as untyped objects, the acting user, and an optional note that defaults to null.
        /// </summary>
        Task WriteAsync(
            string action,
            string entityType,
            string entityId,
            object oldValue,
            object newValue,
            CurrentUser actor,
            string note = null);
    }

    /// <summary>
    /// Each value has the form Entity.Verb, for example BonusPolicy.Create. Pass these constants as
    /// the action argument instead of literal strings.
    /// </summary>
    public static class KpiAuditActions
    {
        public const string BonusPolicyCreate = "BonusPolicy.Create";
        public const string BonusPolicyUpdate = "BonusPolicy.Update";
        public const string BonusPolicyDelete = "BonusPolicy.Delete";
        public const string BonusSettingCreate = "BonusSetting.Create";
        public const string BonusSettingUpdate = "BonusSetting.Update";
        public const string BonusSettingDelete = "BonusSetting.Delete";
        public const string ManualValueSave = "ManualValue.Save";
        public const string PeriodReclose = "Period.Reclose";
        public const string AdjustmentGenerate = "Adjustment.Generate";
        public const string AdjustmentUpdate = "Adjustment.Update";
    }
}
