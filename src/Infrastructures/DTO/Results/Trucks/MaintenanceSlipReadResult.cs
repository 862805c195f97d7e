/*
 * Carries the outcome of reading a maintenance slip: run data (cache hit, model, time, token
 * counts), a header with garage, plate, odometer and totals, the read lines, warnings, and an
 * optional offline OCR result. Match records tie a line by LineIndex to a decision and to a
 * component-type or attribute target, with an optional proposal. Mode starts as ModeAi, Decision
 * as Unmatched and both Confidence fields as "low".
 */
using System;
using System.Collections.Generic;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Trucks
{
    public class MaintenanceSlipReadResult : BaseResult
    {
        /// <summary>
        /// Mode is a plain string, so these constants are the spellings to compare against; the
        /// property accepts any other value too.
        /// </summary>
        public const string ModeAi = "Ai";
        public const string ModeOffline = "Offline";

        public int? ReadingId { get; set; }
        public bool FromCache { get; set; }
        public string Model { get; set; }
        public long ElapsedMs { get; set; }
        public int? InputTokens { get; set; }
        public int? OutputTokens { get; set; }

        public string TruckLicensePlate { get; set; }
        /// <summary>
        /// Nullable, giving a third state besides match and mismatch.
        /// </summary>
        public bool? PlateMatchesTruck { get; set; }

        public string Mode { get; set; } = ModeAi;
        public MaintenanceSlipHeaderItem Header { get; set; }
        public List<MaintenanceSlipLineItem> Lines { get; set; } = new();
        public List<string> Warnings { get; set; } = new();

        public int RematchRemaining { get; set; }

        /// <summary>
        /// Kết quả đọc offline bằng OCR local.
        /// </summary>
        public MaintenanceInvoiceReadResult Offline { get; set; }
    }

    public class MaintenanceSlipHeaderItem
    {
        public string DocumentNumber { get; set; }
        public string DocumentKind { get; set; } = string.Empty;
        public DateTime? DocumentDate { get; set; }

        public string GarageName { get; set; }
        public string GaragePhone { get; set; }
        public string GarageAddress { get; set; }
        public string GarageTaxCode { get; set; }

        public string LicensePlate { get; set; }
        public long? OdoKm { get; set; }

        /// <summary>
        /// Read independently; nothing here checks that Subtotal plus Vat equals Total.
        /// </summary>
        public decimal? Subtotal { get; set; }
        public decimal? Vat { get; set; }
        public decimal? Total { get; set; }

        public string Confidence { get; set; } = "low";
    }

    public class MaintenanceSlipLineMatchItem
    {
        /// <summary>
        /// Decision values; since Decision is a plain string, comparisons must use these exact
        /// lowercase spellings.
        /// </summary>
        public const string Matched = "match";
        public const string New = "new";
        public const string Skip = "skip";
        public const string Unmatched = "unmatched";

        /// <summary>
        /// TargetType values, matching the ComponentType and Attribute property groups below.
        /// </summary>
        public const string TargetComponentType = "componentType";
        public const string TargetAttribute = "attribute";

        public int LineIndex { get; set; }

        public string Decision { get; set; } = Unmatched;
        public string TargetType { get; set; }
        public int? ComponentTypeId { get; set; }
        public string ComponentTypeCode { get; set; }
        public string ComponentTypeName { get; set; }
        public int? AttributeId { get; set; }
        public string AttributeName { get; set; }

        public string Source { get; set; }
        public string Confidence { get; set; } = "low";
        public string Reason { get; set; }

        public List<string> Warnings { get; set; } = new();
        public MaintenanceSlipProposalItem Proposal { get; set; }
    }

    public class MaintenanceSlipProposalItem
    {
        public string Kind { get; set; } = string.Empty;
        public string Name { get; set; }
        public int? GroupType { get; set; }
        public string SuggestedCode { get; set; }
        public string Note { get; set; }
    }
}
