/*
 * Maps an Order entity to the driver cash-deposit views, judging each of its three fees (source
 * fee, destination fee, COD) by whether the given userId is that fee's cashier.
 * ToDriverFinOrderModel gives only the amounts the user currently holds. ToDriverFinOrderItem also
 * uses the Original*CashierId fields to work out when the user collected, which party to show as
 * contact and a status per fee. That way an order whose cashier has moved on still shows to the
 * user who first collected it. A missing OrderFin yields zero amounts, empty role and status text
 * and no collected time.
 */
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;

namespace Soldevel.BackEnd.Infrastructures.DTO
{
    public static partial class MappingExtensions
    {
        #region DriverApp

        #region DriverFinOrder

        /// <summary>
        /// Convert Order entity to DriverFinOrderModel for driver cash deposit features
        /// </summary>
        public static Models.DriverApp.DriverFinOrderModel ToDriverFinOrderModel(this Lada.Framework.Data.Domains.Orders.Order entity, int userId)
        {
            // An amount is kept only when userId is that fee's current cashier, else it is 0.
            // Example: SourceFeeCashierId 7, DestFeeCashierId 9 and userId 7 keep SourceFee and
            // zero DestFee. When OrderFin is null the lifted comparison is false, so the
            // dereference after the ternary is never reached.
            var model = new Models.DriverApp.DriverFinOrderModel
            {
                OrderId = entity.Id,
                OrderCode = entity.Code,
                // Calculate deposit amounts based on userId
                SourceFee = entity.OrderFin?.SourceFeeCashierId == userId ? entity.OrderFin.SourceFee : 0,
                DestFee = entity.OrderFin?.DestFeeCashierId == userId ? entity.OrderFin.DestFee : 0,
                CollectAmount = entity.OrderFin?.CodCashierId == userId ? entity.OrderFin.CollectAmount : 0,
                CreatedDate = entity.CreatedTime?.DateTime ?? DateTime.MinValue,
                Note = entity.Note ?? string.Empty,
            };

            return model;
        }

        /// <summary>
        /// Same per-fee amount rule as ToDriverFinOrderModel, plus display fields. A null Addresses
        /// list or no address of a type leaves that address null, so its name, phone and address
        /// text come out as empty strings.
        /// </summary>
        public static Items.DriverApp.DriverFinOrderItem ToDriverFinOrderItem(this Lada.Framework.Data.Domains.Orders.Order entity, int userId)
        {
            // Get Source and Destination addresses
            var sourceAddress = entity.Addresses?.FirstOrDefault(a => a.AddressType == Lada.Framework.Data.Enums.AddressType.Source);
            // Interpolating two null address lines gives a single space, which the later Trim
            // calls reduce to an empty string.
            var destAddress = entity.Addresses?.FirstOrDefault(a => a.AddressType == Lada.Framework.Data.Enums.AddressType.Destination);

            // Hiển thị nhiều cashier role khi cùng user xử lý
            var cashierRoles = new List<string>();
            // Roles are added in the fixed order SourceFee, DestFee, COD. A user holding both fees
            // of one order gets "SourceFee, DestFee" in CashierType.
            if (entity.OrderFin?.SourceFeeCashierId == userId) cashierRoles.Add("SourceFee");
            if (entity.OrderFin?.DestFeeCashierId == userId) cashierRoles.Add("DestFee");
            if (entity.OrderFin?.CodCashierId == userId) cashierRoles.Add("COD");

            // Determine if this user was the original cashier
            var isOriginalCashier = entity.OrderFin?.OriginalSourceFeeCashierId == userId ||
                                    entity.OrderFin?.OriginalDestFeeCashierId == userId ||
                                    entity.OrderFin?.OriginalCodCashierId == userId;


            // Collected time when current user has collected
            // If user was original cashier, check stage (with OriginalStage fallback for returned orders)
            DateTimeOffset? collectedTime = null;
            // Keeps the earliest collected time among the fees whose original cashier is userId.
            // Example: source fee collected 10:00 and COD 09:00 gives 09:00. OrderFin is
            // dereferenced only after the comparison succeeds, which needs a non-null OrderFin.
            if (entity.OrderFin?.OriginalSourceFeeCashierId == userId &&
                entity.OrderFin.SourceFeeCollectedTime != null)
            {
                collectedTime = entity.OrderFin.SourceFeeCollectedTime;
            }
            if (entity.OrderFin?.OriginalDestFeeCashierId == userId &&
                entity.OrderFin.DestFeeCollectedTime != null &&
                (collectedTime == null || entity.OrderFin.DestFeeCollectedTime < collectedTime))
            {
                collectedTime = entity.OrderFin.DestFeeCollectedTime;
            }
            if (entity.OrderFin?.OriginalCodCashierId == userId &&
                entity.OrderFin.CodCollectedTime != null &&
                (collectedTime == null || entity.OrderFin.CodCollectedTime < collectedTime))
            {
                collectedTime = entity.OrderFin.CodCollectedTime;
            }

            // Contact info - based on who is the active cashier
            // For returned orders, the original cashier still needs info about the current cashier handling the return
            var contactName = string.Empty;
            var contactPhone = string.Empty;
            var contactAddress = string.Empty;
            var addressType = string.Empty;
            // The three branches are tried in order source, destination, COD, and the first match
            // wins. A user matching both source fee and COD therefore sees the destination party
            // once. Matching the current or the original cashier id is enough, so a user who
            // handed the fee on still gets the contact.
            if (entity.OrderFin?.SourceFeeCashierId == userId || entity.OrderFin?.OriginalSourceFeeCashierId == userId)
            {
                // Source fee cashier → show destination (parcel goes to receiver)
                contactName = destAddress?.Name ?? string.Empty;
                contactPhone = destAddress?.PhoneNumber1 ?? string.Empty;
                contactAddress = $"{destAddress?.Address1} {destAddress?.Address2}".Trim();
                addressType = AddressType.Destination.ToString();
            }
            else if (entity.OrderFin?.DestFeeCashierId == userId || entity.OrderFin?.OriginalDestFeeCashierId == userId)
            {
                // Dest fee cashier → show source (parcel comes from sender)
                contactName = sourceAddress?.Name ?? string.Empty;
                contactPhone = sourceAddress?.PhoneNumber1 ?? string.Empty;
                contactAddress = $"{sourceAddress?.Address1} {sourceAddress?.Address2}".Trim();
                addressType = AddressType.Source.ToString();
            }
            else if (entity.OrderFin?.CodCashierId == userId || entity.OrderFin?.OriginalCodCashierId == userId)
            {
                // COD cashier → show destination (same as dest fee)
                contactName = destAddress?.Name ?? string.Empty;
                contactPhone = destAddress?.PhoneNumber1 ?? string.Empty;
                contactAddress = $"{destAddress?.Address1} {destAddress?.Address2}".Trim();
                addressType = AddressType.Destination.ToString();
            }

            // Deposit Status - shows payment status for each fee type
            var depositStatuses = new List<string>();
            // A status is produced only for fees whose original cashier is userId. The post-office
            // stage is checked first, then whether the user still holds the fee. Otherwise the fee
            // counts as handed in only if its stage is past Collected, which relies on the enum's
            // numeric order. A fee handed on but not past Collected adds nothing.
            if (entity.OrderFin?.OriginalSourceFeeCashierId == userId)
            {
                if (entity.OrderFin.SourceFeeStage == OrderFinEnum.OrderFeeStage.CollectedAtPostOffice)
                    depositStatuses.Add("Cước lấy: Bưu cục giữ");
                else if (entity.OrderFin.SourceFeeCashierId == userId)
                    depositStatuses.Add("Cước lấy: Chưa nộp");
                else if (entity.OrderFin.SourceFeeCashierId != userId && entity.OrderFin.SourceFeeStage > OrderFinEnum.OrderFeeStage.Collected)
                    depositStatuses.Add("Cước lấy: Đã nộp");
            }

            if (entity.OrderFin?.OriginalDestFeeCashierId == userId)
            {
                if (entity.OrderFin.DestFeeStage == OrderFinEnum.OrderFeeStage.CollectedAtPostOffice)
                    depositStatuses.Add("Cước giao: Bưu cục giữ");
                else if (entity.OrderFin.DestFeeCashierId == userId)
                    depositStatuses.Add("Cước giao: Chưa nộp");
                else if (entity.OrderFin.DestFeeCashierId != userId && entity.OrderFin.DestFeeStage > OrderFinEnum.OrderFeeStage.Collected)
                    depositStatuses.Add("Cước giao: Đã nộp");
            }

            // COD follows the same three-step rule but uses the OrderCodStage enum instead of
            // OrderFeeStage.
            if (entity.OrderFin?.OriginalCodCashierId == userId)
            {
                if (entity.OrderFin.CodStage == OrderFinEnum.OrderCodStage.CollectedAtPostOffice)
                    depositStatuses.Add("COD: Bưu cục giữ");
                else if (entity.OrderFin.CodCashierId == userId)
                    depositStatuses.Add("COD: Chưa nộp");
                else if (entity.OrderFin.CodCashierId != userId && entity.OrderFin.CodStage > OrderFinEnum.OrderCodStage.Collected)
                    depositStatuses.Add("COD: Đã nộp");
            }

            // Statuses are joined with ", " in source, destination, COD order, and no status gives
            // an empty string.
            var depositStatus = depositStatuses.Any() ? string.Join(", ", depositStatuses) : string.Empty;

            // When OrderOps is missing, Status defaults to Return and PhysicalStatus to Scanned.
            // When OrderFin is missing, PayFeeType defaults to Sender. RouteName is always empty
            // here, and a missing ward becomes 0.
            var item = new Items.DriverApp.DriverFinOrderItem
            {
                Id = entity.Id,
                OrderId = entity.Id,
                OrderCode = entity.Code ?? string.Empty,

                // Financial info
                SourceFee = entity.OrderFin?.SourceFeeCashierId == userId ? entity.OrderFin.SourceFee : 0,
                DestFee = entity.OrderFin?.DestFeeCashierId == userId ? entity.OrderFin.DestFee : 0,
                CollectAmount = entity.OrderFin?.CodCashierId == userId ? entity.OrderFin.CollectAmount : 0,

                // Status info
                Status = entity.OrderOps?.Status ?? OrderStatus.Return,
                PhysicalStatus = entity.OrderOps?.PhysicalStatus ?? OrderPhysicalStatus.Scanned,
                PayFeeType = entity.OrderFin?.PayFeeType ?? OrderFinEnum.PayFeeType.Sender,

                // Timestamps
                CreatedDate = entity.CreatedTime?.DateTime ?? DateTime.MinValue,

                // Content fields
                Note = entity.Note ?? string.Empty,
                CustomerName = entity.Customer?.FullName ?? string.Empty,
                PicUserName = entity.OrderOps?.PicUserName ?? string.Empty,
                RouteName = string.Empty,  // Route name not directly available in entity
                SourceAddress = $"{sourceAddress?.Address1} {sourceAddress?.Address2}".Trim(),
                DestAddress = $"{destAddress?.Address1} {destAddress?.Address2}".Trim(),

                // Ward IDs for filtering by user's managed wards
                SourceWardId = sourceAddress?.WardId ?? 0,
                DestWardId = destAddress?.WardId ?? 0,

                // Cashier type shows all roles this user is cashier for
                CashierType = string.Join(", ", cashierRoles),
                IsOriginalCashier = isOriginalCashier,

                // Time when user collected the payment
                CollectedTime = collectedTime,

                // Contact info
                ContactName = contactName,
                ContactPhone = contactPhone,
                ContactAddress = contactAddress,
                AddressType = addressType,
                DepositStatus = depositStatus,

                // BaseEntity audit fields
                CreatedBy = entity.CreatedBy,
                CreatedByUserName = entity.CreatedByUserName ?? string.Empty,
                CreatedTime = entity.CreatedTime,
                UpdatedBy = entity.UpdatedBy,
                UpdatedByUserName = entity.UpdatedByUserName ?? string.Empty,
                UpdatedTime = entity.UpdatedTime,
            };

            return item;
        }

        #endregion

        #endregion
    }
}
