/*
 * Works out how much of a component's life is used, by time and by km, at a given moment, and
 * picks its alert level. The time side runs when a positive lifespan in months is set. The km side
 * needs a positive km lifespan, an install odometer and a current odometer. UsagePercent is the
 * larger of the two percentages. For a retired truck the figures are still filled in, but the
 * level checks are skipped.
 */
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    /// <summary>
    /// Judges a component by km and by time, whichever comes first: overdue once either lifespan is
    /// used up, due soon once either is within its warning margin. When only the km side could say
    /// and the truck's odometer is missing or older than the stale limit, the level is StaleOdo.
    /// </summary>
    public class ComponentConditionEvaluator : IComponentConditionEvaluator
    {
        public ComponentConditionResult Evaluate(ComponentConditionInput input, DateTimeOffset asOf)
        {
            var result = new ComponentConditionResult();
            // A null input returns an empty result with nothing trackable.
            if (input == null)
                return result;

            result.TimeTrackable = input.EffectiveLifespanMonths is > 0;
            result.KmTrackable = input.EffectiveLifespanKm is > 0 && input.InstalledOdo.HasValue;

            if (result.TimeTrackable)
            {
                // AddMonths keeps the day where it can and otherwise moves to the month's last
                // day. totalDays is at least 1, so the percentage never divides by zero.
                var due = input.InstalledDate.AddMonths(input.EffectiveLifespanMonths!.Value);
                var totalDays = Math.Max(1, (int)Math.Round((due - input.InstalledDate).TotalDays));
                result.DueDate = due;
                // DaysUsed is floored and never below 0 when asOf is before install. DaysRemaining
                // is rounded up and goes negative after the due date. For example, 180 of 181 days
                // gives a TimePercent of 99.4.
                result.DaysUsed = Math.Max(0, (int)Math.Floor((asOf - input.InstalledDate).TotalDays));
                result.DaysRemaining = (int)Math.Ceiling((due - asOf).TotalDays);
                result.TimePercent = Math.Round(result.DaysUsed.Value * 100m / totalDays, 1);
            }

            // Stale when there is no current odometer, or when its age passes the limit. A
            // StaleOdoDays of 0 turns the age check off.
            bool odoStale = !input.CurrentOdo.HasValue
                || (input.StaleOdoDays > 0 && input.OdoAgeInDays.HasValue && input.OdoAgeInDays.Value > input.StaleOdoDays);

            if (result.KmTrackable && input.CurrentOdo.HasValue)
            {
                var lifespan = input.EffectiveLifespanKm!.Value;
                // KmUsed is clamped at 0 if the odometer reads below the install value. For
                // example, lifespan 10000, installed at 50000 and now 58000 give 8000 used, 2000
                // remaining and 80.0%.
                result.KmUsed = Math.Max(0, input.CurrentOdo.Value - input.InstalledOdo!.Value);
                result.KmRemaining = lifespan - result.KmUsed.Value;
                result.KmPercent = Math.Round(result.KmUsed.Value * 100m / lifespan, 1);
            }

            result.UsagePercent = (result.KmPercent, result.TimePercent) switch
            {
                (null, null) => null,
                (null, var t) => t,
                (var k, null) => k,
                (var k, var t) => Math.Max(k!.Value, t!.Value)
            };

            if (input.IsRetired)
            {
                result.Note = "Xe đã ngừng hoạt động — không cảnh báo";
                return result;
            }

            // A pattern on a null value is false, so an untracked side never triggers an alert.
            bool kmOverdue = result.KmRemaining is <= 0;
            bool timeOverdue = result.DaysRemaining is <= 0;
            bool kmDueSoon = result.KmRemaining.HasValue && result.KmRemaining.Value <= input.WarnBeforeKm;
            bool timeDueSoon = result.DaysRemaining.HasValue && result.DaysRemaining.Value <= input.WarnBeforeDays;

            // Overdue beats due soon, which beats a stale odometer; when both sides qualify, the
            // note names km.
            if (kmOverdue || timeOverdue)
            {
                result.Level = ComponentAlertLevel.Overdue;
                result.Note = kmOverdue ? "Đã quá hạn theo km" : "Đã quá hạn theo thời gian";
            }
            else if (kmDueSoon || timeDueSoon)
            {
                result.Level = ComponentAlertLevel.DueSoon;
                result.Note = kmDueSoon ? "Sắp đến hạn theo km" : "Sắp đến hạn theo thời gian";
            }
            else if (result.KmTrackable && odoStale)
            {
                // Reached only when neither side is due. KmTrackable does not need a current
                // odometer, so a missing one lands here.
                result.Level = ComponentAlertLevel.StaleOdo;
                result.Note = "Chưa có ODO mới của xe để tính theo km";
            }
            else if (!result.KmTrackable && !result.TimeTrackable)
            {
                // No level is set here or when everything is fine; only the note changes.
                result.Note = "Chưa đặt tuổi thọ cho bộ phận";
            }

            return result;
        }
    }
}
