/*
 * Reads, saves and previews the franchise business-plan parameters, which are a set of per-tier
 * daily ward volumes plus one setting row. Each public call first resolves the caller's roles into
 * a plan permission mask: reading and previewing need view rights, and saving needs manage rights.
 * A read returns a stamp built from each non-deleted tier's Id and UpdatedTime and the setting's.
 * UpdateAsync saves only when the client sends that exact stamp back, then diffs each row, stamps
 * the changed ones and writes them in one transaction. PreviewAsync validates a draft, fills any
 * missing parts from stored rows and passes everything to FranchiseBusinessPlanRules.Compute.
 */
using System.Globalization;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    public class FranchiseBusinessPlanService : IFranchiseBusinessPlanService
    {
        /// <summary>
        /// Returned both for a stale client stamp and for a concurrency exception during the save,
        /// so the client handles the two cases the same way.
        /// </summary>
        public const string ChangedMessage = "Tham số kế hoạch vừa được người khác sửa — tải lại rồi sửa lại.";
        /// <summary>
        /// Returned by UpdateAsync when there is no non-deleted tier row or no setting row, because
        /// saving only updates existing rows and never creates them.
        /// </summary>
        public const string NotSeededMessage = "Chưa có tham số kế hoạch — chạy migration seed GĐ M trước.";

        private readonly IRepository<FranchiseTierVolume> _volumeRepository;

        private readonly IRepository<FranchiseBusinessPlanSetting> _settingRepository;

        private readonly IRepository<FranchisePackageTier> _packageTierRepository;

        /// <summary>
        /// Supplies the roles that FranchisePriceNavPermissions.ResolvePlan turns into the CanView
        /// and CanManage flags used by every public method.
        /// </summary>
        private readonly IUserRoleResolver _roleResolver;

        public FranchiseBusinessPlanService(
            IRepository<FranchiseTierVolume> volumeRepository,
            IRepository<FranchiseBusinessPlanSetting> settingRepository,
            IRepository<FranchisePackageTier> packageTierRepository,
            IUserRoleResolver roleResolver)
        {
            _volumeRepository = volumeRepository;
            _settingRepository = settingRepository;
            _packageTierRepository = packageTierRepository;
            _roleResolver = roleResolver;
        }

        /// <summary>
        /// Returns null rather than an error result when the caller lacks view permission.
        /// </summary>
        public async Task<FranchiseBusinessPlanItem> GetAsync(FranchisePriceActor actor)
        {
            var mask = FranchisePriceNavPermissions.ResolvePlan(await _roleResolver.GetRolesAsync(actor.UserId));
            if (!mask.CanView) return null;

            var volumes = Ordered(await _volumeRepository.Query().AsNoTracking().ToListAsync());
            var setting = await LoadSettingAsync(false);
            // Tiers and the setting are cast to their shared base entity so they can be ordered
            // together, and the newest edit anywhere in the plan supplies UpdatedTime and
            // UpdatedByUserName. With no rows at all, both values are null.
            var newest = volumes.Cast<Lada.Framework.Data.Domains.BaseEntities.BaseEntityWithKey<int>>()
                .Concat(setting == null ? Array.Empty<Lada.Framework.Data.Domains.BaseEntities.BaseEntityWithKey<int>>() : new[] { setting })
                .OrderByDescending(x => x.UpdatedTime)
                .FirstOrDefault();

            // The client must send Stamp back unchanged to UpdateAsync, or the save is rejected as
            // changed.
            return new FranchiseBusinessPlanItem
            {
                Stamp = Stamp(volumes, setting),
                Tiers = volumes.Select(ToItem).ToList(),
                Setting = setting == null ? null : ToItem(setting),
                MaxPreviewWards = FranchiseBusinessPlanRules.MaxPreviewWards,
                UpdatedTime = newest?.UpdatedTime,
                UpdatedByUserName = newest?.UpdatedByUserName,
            };
        }

        public async Task<FranchiseBusinessPlanSaveResult> UpdateAsync(
            FranchiseBusinessPlanUpdateModel model, FranchisePriceActor actor)
        {
            if (!FranchisePriceNavPermissions.ResolvePlan(await _roleResolver.GetRolesAsync(actor.UserId)).CanManage)
                return FranchiseBusinessPlanSaveResult.Forbidden();

            // These rows are loaded without AsNoTracking because Apply edits these same instances,
            // and they are the objects later passed to UpdateAsync.
            var volumes = Ordered(await _volumeRepository.Query().ToListAsync());
            var setting = await LoadSettingAsync(true);
            if (volumes.Count == 0 || setting == null)
                return FranchiseBusinessPlanSaveResult.Invalid(NotSeededMessage);

            // Mọi hint đã xem đều phải khớp tín hiệu hiện tại trong cùng một lần lưu.
            if (model == null || model.Stamp != Stamp(volumes, setting))
                return FranchiseBusinessPlanSaveResult.Invalid(ChangedMessage);

            // A null Tiers list becomes empty, and the count check below then rejects it.
            var sent = model.Tiers ?? new List<FranchiseTierVolumeModel>();
            var sentIds = sent.Select(t => t.Id).ToList();
            // The sent set must equal the stored set: same count, no duplicate Id, and every
            // stored Id present. Only once those checks hold does the First lookup run, so it
            // always finds a row. Each row must also keep its stored Tier. For example, with
            // stored Ids 1 to 5, sending 1, 2, 3, 4, 4 fails because the distinct count is 4.
            if (sentIds.Count != volumes.Count || sentIds.Distinct().Count() != sentIds.Count
                || !volumes.All(v => sentIds.Contains(v.Id))
                || sent.Any(t => volumes.First(v => v.Id == t.Id).Tier != t.Tier))
                return FranchiseBusinessPlanSaveResult.Invalid("Phải gửi đủ năm bậc phường đang có — tải lại rồi sửa lại.");

            if (model.Setting == null)
                return FranchiseBusinessPlanSaveResult.Invalid("Thiếu bộ tham số.");

            // The request is turned into detached entities so the rules can validate the whole
            // draft before any tracked row is touched.
            var nextVolumes = sent.Select(ToEntity).ToList();
            var nextSetting = ToEntity(model.Setting);
            // Every rule violation is returned together, not just the first one.
            var errors = FranchiseBusinessPlanRules.Validate(nextSetting, nextVolumes);
            if (errors.Count > 0)
                return FranchiseBusinessPlanSaveResult.Invalid(errors);

            // One timestamp is shared by all rows changed in this save.
            var now = DateTimeHelper.CurrentTime();
            var changed = new List<FranchiseTierVolume>();
            foreach (var row in volumes)
            {
                var next = nextVolumes.First(d => d.Id == row.Id);
                // Unchanged rows are skipped, so their UpdatedTime and their part of the stamp
                // stay as they were.
                if (!Apply(row, next)) continue;
                Stamp(row, now, actor);
                changed.Add(row);
            }

            // The draft setting has no Id, but Apply copies only value fields, so the stored row
            // keeps its identity.
            var settingChanged = Apply(setting, nextSetting);
            if (settingChanged) Stamp(setting, now, actor);
            // When nothing differs, nothing is written and the stamp does not move, yet the result
            // is still Ok.
            if (changed.Count == 0 && !settingChanged)
                return FranchiseBusinessPlanSaveResult.Ok("Không có gì thay đổi.");

            try
            {
                // Both updates run inside this transaction and are committed only after both calls
                // succeed.
                using (var transaction = _volumeRepository.BeginTransaction())
                {
                    if (changed.Count > 0) await _volumeRepository.UpdateAsync(changed);
                    if (settingChanged) await _settingRepository.UpdateAsync(setting);
                    await transaction.CommitAsync();
                }
            }
            catch (Exception ex) when (ex is DbUpdateConcurrencyException
                                           || ex.InnerException is DbUpdateConcurrencyException)
            {
                // A concurrency conflict is matched whether it is thrown directly or wrapped as
                // the inner exception. Any other exception propagates to the caller.
                return FranchiseBusinessPlanSaveResult.Invalid(ChangedMessage);
            }

            return FranchiseBusinessPlanSaveResult.Ok("Đã lưu tham số kế hoạch kinh doanh.");
        }

        /// <summary>
        /// Unlike GetAsync, a caller without view permission gets an Invalid result flagged
        /// IsForbidden instead of null.
        /// </summary>
        public async Task<FranchiseBusinessPlanPreviewResult> PreviewAsync(
            FranchiseBusinessPlanPreviewModel model, FranchisePriceActor actor)
        {
            var mask = FranchisePriceNavPermissions.ResolvePlan(await _roleResolver.GetRolesAsync(actor.UserId));
            if (!mask.CanView)
                return new FranchiseBusinessPlanPreviewResult
                {
                    Result = Lada.Framework.DTO.Result.Invalid,
                    IsForbidden = true,
                    Message = "Bạn không có quyền xem tham số kế hoạch kinh doanh.",
                };

            // Lỗi đầu vào của máy giả lập — không phải lỗi tham số đã lưu (trả Invalid, KHÔNG Error).
            var errors = new List<string>();
            // Counts are summed per tier, so two entries for tier 2 with counts 3 and 4 give
            // wards[2] = 7.
            var wards = new Dictionary<byte, int>();
            // A null model or a null Wards list yields an empty dictionary, which is still passed
            // to Compute.
            foreach (var item in model?.Wards ?? new List<FranchiseBusinessPlanPreviewWardModel>())
            {
                // A bad entry records an error and is skipped, and the loop goes on so every bad
                // entry is reported at once.
                if (item.Tier < 1 || item.Tier > 5)
                {
                    errors.Add($"Bậc phường {item.Tier} không tồn tại (chỉ có bậc 1–5).");
                    continue;
                }
                if (item.Count < 0 || item.Count > FranchiseBusinessPlanRules.MaxPreviewWards)
                {
                    errors.Add($"Số phường bậc {item.Tier} phải từ 0 đến {FranchiseBusinessPlanRules.MaxPreviewWards}.");
                    continue;
                }
                wards[item.Tier] = wards.GetValueOrDefault(item.Tier) + item.Count;
            }
            // The cap is checked on the summed total. If the cap is N, entries of N for tier 1 and
            // 1 for tier 2 each pass the per-item check but fail here.
            if (wards.Values.Sum() > FranchiseBusinessPlanRules.MaxPreviewWards)
                errors.Add($"Tổng số phường tối đa {FranchiseBusinessPlanRules.MaxPreviewWards} (trần số phường một mã).");

            // Bộ nháp trong ô nhập không cần đúng năm bậc — chỉ loại dòng sai dữ liệu.
            List<FranchiseTierVolume> volumes;
            FranchiseBusinessPlanSetting setting;
            // When either draft part is sent, the missing part is loaded from storage and the
            // combination is validated. Draft tiers skip Ordered, so they keep the sent order and
            // are not filtered.
            if (model?.Tiers != null || model?.Setting != null)
            {
                volumes = model.Tiers != null
                    ? model.Tiers.Select(ToEntity).ToList()
                    : Ordered(await _volumeRepository.Query().AsNoTracking().ToListAsync());
                setting = model.Setting != null ? ToEntity(model.Setting) : await LoadSettingAsync(false);
                // When no setting is sent or stored, validation is skipped and Compute receives a
                // null setting.
                if (setting != null) errors.AddRange(FranchiseBusinessPlanRules.Validate(setting, volumes));
            }
            else
            {
                // Stored parameters are used as they are and are not validated again.
                volumes = Ordered(await _volumeRepository.Query().AsNoTracking().ToListAsync());
                setting = await LoadSettingAsync(false);
            }

            // A single error becomes the message itself; otherwise the message gives the count and
            // Errors carries the detail.
            if (errors.Count > 0)
                return new FranchiseBusinessPlanPreviewResult
                {
                    Result = Lada.Framework.DTO.Result.Invalid,
                    Message = errors.Count == 1 ? errors[0] : $"Có {errors.Count} chỗ chưa hợp lệ.",
                    Errors = errors,
                };

            // Every package tier is loaded without a filter and handed to Compute.
            var packageTiers = await _packageTierRepository.Query().AsNoTracking().ToListAsync();
            var plan = FranchiseBusinessPlanRules.Compute(new FranchiseBusinessPlanInput
            {
                WardsByTier = wards,
                Volumes = volumes,
                Setting = setting,
                PackageTiers = packageTiers,
            });
            return new FranchiseBusinessPlanPreviewResult { Result = Lada.Framework.DTO.Result.Ok, Data = ToItem(plan) };
        }

        /// <summary>
        /// Tiers are ordered by Id, so the stamp does not depend on the Ordered sort, and a null
        /// time counts as 0. For example, Ids 2 and 1 with ticks 100 and null, plus setting 3 at
        /// 250, give "t1:0|t2:100|s3:250". With no setting, the tail is "|s0".
        /// </summary>
        public static string Stamp(IEnumerable<FranchiseTierVolume> volumes, FranchiseBusinessPlanSetting setting)
        {
            var tiers = volumes
                .OrderBy(v => v.Id)
                .Select(v => "t" + v.Id.ToString(CultureInfo.InvariantCulture) + ":" + Ticks(v.UpdatedTime));
            var settingPart = setting == null
                ? "0"
                : setting.Id.ToString(CultureInfo.InvariantCulture) + ":" + Ticks(setting.UpdatedTime);
            return string.Join("|", tiers) + "|s" + settingPart;
        }

        /// <summary>
        /// State is sent as its ToString text. FirstMonth, Year1 and Year2 become null when the
        /// plan's values are null, and the Year numbers 1 and 2 are fixed here rather than read
        /// from the plan.
        /// </summary>
        public static FranchiseBusinessPlanPreviewItem ToItem(FranchiseBusinessPlanResult plan)
        {
            var first = plan.FirstMonth;
            var year1 = plan.Year1;
            var year2 = plan.Year2;

            return new FranchiseBusinessPlanPreviewItem
            {
                State = plan.State.ToString(),
                TieredWards = plan.TieredWards,
                WardCount = plan.WardCount,
                PackageName = plan.PackageName,
                Offices = plan.Offices,
                RampPercent = plan.RampPercent,
                PotentialDelivery = plan.PotentialDelivery,
                PotentialPickup = plan.PotentialPickup,
                PotentialSales = plan.PotentialSales,
                PotentialOrders = plan.PotentialOrders,
                FirstMonth = first == null ? null : new FranchiseBusinessPlanFirstMonthItem
                {
                    DeliveryOrders = first.DeliveryOrders,
                    PickupOrders = first.PickupOrders,
                    SalesOrders = first.SalesOrders,
                    OrdersPerDay = first.OrdersPerDay,
                    DeliveryRevenue = first.DeliveryRevenue,
                    PickupRevenue = first.PickupRevenue,
                    SalesRevenue = first.SalesRevenue,
                    Revenue = first.Revenue,
                    Trucks = first.Trucks,
                    Offices = first.Offices,
                    DispatcherCost = first.DispatcherCost,
                    DriverCost = first.DriverCost,
                    TruckRentalCost = first.TruckRentalCost,
                    FuelCost = first.FuelCost,
                    PremisesCost = first.PremisesCost,
                    Cost = first.Cost,
                    Profit = first.Profit,
                },
                Milestones = plan.Milestones.Select(ToItem).ToList(),
                Months = plan.Months.Select(ToItem).ToList(),
                Year1 = year1 == null ? null : new FranchiseBusinessPlanYearItem
                {
                    Year = 1,
                    Revenue = year1.Revenue,
                    Cost = year1.Cost,
                    Profit = year1.Profit,
                },
                Year2 = year2 == null ? null : new FranchiseBusinessPlanYearItem
                {
                    Year = 2,
                    Revenue = year2.Revenue,
                    Cost = year2.Cost,
                    Profit = year2.Profit,
                },
            };
        }

        /// <summary>
        /// Copies one month of the plan into the compact form used for the Months list.
        /// </summary>
        private static FranchiseBusinessPlanMonthItem ToItem(FranchiseBusinessPlanMonth m)
        {
            return new FranchiseBusinessPlanMonthItem
            {
                Month = m.Month,
                OrdersPerDay = m.OrdersPerDay,
                Trucks = m.Trucks,
                Revenue = m.Revenue,
                Cost = m.Cost,
                Profit = m.Profit,
            };
        }

        /// <summary>
        /// TotalPerDay is derived here as the sum of the three daily volumes and is not stored. For
        /// example, 10, 4 and 1 give 15.
        /// </summary>
        private static FranchiseTierVolumeItem ToItem(FranchiseTierVolume v)
        {
            return new FranchiseTierVolumeItem
            {
                Id = v.Id,
                Tier = v.Tier,
                Label = v.Label,
                DeliveryPerDay = v.DeliveryPerDay,
                PickupPerDay = v.PickupPerDay,
                SalesPerDay = v.SalesPerDay,
                TotalPerDay = v.DeliveryPerDay + v.PickupPerDay + v.SalesPerDay,
            };
        }

        /// <summary>
        /// Copies every setting field, including the three free texts, to the item without changing
        /// them.
        /// </summary>
        private static FranchiseBusinessPlanSettingItem ToItem(FranchiseBusinessPlanSetting s)
        {
            return new FranchiseBusinessPlanSettingItem
            {
                DeliveryFee = s.DeliveryFee,
                PickupFee = s.PickupFee,
                SalesMargin = s.SalesMargin,
                WorkingDays = s.WorkingDays,
                DispatcherCost = s.DispatcherCost,
                DriverCost = s.DriverCost,
                TruckRentalCost = s.TruckRentalCost,
                FuelCost = s.FuelCost,
                PremisesCost = s.PremisesCost,
                OrdersPerTruck = s.OrdersPerTruck,
                GrowthYear1Percent = s.GrowthYear1Percent,
                GrowthYear2Percent = s.GrowthYear2Percent,
                RampMonth1Percent = s.RampMonth1Percent,
                CostScaleByOffice = s.CostScaleByOffice,
                IntroText = s.IntroText,
                AssumptionNote = s.AssumptionNote,
                Disclaimer = s.Disclaimer,
            };
        }

        /// <summary>
        /// The label is trimmed and null becomes empty, so Apply compares normalized labels. Id and
        /// Tier are carried over so UpdateAsync can match rows and check that tiers are unchanged.
        /// </summary>
        private static FranchiseTierVolume ToEntity(FranchiseTierVolumeModel m)
        {
            return new FranchiseTierVolume
            {
                Id = m.Id,
                Tier = m.Tier,
                Label = (m.Label ?? string.Empty).Trim(),
                DeliveryPerDay = m.DeliveryPerDay,
                PickupPerDay = m.PickupPerDay,
                SalesPerDay = m.SalesPerDay,
            };
        }

        /// <summary>
        /// Id is left unset. Blank-only texts become null, so a whitespace-only text clears the
        /// field and compares equal to a stored null.
        /// </summary>
        private static FranchiseBusinessPlanSetting ToEntity(FranchiseBusinessPlanSettingModel m)
        {
            return new FranchiseBusinessPlanSetting
            {
                DeliveryFee = m.DeliveryFee,
                PickupFee = m.PickupFee,
                SalesMargin = m.SalesMargin,
                WorkingDays = m.WorkingDays,
                DispatcherCost = m.DispatcherCost,
                DriverCost = m.DriverCost,
                TruckRentalCost = m.TruckRentalCost,
                FuelCost = m.FuelCost,
                PremisesCost = m.PremisesCost,
                OrdersPerTruck = m.OrdersPerTruck,
                GrowthYear1Percent = m.GrowthYear1Percent,
                GrowthYear2Percent = m.GrowthYear2Percent,
                RampMonth1Percent = m.RampMonth1Percent,
                CostScaleByOffice = m.CostScaleByOffice,
                IntroText = Blank(m.IntroText),
                AssumptionNote = Blank(m.AssumptionNote),
                Disclaimer = Blank(m.Disclaimer),
            };
        }

        /// <summary>
        /// Only Label and the three daily volumes are compared and copied; Id and Tier are never
        /// changed here. It returns whether anything was copied.
        /// </summary>
        private static bool Apply(FranchiseTierVolume row, FranchiseTierVolume next)
        {
            if (row.Label == next.Label
                && row.DeliveryPerDay == next.DeliveryPerDay
                && row.PickupPerDay == next.PickupPerDay
                && row.SalesPerDay == next.SalesPerDay)
                return false;

            row.Label = next.Label;
            row.DeliveryPerDay = next.DeliveryPerDay;
            row.PickupPerDay = next.PickupPerDay;
            row.SalesPerDay = next.SalesPerDay;
            return true;
        }

        /// <summary>
        /// If any one of the seventeen fields differs, all of them are copied, and the return value
        /// tells the caller whether to stamp and save the row.
        /// </summary>
        private static bool Apply(FranchiseBusinessPlanSetting row, FranchiseBusinessPlanSetting next)
        {
            var differs = row.DeliveryFee != next.DeliveryFee
                          || row.PickupFee != next.PickupFee
                          || row.SalesMargin != next.SalesMargin
                          || row.WorkingDays != next.WorkingDays
                          || row.DispatcherCost != next.DispatcherCost
                          || row.DriverCost != next.DriverCost
                          || row.TruckRentalCost != next.TruckRentalCost
                          || row.FuelCost != next.FuelCost
                          || row.PremisesCost != next.PremisesCost
                          || row.OrdersPerTruck != next.OrdersPerTruck
                          || row.GrowthYear1Percent != next.GrowthYear1Percent
                          || row.GrowthYear2Percent != next.GrowthYear2Percent
                          || row.RampMonth1Percent != next.RampMonth1Percent
                          || row.CostScaleByOffice != next.CostScaleByOffice
                          || row.IntroText != next.IntroText
                          || row.AssumptionNote != next.AssumptionNote
                          || row.Disclaimer != next.Disclaimer;
            if (!differs) return false;

            row.DeliveryFee = next.DeliveryFee;
            row.PickupFee = next.PickupFee;
            row.SalesMargin = next.SalesMargin;
            row.WorkingDays = next.WorkingDays;
            row.DispatcherCost = next.DispatcherCost;
            row.DriverCost = next.DriverCost;
            row.TruckRentalCost = next.TruckRentalCost;
            row.FuelCost = next.FuelCost;
            row.PremisesCost = next.PremisesCost;
            row.OrdersPerTruck = next.OrdersPerTruck;
            row.GrowthYear1Percent = next.GrowthYear1Percent;
            row.GrowthYear2Percent = next.GrowthYear2Percent;
            row.RampMonth1Percent = next.RampMonth1Percent;
            row.CostScaleByOffice = next.CostScaleByOffice;
            row.IntroText = next.IntroText;
            row.AssumptionNote = next.AssumptionNote;
            row.Disclaimer = next.Disclaimer;
            return true;
        }

        /// <summary>
        /// Uses the shared base type so tiers and the setting are stamped the same way. Writing
        /// UpdatedTime changes this row's part of the stamp string for the next read.
        /// </summary>
        private static void Stamp(Lada.Framework.Data.Domains.BaseEntities.BaseEntityWithKey<int> row, DateTimeOffset now, FranchisePriceActor actor)
        {
            row.UpdatedTime = now;
            row.UpdatedBy = actor.UserId;
            row.UpdatedByUserName = actor.UserName;
        }

        /// <summary>
        /// Only the row with the lowest Id is used as the plan setting, even if more exist.
        /// Tracking is turned on only for UpdateAsync, which edits the returned instance.
        /// </summary>
        private async Task<FranchiseBusinessPlanSetting> LoadSettingAsync(bool tracking)
        {
            var query = _settingRepository.Query();
            if (!tracking) query = query.AsNoTracking();
            return await query.OrderBy(s => s.Id).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Soft-deleted rows are dropped, and the rest are sorted by Tier and then Id, giving the
        /// order used for display and for the NotSeeded and count checks.
        /// </summary>
        private static List<FranchiseTierVolume> Ordered(IEnumerable<FranchiseTierVolume> volumes)
        {
            return volumes
                .Where(v => !v.IsDeleted)
                .OrderBy(v => v.Tier)
                .ThenBy(v => v.Id)
                .ToList();
        }

        /// <summary>
        /// UtcTicks makes the stamp independent of the stored offset, and a missing time is written
        /// as 0.
        /// </summary>
        private static string Ticks(DateTimeOffset? time)
        {
            return (time.HasValue ? time.Value.UtcTicks : 0L).ToString(CultureInfo.InvariantCulture);
        }

        private static string Blank(string value)
        {
            // Null, empty or whitespace-only text becomes null; anything else is trimmed.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
