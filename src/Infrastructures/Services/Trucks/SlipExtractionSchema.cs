using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public sealed class SlipDocument
    {
        public required string Kind { get; init; }                 // "Xuất" / "Nhập" / "Bảo dưỡng" / ...
        public required string Number { get; init; }               // "000234"
        /// <summary>
        /// Kept as a string, not a date type, so an unparseable date on the slip still
        /// deserializes; parse it where it is used.
        /// </summary>
        public required string Date { get; init; }                 // "2026-05-06" (ISO)
    }

    public sealed class SlipGarage
    {
        public required string Name { get; init; }
        public required string Phone { get; init; }
        public required string Address { get; init; }
        public required string TaxCode { get; init; }
    }

    public sealed class SlipVehicle
    {
        public required string LicensePlate { get; init; }
        /// <summary>
        /// Nullable, so a slip with no readable odometer reading still binds instead of failing
        /// deserialization; consumers must handle a missing km value.
        /// </summary>
        public required long? OdoKm { get; init; }
    }

    public sealed class SlipLine
    {
        // Raw
        public required int Index { get; init; }                       // 0, 1, 2, ...
        public required string RawText { get; init; }                  // "1. Bộ Lọc D5-G1 VIA  2 Cái 150.000 300.000"

        // Parsed
        public required string NormalizedName { get; init; }           // "Bộ lọc D5-G1 VIA"
        public required string Kind { get; init; }                     // "Phụ tùng" / "Vật tư" / "Nhân Công" / "Dịch vụ"
        /// <summary>
        /// Quantity, UnitPrice and Amount are nullable and set independently, so a line can carry
        /// an amount with no quantity, and nothing here checks that Quantity times UnitPrice equals
        /// Amount.
        /// </summary>
        public required decimal? Quantity { get; init; }
        public required string Unit { get; init; }
        public required decimal? UnitPrice { get; init; }
        public required decimal? Amount { get; init; }
        public required string Action { get; init; }                   // "Thay mới" / "Tra kho" / "Tại chỗ" / null
        public required string Position { get; init; }                 // "phía Trước" / "Bên Phải" / "phía Sau" / ...
    }

    public sealed class SlipTotals
    {
        /// <summary>
        /// Totals are nullable and read from the slip, so they need not equal the sum of line
        /// amounts.
        /// </summary>
        public required decimal? Subtotal { get; init; }               // Cộng tiền hàng
        public required decimal? Vat { get; init; }                    // Thuế GTGT
        public required decimal? Total { get; init; }                  // Tổng thanh toán
    }

    // === LineMatch ===

    /// <summary>Kết quả match dòng phiếu — mỗi dòng 1 MatchEntry.</summary>
    public sealed class LineMatchResponse
    {
        public required List<LineMatchEntry> Matches { get; init; }
    }

    public sealed class LineMatchEntry
    {
        /// <summary>
        /// Refers to SlipLine.Index for the line this entry decides on; the summary expects one
        /// entry for each slip line.
        /// </summary>
        public required int LineIndex { get; init; }
        public required string Decision { get; init; }
        /// <summary>
        /// Target and Proposal are both required, so each entry carries both objects whatever
        /// Decision holds.
        /// </summary>
        public required LineMatchTarget Target { get; init; }
        public required string Confidence { get; init; }
        public required string Reason { get; init; }                    // free-text VN
        public required LineMatchProposal Proposal { get; init; }
    }

    public sealed class LineMatchTarget
    {
        public required string Type { get; init; }
        public required string Code { get; init; }
        public required string AttributeName { get; init; }
    }

    public sealed class LineMatchProposal
    {
        public required string Kind { get; init; }
        public required string Name { get; init; }                      // tên gợi ý
        public required string GroupType { get; init; }
        /// <summary>Code gợi ý cho treatment mới.</summary>
        public required string SuggestedCode { get; init; }
        public required string Note { get; init; }
    }
}
