using System.Drawing;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Builds the two Excel artifacts.
///
/// BuildTemplate   — the data-entry file. Priced columns, read-only key columns,
///                    a filled parameter sheet.
/// BuildPriceList  — the printable price list: fit to one page wide,
///                    ward type carried as its own column, totals, terms printed.
/// </summary>
public static class FranchisePriceExcelBuilder
{
	// ---- template -------------------------------------------------------

	public const int PriceColumn = 5;
	private const int DepositColumn = 6;
	private const string Money = "#,##0";
	private const string Title = "BẢNG GIÁ NHƯỢNG QUYỀN BƯU CỤC FENLELIX EXPRESS";

	public static byte[] BuildTemplate(IReadOnlyList<FranchiseTemplateWardRow> wards)
	{
		// The EPPlus license context must be set before an ExcelPackage is created, otherwise the
		// constructor throws.
		ExcelPackage.License.SetNonCommercialOrganization("FENLELIX Express");
		using ExcelPackage package = new();

		ExcelWorksheet sheet = package.Workbook.Worksheets.Add("BangGia");

		// The header row is what the upload reads, so its meaning has to be on it.
		string[] header = FranchisePriceWorkbook.PriceColumns;
		for (int i = 0; i < header.Length; i++)
		{
			sheet.Cells[1, i + 1].Value = header[i];
		}

		AddHeaderNotes(sheet);

		int row = 2;
		foreach (FranchiseTemplateWardRow ward in wards)
		{
			sheet.Cells[row, 1].Value = ward.ProvinceId;
			sheet.Cells[row, 2].Value = ward.ProvinceName;
			sheet.Cells[row, 3].Value = ward.WardId;
			sheet.Cells[row, 4].Value = ward.WardCode;
			sheet.Cells[row, 5].Value = ward.WardName;
			// Column 6 is the last key column, so the grey range and the freeze below both stop at
			// 6.
			sheet.Cells[row, 6].Value = ward.WardType;
			row++;
		}

		// With no wards, row stays 2, so this keeps the key-column range at least one row tall
		// (row 1 alone) instead of ending above the header.
		int lastDataRow = Math.Max(row - 1, 1);

		// Key columns are filled by the system; the grey marks them read-only.
		ExcelRange keyColumns = sheet.Cells[1, 1, lastDataRow, 6];
		keyColumns.Style.Fill.PatternType = ExcelFillStyle.Solid;
		keyColumns.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(242, 242, 242));
		keyColumns.Style.Font.Color.SetColor(Color.FromArgb(89, 89, 89));

		// The whole point of the file is the yellow; make it obvious.
		ExcelRange priceColumns = sheet.Cells[1, 7, 1, header.Length];
		priceColumns.Style.Fill.PatternType = ExcelFillStyle.Solid;
		priceColumns.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(255, 242, 204));

		// The header itself: bold and centred.
		ExcelRange headerCells = sheet.Cells[1, 1, 1, header.Length];
		headerCells.Style.Font.Bold = true;
		headerCells.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

		// The header and the key columns stay on screen while scrolling.
		sheet.View.FreezePanes(2, 7);

		// Fits widths to header and data between 8 and 40 characters, so long ward names or notes
		// cannot make a column unreadably wide.
		sheet.Cells[1, 1, lastDataRow, header.Length].AutoFitColumns(8, 40);

		// A ward code is a string. Excel strips its leading zero if it guesses the
		// type, which would silently break the match on re-upload.
		sheet.Column(4).Style.Numberformat.Format = "@";

		ExcelWorksheet parameters = package.Workbook.Worksheets.Add("ThamSo");

		parameters.Cells[1, 1].Value = "ma_tham_so";
		parameters.Cells[1, 2].Value = "gia_tri";
		parameters.Cells[1, 1, 1, 2].Style.Font.Bold = true;

		string[] keys = FranchisePriceWorkbook.TermKeys;
		for (int i = 0; i < keys.Length; i++)
		{
			parameters.Cells[i + 2, 1].Value = keys[i];
		}

		// A yellow fill marks the value cells the uploader may overwrite.
		// Notes are comments on the key cells, below.
		parameters.Cells[2, 2, keys.Length + 1, 2].Style.Fill.PatternType = ExcelFillStyle.Solid;
		parameters.Cells[2, 2, keys.Length + 1, 2].Style.Fill.BackgroundColor.SetColor(Color.FromArgb(255, 242, 204));

		// Dates and money must not be left to guess their own format; a value
		// Excel reformats is a value the upload may misread.
		parameters.Cells[2, 2].Style.Numberformat.Format = "@";
		// Row 3 is the date term; the display format matches the dd/MM/yyyy its note asks for.
		parameters.Cells[3, 2].Style.Numberformat.Format = "dd/mm/yyyy";
		// Rows 4 to 6 are the two regional guarantee bounds and the per-vehicle guarantee, all
		// whole đồng.
		parameters.Cells[4, 2, 6, 2].Style.Numberformat.Format = Money;

		AddTermNotes(parameters);

		parameters.Column(1).Width = 28;
		parameters.Column(2).Width = 24;

		return package.GetAsByteArray();
	}

	private static void AddHeaderNotes(ExcelWorksheet ws)
	{
		// Note rows and columns are fixed positions, so they must follow the order of PriceColumns
		// and TermKeys; reordering either leaves notes on the wrong cells.
		Note(ws.Cells[1, 1], "Cột khoá do hệ thống điền, không sửa (id_tinh … loai).");
		Note(ws.Cells[1, 7], "Bắt buộc. Số 1–5.");
		Note(ws.Cells[1, 8], "Bắt buộc. Đồng, gồm VAT, số nguyên.");
		Note(ws.Cells[1, 9], "Bắt buộc. Đồng, số nguyên.");
		Note(ws.Cells[1, 10], "Bắt buộc. Đơn/ngày, số nguyên. Số nội bộ — không in ra bảng giá cho khách.");
		Note(ws.Cells[1, 11], "Không bắt buộc. 0–100. Số nội bộ — không in ra bảng giá cho khách.");
		Note(ws.Cells[1, 12], "Không bắt buộc. Số, km².");
		Note(ws.Cells[1, 13], "Không bắt buộc. Số nguyên.");
		Note(ws.Cells[1, 14], "Không bắt buộc. Chữ — các đơn vị hành chính cũ gộp thành phường/xã này.");
		Note(ws.Cells[1, 15], "Không bắt buộc. Chữ.");
	}

	private static void AddTermNotes(ExcelWorksheet ws)
	{
		// Row 2 is TermKeys[0]; each later note is one row further down.
		Note(ws.Cells[2, 1], "Chữ, duy nhất cho mỗi lần upload. In ở đầu trang bảng giá.");
		Note(ws.Cells[3, 1], "Ngày dd/MM/yyyy.");
		Note(ws.Cells[4, 1], "Đồng, số nguyên — sàn của tiền bảo đảm theo vùng.");
		Note(ws.Cells[5, 1], "Đồng, số nguyên — trần của tiền bảo đảm theo vùng.");
		Note(ws.Cells[6, 1], "Đồng, số nguyên — bảo đảm cho mỗi xe thuê FENLELIX.");
		Note(ws.Cells[7, 1], "Số nguyên — dưới mức này bảng giá xuất ra mang cảnh báo đỏ.");
		Note(ws.Cells[8, 1], "Tỉ lệ 0.08 hoặc 8 hoặc 8%.");
	}

	private static void Note(ExcelRange cell, string text)
	{
		// AutoFit: the note sits next to yellow cells and would otherwise hide them.
		cell.AddComment(text, "FENLELIX").AutoFit = true;
	}

	// ---- price list ------------------------------------------------------

	/// <summary>
	/// The disclaimers printed under the table, in order. Public so the
	/// "every statement is printed" assertion can iterate it rather than
	/// hard-coding the strings.
	/// </summary>
	public static readonly string[] FooterNotes =
	[
		"Giá đã gồm VAT.",
		"Phí nhượng quyền không hoàn lại; tiền bảo đảm được hoàn khi thanh lý theo hợp đồng.",
		"Bảng giá áp dụng theo mã phiên bản ghi ở đầu trang."
	];

	public static byte[] BuildPriceList(FranchisePriceExportContext ctx)
	{
		ExcelPackage.License.SetNonCommercialOrganization("FENLELIX Express");
		using ExcelPackage package = new();

		ExcelWorksheet ws = package.Workbook.Worksheets.Add("BangGia");
		int columns = ExportColumns.Length;

		// Title
		ws.Cells[1, 1].Value = Title;
		// The title spans every export column, so adding a column widens it with no further
		// change.
		ws.Cells[1, 1, 1, columns].Merge = true;
		ws.Cells[1, 1].Style.Font.Bold = true;
		ws.Cells[1, 1].Style.Font.Size = 14;
		ws.Cells[1, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

		// Header block
		ws.Cells[2, 1].Value = "Tỉnh/Thành phố:";
		ws.Cells[2, 2].Value = ctx.ProvinceName;
		ws.Cells[3, 1].Value = "Mã phiên bản:";
		ws.Cells[3, 2].Value = ctx.VersionCode;
		ws.Cells[3, 4].Value = "Ngày hiệu lực:";
		// Dates are written as preformatted strings, so these cells hold text, not Excel dates.
		ws.Cells[3, 5].Value = ctx.EffectiveDate.ToString("dd/MM/yyyy");
		ws.Cells[4, 1].Value = "Ngày xuất:";
		ws.Cells[4, 2].Value = ctx.ExportedAt.ToString("dd/MM/yyyy HH:mm");
		ws.Cells[4, 4].Value = "Người xuất:";
		ws.Cells[4, 5].Value = ctx.ExportedBy;

		ws.Cells[2, 1, 4, 1].Style.Font.Bold = true;
		ws.Cells[3, 4, 4, 4].Style.Font.Bold = true;

		for (int c = 0; c < columns; c++)
		{
			ws.Cells[6, c + 1].Value = ExportColumns[c];
		}

		ExcelRange header = ws.Cells[6, 1, 6, columns];
		header.Style.Font.Bold = true;
		header.Style.Fill.PatternType = ExcelFillStyle.Solid;
		header.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(217, 225, 242));
		header.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
		header.Style.WrapText = true;

		int row = 7;
		int no = 1;
		foreach (FranchisePriceLine line in ctx.Lines)
		{
			ws.Cells[row, 1].Value = no++;
			ws.Cells[row, 2].Value = line.WardName;
			ws.Cells[row, 3].Value = line.WardType;
			ws.Cells[row, 4].Value = line.FormerUnits;
			ws.Cells[row, 5].Value = line.FranchisePrice;
			ws.Cells[row, 5].Style.Numberformat.Format = Money;
			ws.Cells[row, 6].Value = line.VolumeDeposit;
			ws.Cells[row, 6].Style.Numberformat.Format = Money;
			row++;
		}

		int dataLastRow = row - 1;

		// The header is on row 6, so with no lines dataLastRow is 6 and only the header row is
		// bordered; the check never fails, since row starts at 7.
		if (dataLastRow >= 6)
		{
			Border(
				ws.Cells[6, 1,
					dataLastRow, columns]);
		}

		// Totals and terms come from the summary — never recomputed here.
		FranchisePriceSummary? summary = ctx.Summary;
		if (summary != null)
		{
			// One blank row between the table and the TỔNG label.
			row++;
			ws.Cells[row, 1].Value = "TỔNG";
			ws.Cells[row, 1].Style.Font.Bold = true;
			row++;

			row = SummaryLine(ws, row, "Số phường, xã đã chọn", summary.SelectedWardCount, Money);

			// The red warning is placed between the ward count and the money lines, and shifts
			// every later line down one row.
			if (summary.BelowMinimumWards)
			{
				ws.Cells[row, 1].Value = $"Chưa đủ {summary.MinWardCount} phường, xã tối thiểu";
				ws.Cells[row, 1, row, columns].Merge = true;
				ws.Cells[row, 1].Style.Font.Bold = true;
				ws.Cells[row, 1].Style.Font.Color.SetColor(Color.Red);
				row++;
			}

			row = SummaryLine(ws, row, "Tổng phí nhượng quyền (gồm VAT)", summary.TotalFranchisePrice, Money, bold: true);
			row = SummaryLine(ws, row, "    Giá chưa VAT", summary.PriceBeforeVat, Money);
			row = SummaryLine(ws, row, "    Tiền VAT", summary.VatAmount, Money);
			row = SummaryLine(ws, row, "Tiền bảo đảm theo vùng", summary.RegionGuarantee, Money);
			row = SummaryLine(ws, row, $"Bảo đảm xe thuê ({summary.VehicleCount} xe)", summary.VehicleGuarantee, Money);
			row = SummaryLine(ws, row, "Tổng tiền bảo đảm", summary.TotalGuarantee, Money, bold: true);
			row = SummaryLine(ws, row, "Tổng nộp khi ký", summary.TotalDueAtSigning, Money, bold: true);
		}

		// One blank row before the notes, whether or not totals were printed.
		row++;
		ws.Cells[row, 1].Value = "Ghi chú:";
		ws.Cells[row, 1].Style.Font.Bold = true;
		row++;
		foreach (string note in FooterNotes)
		{
			ws.Cells[row, 1].Value = "- " + note;
			// Each note is merged across the full width so long text is not cut off at column 1.
			ws.Cells[row, 1, row, columns].Merge = true;
			row++;
		}

		// Print setup — the whole point of this file.
		ws.Column(1).Width = 8;
		ws.Column(2).Width = 28;
		ws.Column(3).Width = 10;
		ws.Column(4).Width = 60;
		ws.Column(5).Width = 24;
		ws.Column(6).Width = 20;

		ws.Column(1).Style.HorizontalAlignment = ExcelHorizontalAlignment.Left;
		// Only the numbering cells are centred; the Max keeps the range valid when there are no
		// lines.
		ws.Cells[7, 1, Math.Max(dataLastRow, 7), 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

		ws.PrinterSettings.FitToPage = true;
		ws.PrinterSettings.FitToWidth = 1;
		// A height of 0 lets the page count grow with the ward list while width stays one page.
		ws.PrinterSettings.FitToHeight = 0;
		ws.PrinterSettings.Orientation = eOrientation.Landscape;

		return package.GetAsByteArray();
	}

	/// <summary>
	/// Every summary line uses this: label merged over four cells, number in the
	/// fifth.
	/// </summary>
	private static int SummaryLine(
		ExcelWorksheet ws, int row, string label, long value, string format,
		bool bold = false)
	{
		ws.Cells[row, 1].Value = label;
		// The label spans columns 1 to 4 so the value lands in column 5, under the franchise price
		// column.
		ws.Cells[row, 1, row, 4].Merge = true;
		ws.Cells[row, 5].Value = value;
		ws.Cells[row, 5].Style.Numberformat.Format = format;

		if (bold)
		{
			ws.Cells[row, 1].Style.Font.Bold = true;
			ws.Cells[row, 5].Style.Font.Bold = true;
		}

		// Returns the next free row so calls can be chained.
		return row + 1;
	}

	private static void Border(ExcelRange range)
	{
		range.Style.Border.Top.Style =
		range.Style.Border.Left.Style =
		range.Style.Border.Right.Style =
		range.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
	}

	/// <summary>
	/// The display names of the exported columns, in print order — defined once in the
	/// shared layout table.
	/// </summary>
	public static readonly string[] ExportColumns = FranchisePriceListLayout.Columns;
}
