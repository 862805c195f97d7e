using System;
using System.Collections.Generic;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Trucks
{
    /// <summary>
    /// Kết quả đọc hóa đơn sửa chữa ô tô bằng OCR local.
    /// Cung cấp: số tổng + nhãn + ngày (kèm/không kèm giờ) + loại.
    /// </summary>
    public class MaintenanceInvoiceReadResult : BaseResult
    {
        /// <summary>
        /// Source file and reading stats: OCR use, page count and elapsed milliseconds.
        /// </summary>
        public string FileName { get; set; } = string.Empty;
        public string Format { get; set; } = string.Empty;
        public int MediaLinkId { get; set; }
        public bool UsedOcr { get; set; }
        public int Pages { get; set; }
        public long ElapsedMs { get; set; }

        /// <summary>
        /// Amount stays null when no total line was picked; AmountText keeps the raw text it was
        /// parsed from.
        /// </summary>
        public decimal? Amount { get; set; }
        public string AmountText { get; set; }

        /// <summary>
        /// Nhãn của dòng số tổng được chọn.
        /// </summary>
        public string AmountLabel { get; set; }

        /// <summary>
        /// Loại nhãn của dòng số tổng được chọn.
        /// </summary>
        public string AmountKind { get; set; }

        /// <summary>
        /// InvoiceDateHasTime tells whether InvoiceDate carries a real time of day or only a date.
        /// </summary>
        public DateTime? InvoiceDate { get; set; }
        public string InvoiceDateText { get; set; }
        public string InvoiceDateLabel { get; set; }
        public bool InvoiceDateHasTime { get; set; }

        /// <summary>
        /// Same shape as the invoice date, for the completion date.
        /// </summary>
        public DateTime? CompletionDate { get; set; }
        public string CompletionDateText { get; set; }
        public string CompletionDateLabel { get; set; }
        public bool CompletionDateHasTime { get; set; }

        /// <summary>
        /// Biển số đọc được từ hóa đơn.
        /// </summary>
        public string LicensePlate { get; set; }
        /// <summary>
        /// Raw plate text as read, kept beside the normalised LicensePlate.
        /// </summary>
        public string LicensePlateText { get; set; }

        /// <summary>Biển số của xe.</summary>
        public string TruckLicensePlate { get; set; }

        /// <summary>
        /// null = không xác định được; false = biển số đọc được không khớp với biển số của xe.
        /// </summary>
        public bool? PlateMatchesTruck { get; set; }

        /// <summary>
        /// All candidate total lines and plates found; the chosen ones above come from these.
        /// </summary>
        public List<MaintenanceInvoiceAmountLine> AmountLines { get; set; } = new();
        public List<string> LicensePlates { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
    }

    /// <summary>
    /// One candidate total line: its kind, label, parsed value and raw text.
    /// </summary>
    public class MaintenanceInvoiceAmountLine
    {
        public string Kind { get; set; }
        public string Label { get; set; }
        public decimal Value { get; set; }
        public string ValueText { get; set; }
    }
}
