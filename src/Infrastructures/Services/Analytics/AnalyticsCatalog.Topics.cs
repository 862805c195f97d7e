/*
 * Builds a fixed, read-only catalog of analytics topics. Each topic is an AnalyticsTopic listing
 * its date fields, grouping dimensions, metrics, histograms, diagnostic counters and the fields it
 * cannot offer, each with T-SQL fragments and note text. Seven factory methods each build one
 * topic, and BuildTopics collects them once into the static Topics list, which FindTopic,
 * AcceptedTopicCodes and AllCodes then read. The fragments refer to fact rows as f and to joined
 * tables as sa, da, ag or vh. They keep placeholders such as {date_field}, {date}, [pv] and [prk]
 * for the code that assembles the queries. No SQL is executed here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lada.Framework.Data.Domains.Analytics;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.Mcp;

namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>
/// Danh mục chỉ tiêu phân tích dữ liệu (MCP tools).<br/>
/// Quy ước định nghĩa chỉ tiêu tiền:<br/>
///  - DOANH THU của doanh nghiệp = cước thực thu (chưa VAT), tính trên từng đơn: Fee + GoodsAttributeFee +
///    PickupSubFee + DeliverySubFee − Discount. Không gồm thu hộ (COD), phí thu hộ, bảo hiểm, phí hoàn.<br/>
///  - Giá, phí hệ thống lưu ĐÃ GỒM VAT. Phần chưa VAT tách ra theo từng đơn: giá trị gồm VAT ÷ (1 + VatRate của đơn).<br/>
///  - Niêm yết v1 = cước trước giảm giá, chưa thuế, chưa thu hộ/bảo hiểm/hoàn. Đúng với khách lẻ; với khách có
///    bảng giá riêng thì thiếu phần chênh bảng giá riêng (AN-1).
/// </summary>
public static partial class AnalyticsCatalog
{
	/// <summary>
	/// Codes used as the Code of the seven topics. FindTopic compares them with ordinal,
	/// case-sensitive equality after trimming, so "Shipments" does not resolve to the shipments
	/// topic. The only other accepted spelling is the "trips" key in TopicAliases, which maps to
	/// TopicVehicles.
	/// </summary>
	public const string TopicShipments = "shipments";
	public const string TopicStops = "stops";
	public const string TopicVehicles = "vehicles";
	public const string TopicPrices = "prices";
	public const string TopicRevenue = "revenue";
	public const string TopicClaims = "claims";
	public const string TopicHubs = "hubs";

	/// <summary>Bảng các bảng giá công khai read-only (Price + tham chiếu). Bổ sung ở GĐ C (2026-09-24).</summary>
	public static class PriceTables
	{
		/// <summary>
		/// These strings are the allowed values of the bang dimension in Prices(), and Listed is
		/// the example shown there. They are published as-is, so renaming a constant changes the
		/// value the catalog advertises for that table.
		/// </summary>
		public const string Listed = "niem_yet";
		public const string DistanceBands = "dai_cu_ly";
		public const string Surcharges = "phu_phi";
		public const string RemoteAreas = "khu_vuc_xa";
		public const string AddOnServices = "dich_vu_cong_them";
		public const string GoodsCategoryPrices = "bang_gia_loai_hang";

		/// <summary>
		/// The same six codes in declaration order, passed by Prices() as the values of the bang
		/// dimension. A new table code has to be added both as a constant above and to this list,
		/// or the catalog will not list it.
		/// </summary>
		public static readonly IReadOnlyList<string> All =
		[
			PriceTables.Listed,
			PriceTables.DistanceBands,
			PriceTables.Surcharges,
			PriceTables.RemoteAreas,
			PriceTables.AddOnServices,
			PriceTables.GoodsCategoryPrices,
		];
	}

	/// <summary>
	/// Phân bố số vận đơn mà một khách gửi trong một ngày (ngày theo date_field) — ước lượng đầu tiên cho vận đơn
	/// mỗi điểm dừng. (2026-09-24, GĐ C)
	/// </summary>
	public const string HistogramOrdersPerCustomerDay = "van_don_cung_khach_cung_ngay";

	/// <summary>
	/// Diagnostic keys of the claims topic. Claims() builds its Diagnostics dictionary with the
	/// same strings written as literals, under ordinal comparison. Each constant here and its key
	/// there must stay exactly equal, or a lookup by the constant fails.
	/// </summary>
	public static class ClaimDiagnostics
	{
		public const string Rows = "rows";
		public const string NoOrder = "no_order";
		public const string OrderNotInFact = "order_not_in_fact";
		public const string Cancelled = "cancelled";
		public const string SourceNoBranch = "source_no_branch";
		public const string DestNoBranch = "dest_no_branch";
	}

	/// <summary>Bảng fact khiếu nại (GĐ E). (2026-09-26, AN-3)</summary>
	public const string ComplaintFactTable = "analytics.ComplaintFact";

	/// <summary>
	/// Same number of days as the reload window that the shipments note quotes for
	/// freshness.cover_from. If the window changes, both places have to change together.
	/// </summary>
	public const int MaxRangeDays = 400;

	public const int MaxGroupBy = 6;

	public const int DefaultPageSize = 1000;

	public const int MaxPageSize = 5000;

	/// <summary>Số khách lớn nhất tính tỷ trọng doanh thu.</summary>
	public const int TopCustomers = 10;

	/// <summary>
	/// Agrees with the Prices topic note and the don_gia note, which both say stored price-table
	/// amounts include VAT. The money metrics of the fact topics instead sum the stored ex-VAT
	/// columns.
	/// </summary>
	public const bool PricesIncludeVat = true;

	/// <summary>
	/// The note constants from here down are compile-time strings spliced into topic and field Note
	/// text. Because they are const, SaleAgencyPersonNote can concatenate PersonCodeNote at compile
	/// time. Editing one of them changes every place that embeds it; DateNote, for example, appears
	/// in the note of every topic except Prices.
	/// </summary>
	const string DateNote = "Ngày theo giờ Việt Nam, builder tính trong C# từ datetimeoffset (không CAST trong SQL).";

	/// <summary>
	/// Spliced into the Shipments and Revenue notes. The ex-VAT values it describes are already
	/// stored per order as ActualFreightExVat, ListFreightExVat and DiscountExVat, so metric SQL
	/// only sums or divides those columns and never divides by VatRate itself.
	/// </summary>
	const string VatNote = "Mọi chỉ tiêu tiền trả CHƯA VAT: giá trị gồm VAT ÷ (1 + VatRate của đơn), làm tròn đồng.";

	const string IsoWeekSql
		= "CONCAT(DATEPART(YEAR, DATEADD(DAY, 26 - DATEPART(ISO_WEEK, {date}), {date})), '-W', RIGHT(CONCAT('0', DATEPART(ISO_WEEK, {date})), 2))";

	/// <summary>
	/// Appended to the two branch dimensions of Shipments. The SQL behind that text is sa.BranchId
	/// or da.BranchId taken through the agency joins, which is null when the office id is 0 or the
	/// joined office has no branch.
	/// </summary>
	const string AgencyNote
		= "Nhóm vận hành theo bưu cục gửi/nhận, KHÔNG theo đơn vị sale (don_vi_sale — HQ chiếm ~80 % đơn). Chi nhánh = đơn vị LadaBranch gần nhất trên cây đơn vị; null khi bưu cục không xác định hoặc không thuộc chi nhánh nào.";

	/// <summary>
	/// Appended to every hashed_code dimension note in the catalog. That includes xe_ma, which is
	/// not flagged as a person code.
	/// </summary>
	const string HashNote = "Mã băm HMAC ổn định, không suy ngược ra người; đổi khoá băm = đổi toàn bộ mã.";

	/// <summary>
	/// Every dimension in this file with IsPersonCode set to true carries this text, either
	/// directly or through SaleAgencyPersonNote. The histogram and the top-10 revenue share return
	/// no codes, and their definitions say they still run when the switch is off.
	/// </summary>
	const string PersonCodeNote = "Tắt được bằng AppConfig Analytics.ExposePersonCodes (khi tắt, nhóm/lọc theo chiều này trả FORBIDDEN).";

	/// <summary>Doanh số theo đơn vị và theo mã người: Order.SaleAgencyId = đơn vị của sale lúc tạo đơn (HQ chiếm ~80 % đơn), KHÔNG phải đơn vị vận hành.</summary>
	const string SaleAgencyPersonNote = "Theo công tắc mã người: nhiều đơn vị chỉ có MỘT nhân viên kinh doanh (đo 2026-09-26: 22/58 đơn vị × tháng, đơn vị 29 cả 13 tháng) nên số theo đơn vị × tháng là số của một người. " + PersonCodeNote;

	/// <summary>
	/// Note of buu_cuc_gui in Shipments. RevenueAgencyNote, ClaimAgencyNote, StopAgencyNote and the
	/// hub nguon note restate the same sending-office rule. A change to how SourceAgencyId is
	/// derived should be reflected in all of them.
	/// </summary>
	const string SourceAgencyNote
		= "Bưu cục lấy hàng: OrderOps.AgencyPickedupId (ghi từ 05/2026); đơn cũ chưa ghi thì bưu cục HIỆN TẠI của người bấm lấy (User.AgencyId — người đã chuyển bưu cục thì đơn cũ theo bưu cục mới); đơn chưa lấy thì bưu cục kế hoạch; null = không xác định. Kết quả cảnh báo số đơn suy từ người bấm.";

	const string DestAgencyNote = "Bưu cục giao hàng: OrderOps.AgencyDeliveredId; đơn cũ chưa ghi thì bưu cục HIỆN TẠI của người bấm giao; đơn chưa giao thì bưu cục kế hoạch; null = không xác định.";

	const string RevenueAgencyNote
		= "Doanh thu ghi theo bưu cục GỬI (nơi nhận hàng của khách) — cùng luật buu_cuc_gui của query_shipments: OrderOps.AgencyPickedupId (ghi từ 05/2026), đơn cũ suy từ bưu cục HIỆN TẠI của người bấm lấy; null = không xác định. Doanh số theo đơn vị của sale thì nhóm don_vi_sale.";

	const string ClaimAgencyNote
		= "Khiếu nại không ghi đơn vị: suy qua vận đơn của nó (cùng luật bưu cục gửi / nhận của query_shipments); khiếu nại không gắn đơn → null.";

	/// <summary>
	/// Describes, per shipment and hub, how scans become fact rows. Traced for one shipment: an
	/// inbound scan while the goods are not in the warehouse opens a den row, and a second inbound
	/// is a repeat that adds nothing. An outbound scan then closes the stay with a di row and dwell
	/// hours. If a delivery assignment arrives instead, the stay closes without a di row or dwell
	/// hours. A later inbound after a failed delivery opens a new den row.
	/// </summary>
	const string HubDefinition
		= "Mỗi (vận đơn, trung tâm) đọc theo thời gian các lượt Nhận hàng vào kho, Chuyển hàng tới bưu cục kế tiếp và Gán giao hàng: nhập khi hàng chưa ở kho = một lượt den (hàng đến); nhập lại khi hàng đã ở kho = quét lặp, không tính; xuất khi hàng ở kho = một lượt di (hàng rời) và đóng lượt lưu kho; gán giao khi hàng ở kho = hàng rời trung tâm đi phát (đóng lượt, không có lượt di, không tính giờ lưu kho) — hàng giao lỗi quay về là lượt đến mới; xuất khi hàng không ở kho = đi thẳng hoặc quét xuất lặp.";

	/// <summary>
	/// Used as the note of the trung_tam dimension in Hubs(). It explains where f.AgencyId comes
	/// from when the warehouse log lacks a unit.
	/// </summary>
	const string HubAgencyNote
		= "Đơn vị của lượt: ghi trên nhật ký kho; nhật ký không ghi (MỌI lượt từ 23/05/2026 — AN-25) thì đơn vị HIỆN TẠI của người thao tác (khớp 98,9–99,5 % trên dữ liệu còn ghi, đo 2026-09-26).";

	/// <summary>
	/// Definition or part of the definition of the three fuel money metrics: cost, average unit
	/// price and cost per km. All three sum AmountInclTax as recorded. The ex-VAT cost appears
	/// among the unavailable fields of Vehicles() instead.
	/// </summary>
	const string FuelAmountNote
		= "Số tiền trên phiếu đổ dầu, ĐÃ GỒM THUẾ (giá bán lẻ tại cây xăng) — phiếu không lưu thuế suất hay hoá đơn tách VAT và thuế suất VAT nhiên liệu đổi theo kỳ trong 2025–2026, nên KHÔNG bóc về chưa VAT (ngoại lệ thứ hai của luật \"mọi tiền chưa VAT\", AN-22).";

	/// <summary>
	/// Worked through the note's rule with readings 10,000 then 10,450 on one vehicle: the second
	/// receipt gets DistanceKm 450, and the first has no predecessor and therefore no km. A reading
	/// at or below the previous one gives km ≤ 0 and is dropped, and so is a jump of 2,500. Dropped
	/// receipts stay in the plain liter and money totals but not in the per-km metrics, which
	/// filter on DistanceKm IS NOT NULL.
	/// </summary>
	const string OdoNote
		= "Km giữa lần đổ trước và lần này theo đồng hồ ODO, dựng từ chuỗi ODO của xe theo thời gian (ODO nay − ODO phiếu liền trước) — không phải km theo ngày (không có GPS). Bỏ phiếu không có ODO trước (lần đổ đầu của xe), km ≤ 0 và km > 2.000 (thiếu phiếu ở giữa hoặc ODO gõ nhầm); lít và tiền của phiếu bị bỏ km cũng không vào các chỉ tiêu theo km. Phiếu gửi trùng (cùng xe, ODO, số tiền) chỉ tính một lần.";

	/// <summary>
	/// Shared by the chi_nhanh and buu_cuc dimensions of Vehicles. Both read the vehicle's current
	/// unit, so the older receipts of a vehicle that changed unit are grouped under its present
	/// unit.
	/// </summary>
	const string VehicleAgencyNote
		= "Đơn vị quản lý xe (Truck.AgencyId) HIỆN TẠI — phiếu đổ dầu không ghi đơn vị riêng, xe đã chuyển đơn vị thì phiếu cũ theo đơn vị mới.";

	/// <summary>Điểm dừng ước lượng: định nghĩa ĐD-1, không có loại lượt hoàn/trả, địa chỉ bưu cục trong danh mục phần lớn chưa khai đúng (AN-21). (2026-09-24)</summary>
	const string StopNote
		= "Điểm dừng ƯỚC LƯỢNG theo định nghĩa ĐD-1 — hệ thống không ghi sự kiện điểm dừng, toạ độ lúc bấm hay xe của đơn.";

	/// <summary>
	/// Used by the buu_cuc and chi_nhanh dimensions of Stops. A pickup stop takes the order's
	/// sending office and a delivery stop its receiving office, following the same rule as the
	/// shipments office dimensions.
	/// </summary>
	const string StopAgencyNote
		= "Bưu cục của lượt: bưu cục gửi của vận đơn (lượt lấy) hoặc bưu cục nhận (lượt giao) theo đúng luật của query_shipments (cột trên đơn từ 05/2026, đơn cũ suy từ bưu cục HIỆN TẠI của người bấm).";

	/// <summary>
	/// Source and FactTable of both Shipments and Revenue. The two topics read the same rows, and
	/// Revenue narrows them with RowFilterSql.
	/// </summary>
	public const string ShipmentFactTable = "analytics.ShipmentFact";

	/// <summary>Bảng fact trung tâm khai thác (GĐ E). (2026-09-26)</summary>
	public const string HubEventFactTable = "analytics.HubEventFact";

	/// <summary>
	/// Matches the 30-minute default named in StopDefinition. Two pickups by one operator at the
	/// same normalized address and ward 20 minutes apart join one stop. At 40 minutes apart the
	/// second opens a new stop, and a different stop type or ward also opens a new one.
	/// </summary>
	public const int DefaultStopGapMinutes = 30;

	/// <summary>Bảng fact điểm dừng ước lượng ĐD-1 (GĐ C). (2026-09-24)</summary>
	public const string StopFactTable = "analytics.StopFact";

	/// <summary>Định nghĩa ĐD-1 của điểm dừng ước lượng. (2026-09-24)</summary>
	const string StopDefinition = "ĐD-1: sắp các lượt bấm lấy/giao của mỗi người bấm trong một ngày (giờ Việt Nam) theo thời điểm; lượt nối vào điểm đang mở khi CÙNG loại lượt, CÙNG xã/phường, CÙNG địa chỉ chuẩn hoá (bỏ dấu, hoa thường, dấu câu, khoảng trắng) và cách lượt trước không quá ngưỡng AppConfig Analytics.StopGapMinutes (mặc định 30 phút); khác một điều kiện là điểm mới. Địa chỉ trống hoặc không có xã thì mỗi lượt là một điểm. Không dùng toạ độ: toạ độ địa chỉ khách chỉ có ở ~6 % lượt (đo 2026-09-24).";

	/// <summary>Nhóm số vận đơn tại một điểm — cố định, không theo weight_bins: đây là số tự nhiên "một vận đơn/hai vận đơn/vài vận đơn/nhiều vận đơn". (2026-09-24)</summary>
	const string StopCountBinSql
		= "CASE WHEN f.ShipmentCount <= 1 THEN '1' WHEN f.ShipmentCount = 2 THEN '2' WHEN f.ShipmentCount <= 5 THEN '3-5' ELSE '5+' END";

	/// <summary>
	/// Labels in the order StopCountBinSql emits them. A count of 0 or 1 gives '1', 2 gives '2', 3
	/// to 5 give '3-5', and 6 or more give '5+'. This list is the dimension's Values and the CASE
	/// is its Sql, so both must change together.
	/// </summary>
	static readonly IReadOnlyList<string> StopCountBins = ["1", "2", "3-5", "5+"];

	/// <summary>Bảng fact nhiên liệu (GĐ D): một dòng một phiếu đổ dầu. (2026-09-26)</summary>
	public const string FuelFactTable = "analytics.FuelFact";

	/// <summary>Ngưỡng tải trọng đăng ký (kg) của chẩn đoán heavy_payload.</summary>
	public const decimal HeavyPayloadKg = 10_000m;

	/// <summary>HeavyPayloadKg dạng SQL.</summary>
	public const string HeavyPayloadKgSql = "10000";

	/// <summary>
	/// Worked through this rule: a 40 × 30 × 20 cm package weighing 3 kg has a volume weight of
	/// 24,000 ÷ 6,000 = 4 kg, so it counts as 4 kg, and two of them give 8 kg. Suppose no fix_price
	/// row covers 8 kg and the band's most expensive fix_price row ends at 5 kg. A range_step_price
	/// row with a 1 kg step then charges that row's price plus ⌈(8 − 5) ÷ 1⌉ = 3 steps. At a shared
	/// boundary, rows 2–5 kg and 5–10 kg both match 5 kg, and the 2–5 row is taken.
	/// </summary>
	public const string ListedPriceRule
		= "Chọn dải cự ly có cu_ly_tu_km < cự ly ≤ cu_ly_den_km. Cân tính cước của đơn = Σ các kiện, mỗi kiện max(cân thực, dài × rộng × cao (cm) ÷ 6.000) kg × số lượng. Dòng fix_price có can_tu_kg ≤ cân ≤ can_den_kg (hai đầu đều gồm; trùng biên thì lấy dòng có can_tu_kg nhỏ hơn) → cước = don_gia. Không có dòng fix_price khớp mà khớp dòng range_step_price → cước = gia_nen + ⌈(cân − moc_nen_kg) ÷ buoc_kg⌉ × don_gia (số bước không âm), với gia_nen = don_gia LỚN NHẤT trong các dòng fix_price của dải và moc_nen_kg = can_den_kg của dòng đó. Giá ĐÃ GỒM VAT (gom_vat); chưa VAT = cước ÷ (1 + thue_suat_vat), làm tròn sau cùng. Chưa gồm phụ phí khu vực xa, phí thu hộ, phụ phí lấy/giao gõ tay và giảm giá trên đơn.";

	/// <summary>
	/// Resolves a caller-supplied topic code to its topic, or returns null. For example, " trips "
	/// is trimmed to "trips", mapped through TopicAliases to "vehicles", and returns the vehicles
	/// topic. "Trips" matches neither an alias key nor any Code and returns null.
	/// </summary>
	public static AnalyticsTopic? FindTopic(string? code) {
		// Null, empty and whitespace-only input return null here, so neither lookup below ever
		// sees an empty key.
		if (string.IsNullOrWhiteSpace(code)) {
			return null;
		}

		// Trimming lets padded input match, while inner spaces are left as they are and make the
		// code unmatched.
		var key = code.Trim();
		// Only alias keys are rewritten, and a canonical code falls through unchanged. An alias
		// whose target is not any topic Code would make the next line return null.
		if (TopicAliases.TryGetValue(key, out var canonical)) {
			key = canonical;
		}

		// Returns the first topic with an exactly equal Code. The seven codes in BuildTopics are
		// distinct constants, so at most one can match.
		return Topics.FirstOrDefault(t => t.Code == key);
	}

	/// <summary>Mọi mã chủ đề được chấp nhận: mã chính và mã cũ. (2026-09-24, AN-17)</summary>
	public static IReadOnlyList<string> AcceptedTopicCodes()
		=> [.. Topics.Select(t => t.Code), .. TopicAliases.Keys];

	/// <summary>Tập mã chiều + chỉ tiêu + mục chưa có + trường ngày + mã phân bố của mọi chủ đề.</summary>
	public static IReadOnlySet<string> AllCodes() {
		// An ordinal set, so codes that differ only by case stay distinct. Codes repeated across
		// topics collapse to one entry: ngay, tuan and thang occur in every topic except Prices,
		// and so_van_don is a metric in three topics. The result therefore tells whether any topic
		// knows a code, not which topic owns it. Topic codes and diagnostic keys are not added,
		// and each call builds a new set.
		var codes = new HashSet<string>(StringComparer.Ordinal);
		foreach (var topic in Topics) {
			foreach (var d in topic.Dimensions) {
				codes.Add(d.Code);
			}

			foreach (var m in topic.Metrics) {
				codes.Add(m.Code);
			}

			foreach (var f in topic.Unavailable) {
				codes.Add(f.Code);
			}

			foreach (var field in topic.DateFields) {
				codes.Add(field.Code);
			}

			// A histogram contributes four names: its own code, its bin column code, and its
			// pair-count and item-count output codes. For the shipments histogram these are
			// van_don_cung_khach_cung_ngay, nhom_so_van_don, so_lan and so_van_don, and the last
			// is already present as a metric.
			foreach (var histogram in topic.Histograms) {
				codes.Add(histogram.Code);
				codes.Add(histogram.BinCode);
				codes.Add(histogram.PairCountCode);
				codes.Add(histogram.ItemCountCode);
			}
		}

		// Returned as IReadOnlySet, but the instance is the mutable HashSet built above and is new
		// on every call.
		return codes;
	}

	/// <summary>
	/// The order here fixes the order of Topics, and therefore of AcceptedTopicCodes and of the
	/// FindTopic search. Each factory returns a freshly built AnalyticsTopic.
	/// </summary>
	static IReadOnlyList<AnalyticsTopic> BuildTopics()
		=> [Shipments(), Stops(), Vehicles(), Prices(), Revenue(), Claims(), Hubs()];

	/// <summary>
	/// Builds the trang_thai CASE from every OrderStatus value. Each value becomes WHEN
	/// &lt;integer&gt; THEN '&lt;name in snake_case&gt;', and a stored value with no enum member
	/// falls through to SQL NULL because there is no ELSE. As a property it is rebuilt on each
	/// read. The dimension's Values come from Enum.GetNames through the same ToSnakeCase, so a new
	/// enum member extends both.
	/// </summary>
	static string StatusSql
		=> "CASE f.Status "
			+ string.Concat(
				Enum.GetValues<OrderStatus>()
					.Select(s => $"WHEN {(int)s} THEN '{McpJson.ToSnakeCase(s.ToString())}' "))
			+ "END";

	/// <summary>
	/// Topic over the shipment fact: one row per non-deleted order, cancelled orders included. The
	/// time dimensions keep {date_field} as their column, so they follow whichever of tao, lay or
	/// giao is chosen, with lay as the default. Office and sale-unit dimensions wrap ids in
	/// NULLIF(…, 0), so id 0 groups as null. Ward dimensions return a code only when LevelType is
	/// 2. DiagnosticJoins lists both agency joins because the branch counters read sa.BranchId and
	/// da.BranchId, and dropping either join would leave its alias unbound.
	/// </summary>
	static AnalyticsTopic Shipments()
		=> new() {
			Code = TopicShipments,
			Label = "Vận đơn: sản lượng, khối lượng, cước",
			Tool = "query_shipments",
			Stage = "GĐ B (2026-09-24)",
			Available = true,
			Source = ShipmentFactTable,
			FactTable = ShipmentFactTable,
			Note =
				$"1 dòng / vận đơn chưa xoá (KỂ CẢ đơn huỷ — lọc trang_thai để loại), nạp đêm (T−1). {DateNote} {VatNote} Tỉnh gửi/nhận quy về bộ 34 tỉnh mới kể cả với đơn trước 06/2026; xã/phường chỉ có với địa chỉ bộ 2 cấp. Khối lượng tính cước = Σ khối lượng tính cước từng kiện hệ thống đã lưu (max cân thực, thể tích ÷ 6.000). Số đủ từ mốc freshness.cover_from (lượt nạp lại 400 ngày) tới freshness.complete_to.",
			DateFields = [
				new AnalyticsDateField { Code = "tao", Label = "Ngày tạo đơn", Column = "CreatedDate" },
				new AnalyticsDateField { Code = "lay", Label = "Ngày lấy hàng (mặc định)", Column = "PickupDate" },
				new AnalyticsDateField { Code = "giao", Label = "Ngày giao thành công", Column = "DeliveryDate" },
			],
			DefaultDateField = "lay",
			DefaultMetrics = ["so_van_don", "so_kien", "tong_kg_tinh_cuoc", "tong_cuoc_thuc_chua_vat"],
			Dimensions = [
				TimeDim(
					"ngay", "Ngày", "date", "2026-08-15",
					"{date_field}",
					"CONVERT(char(10), {date}, 23)"),
				TimeDim(
					"tuan", "Tuần ISO", "week", "2026-W33",
					"{date_field}",
					IsoWeekSql),
				TimeDim(
					"thang", "Tháng", "month", "2026-08",
					"{date_field}",
					"CONVERT(char(7), {date}, 23)"),
				new AnalyticsDimension {
					Code = "chi_nhanh_gui", Label = "Chi nhánh gửi", Type = "int",
					Column = "SourceAgencyId → DimAgency.BranchId", Sql = "sa.BranchId", Join = AnalyticsJoin.SourceAgency,
					Lookup = "chi_nhanh", Example = "28",
					Note = "Chi nhánh quản lý bưu cục gửi (buu_cuc_gui). " + AgencyNote,
				},
				new AnalyticsDimension {
					Code = "chi_nhanh_nhan", Label = "Chi nhánh nhận", Type = "int",
					Column = "DestAgencyId → DimAgency.BranchId", Sql = "da.BranchId", Join = AnalyticsJoin.DestAgency,
					Lookup = "chi_nhanh", Example = "28",
					Note = "Chi nhánh quản lý bưu cục nhận (buu_cuc_nhan). " + AgencyNote,
				},
				new AnalyticsDimension {
					Code = "buu_cuc_gui", Label = "Bưu cục gửi", Type = "int", Column = "SourceAgencyId",
					Sql = "NULLIF(f.SourceAgencyId, 0)", Lookup = "chi_nhanh", Example = "31",
					Note = SourceAgencyNote,
				},
				new AnalyticsDimension {
					Code = "buu_cuc_nhan", Label = "Bưu cục nhận", Type = "int", Column = "DestAgencyId",
					Sql = "NULLIF(f.DestAgencyId, 0)", Lookup = "chi_nhanh", Example = "31",
					Note = DestAgencyNote,
				},
				new AnalyticsDimension {
					Code = "don_vi_sale", Label = "Đơn vị của sale (doanh số)", Type = "int",
					Column = "SaleAgencyId", Sql = "NULLIF(f.SaleAgencyId, 0)", Lookup = "chi_nhanh",
					Example = "28",
					IsPersonCode = true,
					Note = "Order.SaleAgencyId — đơn vị ghi DOANH SỐ lúc tạo đơn, KHÔNG phải vận hành: HQ (Id 28) chiếm ~80 % đơn. Cùng cách nhóm với báo cáo KPI doanh thu bưu cục; nhóm vận hành thì dùng buu_cuc_gui / chi_nhanh_gui. " + SaleAgencyPersonNote,
				},
				new AnalyticsDimension {
					Code = "tinh_gui", Label = "Tỉnh gửi", Type = "string", Column = "SenderProvinceCode",
					Sql = "f.SenderProvinceCode", Lookup = "tinh", Example = "01",
					Note = "Mã tỉnh bộ 34 tỉnh mới. Địa chỉ bộ 3 cấp cũ được quy về tỉnh mới chứa nó (mã cũ còn tồn tại giữ nguyên; 29 mã cũ đã biến mất tra theo Nghị quyết 202/2025/QH15 — AN-15).",
				},
				new AnalyticsDimension {
					Code = "tinh_nhan", Label = "Tỉnh nhận", Type = "string", Column = "ReceiverProvinceCode",
					Sql = "f.ReceiverProvinceCode", Lookup = "tinh", Example = "79",
					Note = "Như tinh_gui.",
				},
				new AnalyticsDimension {
					Code = "xa_phuong_gui", Label = "Xã/phường gửi", Type = "string",
					Column = "SenderWardCode (chỉ bộ 2 cấp)",
					Sql = "CASE WHEN f.SenderLevelType = 2 THEN f.SenderWardCode END",
					Lookup = "xa_phuong", Example = "00004", Status = AnalyticsFieldStatus.Partial,
					Note = "Mã xã/phường bộ 2 cấp (mới). Địa chỉ còn trỏ bộ 3 cấp cũ (đơn trước 06/2026) chưa ánh xạ xã → null, kết quả kèm cảnh báo số đơn đó (AN-5, câu hỏi Q5); cần 12 tháng theo địa bàn thì nhóm theo tinh_gui.",
				},
				new AnalyticsDimension {
					Code = "xa_phuong_nhan", Label = "Xã/phường nhận", Type = "string",
					Column = "ReceiverWardCode (chỉ bộ 2 cấp)",
					Sql = "CASE WHEN f.ReceiverLevelType = 2 THEN f.ReceiverWardCode END",
					Lookup = "xa_phuong", Example = "26734", Status = AnalyticsFieldStatus.Partial,
					Note = "Như xa_phuong_gui.",
				},
				new AnalyticsDimension {
					Code = "noi_tinh", Label = "Nội tỉnh", Type = "bool", Column = "IsIntraProvince",
					Sql = "f.IsIntraProvince", Example = "true",
					Note = "Tỉnh gửi trùng tỉnh nhận, so trên mã tỉnh MỚI (sau quy đổi). Null khi thiếu một trong hai tỉnh.",
				},
				new AnalyticsDimension {
					Code = "bac_can", Label = "Mức cân (theo kg tính cước)", Type = "bin",
					Column = "ChargeWeightKg", Values = DefaultWeightBinLabels, Example = "10-25",
					Note =
						"Mốc mặc định ≤ 5; 5–10; 10–25; 25–50; 50–100; 100–300; 300–1.000; > 1.000 kg (cận trên gồm). Truyền weight_bins để dùng mốc khác.",
				},
				new AnalyticsDimension {
					Code = "loai_khach", Label = "Loại khách", Type = "enum", Column = "CustomerType",
					Sql = "f.CustomerType", Values = ["hop_dong", "le"], Example = "hop_dong",
					Status = AnalyticsFieldStatus.Estimated,
					Note =
						"PROXY: hop_dong = khách có bảng giá riêng (Customer.UseCustomPriceList) tại lúc nạp; hệ thống không có entity hợp đồng.",
				},
				new AnalyticsDimension {
					Code = "kenh_ban", Label = "Kênh bán", Type = "enum", Column = "SalesChannel",
					Sql = "f.SalesChannel", Values = ["buu_cuc", "app_khach", "web_khach", "khong_ro"],
					Example = "buu_cuc",
					Note =
						"Suy từ nguồn tạo đơn (OrderTrack Add.ActionSource). Tổng đài KHÔNG tách được, nằm trong buu_cuc (AN-6).",
				},
				new AnalyticsDimension {
					Code = "nhan_vien_kd_ma", Label = "Nhân viên kinh doanh (mã)", Type = "hashed_code",
					Column = "SaleUserCode", Sql = "f.SaleUserCode", IsPersonCode = true,
					Example = "NV-K7QX2M4A",
					Note = $"Order.SaleId dưới dạng mã NV-…; null khi đơn không gắn sale. {HashNote} {PersonCodeNote}",
				},
				new AnalyticsDimension {
					Code = "khach_ma", Label = "Khách gửi (mã)", Type = "hashed_code", Column = "CustomerCode",
					Sql = "f.CustomerCode", IsPersonCode = true, Example = "KH-3HT7ZPQA",
					Note = $"Order.CustomerId dưới dạng mã KH-…. {HashNote} {PersonCodeNote}",
				},
				new AnalyticsDimension {
					Code = "khu_vuc_xa", Label = "Khu vực xa", Type = "bool",
					Column = "SenderIsRemote OR ReceiverIsRemote",
					Sql = "CAST(CASE WHEN f.SenderIsRemote = 1 OR f.ReceiverIsRemote = 1 THEN 1 ELSE 0 END AS bit)",
					Example = "false",
					Note = "Điểm gửi HOẶC điểm nhận thuộc xã/phường có phụ phí khu vực xa (Location.Surcharge > 0) tại lúc nạp.",
				},
				new AnalyticsDimension {
					Code = "co_thu_ho", Label = "Có thu hộ", Type = "bool", Column = "CodAmount > 0",
					Sql = "CAST(CASE WHEN f.CodAmount > 0 THEN 1 ELSE 0 END AS bit)", Example = "true",
					Note = "OrderFin.CollectAmount > 0.",
				},
				new AnalyticsDimension {
					Code = "loai_hang", Label = "Loại hàng", Type = "int", Column = "GoodsCategoryId",
					Sql = "f.GoodsCategoryId", Lookup = "loai_hang", Example = "12",
					Note =
						"Loại hàng của kiện nặng nhất (OrderPackage.GoodsCategoryId), không có thì Order.GoodsCategoryId; null = đơn không phân loại. Đơn có kiện thuộc nhiều loại hàng vẫn tính một lần theo kiện nặng nhất.",
				},
				new AnalyticsDimension {
					Code = "trang_thai", Label = "Trạng thái đơn", Type = "enum", Column = "Status",
					Sql = StatusSql,
					Example = "delivered",
					Values = Enum.GetNames<OrderStatus>().Select(McpJson.ToSnakeCase).ToList(),
					Note =
						"OrderOps.Status tại lúc nạp, viết snake_case (delivered = 55 đã giao, returned = 63 đã trả về, cancelled = 8 huỷ…).",
				},
			],
			Metrics = [
				new AnalyticsMetric {
					// Each metric Sql is an aggregate over the grouped rows. Averages and ratios
					// divide by NULLIF(…, 0), so a zero divisor yields null rather than an error.
					// Money sums are cast to decimal(19,0) before dividing so fractions survive
					// until ROUND: orders of 100 and 101 average 100.5 and round to 101.
					// ty_le_giam_gia_bq is weighted by money, so actual 900 against list 1,000
					// gives 0.1000. The remote-surcharge sum is returned only when COUNT(column)
					// equals COUNT(*); one null among ten rows nulls the whole group. The p50 and
					// p90 entries carry Percentile and PercentileColumn instead of Sql.
					Code = "so_van_don",
					Label = "Số vận đơn",
					Unit = "van_don",
					Definition = "Số vận đơn chưa xoá có ngày date_field nằm trong kỳ.",
					Formula = "COUNT(*)",
					Sql = "COUNT(*)",
				},
				new AnalyticsMetric {
					Code = "so_kien", Label = "Số kiện", Unit = "kien",
					Definition = "Tổng số kiện của các vận đơn.",
					Formula = "SUM(PackageCount), PackageCount = Σ OrderPackage.Quantity",
					Sql = "SUM(CAST(PackageCount AS bigint))",
				},
				new AnalyticsMetric {
					Code = "tong_kg_thuc", Label = "Tổng khối lượng cân thực", Unit = "kg",
					Definition = "Tổng khối lượng cân thực của các kiện, quy về kg.",
					Formula = "SUM(ActualWeightKg), ActualWeightKg = Σ (OrderPackage.Weight × Quantity) (gram) ÷ 1.000",
					Sql = "SUM(ActualWeightKg)",
				},
				new AnalyticsMetric {
					Code = "tong_kg_tinh_cuoc", Label = "Tổng khối lượng tính cước", Unit = "kg",
					Definition = "Tổng khối lượng tính cước (lớn hơn giữa cân thực và quy đổi thể tích ÷ 6.000).",
					Formula =
						"SUM(ChargeWeightKg), ChargeWeightKg = Σ OrderPackage.SubTotalWeight (gram) ÷ 1.000 — cân tính cước từng kiện hệ thống đã lưu",
					Sql = "SUM(ChargeWeightKg)",
				},
				new AnalyticsMetric {
					Code = "kg_tinh_cuoc_bq", Label = "Kg tính cước bình quân / vận đơn", Unit = "kg",
					Definition = "Khối lượng tính cước bình quân một vận đơn.",
					Formula = "SUM(ChargeWeightKg) ÷ COUNT(*)",
					Sql = "CAST(SUM(ChargeWeightKg) / NULLIF(COUNT(*), 0) AS decimal(18,3))",
				},
				new AnalyticsMetric {
					Code = "kg_tinh_cuoc_p50", Label = "Kg tính cước trung vị", Unit = "kg",
					Definition = "Trung vị khối lượng tính cước trong nhóm.",
					Formula = "PERCENTILE_CONT(0.5) trên ChargeWeightKg", Percentile = 0.5m,
					PercentileColumn = "ChargeWeightKg",
				},
				new AnalyticsMetric {
					Code = "kg_tinh_cuoc_p90", Label = "Kg tính cước phân vị 90", Unit = "kg",
					Definition = "90 % vận đơn trong nhóm có khối lượng tính cước không vượt số này.",
					Formula = "PERCENTILE_CONT(0.9) trên ChargeWeightKg", Percentile = 0.9m,
					PercentileColumn = "ChargeWeightKg",
				},
				new AnalyticsMetric {
					Code = "tong_cuoc_niem_yet_chua_vat", Label = "Tổng cước niêm yết chưa VAT (v1)",
					Unit = "dong", Status = AnalyticsFieldStatus.Estimated,
					Definition =
						"Niêm yết v1 = cước trước giảm giá TRÊN ĐƠN, chưa VAT, chưa gồm thu hộ/bảo hiểm/hoàn. Đúng với khách lẻ; với khách có bảng giá riêng nó THIẾU phần chênh giữa bảng riêng và bảng công khai (AN-1).",
					Formula = "SUM(ListFreightExVat), ListFreightExVat = ActualFreightExVat + Discount ÷ (1 + VatRate)",
					Sql = "SUM(ListFreightExVat)",
				},
				new AnalyticsMetric {
					Code = "tong_cuoc_thuc_chua_vat", Label = "Tổng cước thực chưa VAT", Unit = "dong",
					Definition =
						"Cước thực thu chưa VAT: cước tuyến + phí theo loại hàng + phụ phí lấy/giao − giảm giá; chưa gồm thu hộ, phí thu hộ, bảo hiểm, phí hoàn.",
					Formula =
						"SUM(ActualFreightExVat), ActualFreightExVat = (Fee + GoodsAttributeFee + PickupSubFee + DeliverySubFee − Discount) ÷ (1 + VatRate)",
					Note =
						"VatRate của đơn = VatFee ÷ TotalFeeBeforeVat khi hợp lệ (0 < tỷ lệ ≤ 20 %), ngược lại 8 % (FeeConfig VatRate). Khi VAT lấy từ đơn, cộng với phí thu hộ, bảo hiểm, hoàn (chưa VAT) thì bằng đúng OrderFin.TotalFeeBeforeVat. Gồm cả tiền của đơn huỷ nếu không lọc trang_thai.",
					Sql = "SUM(ActualFreightExVat)",
				},
				new AnalyticsMetric {
					Code = "cuoc_thuc_bq_chua_vat", Label = "Cước thực bình quân / vận đơn chưa VAT",
					Unit = "dong", Definition = "Cước thực chưa VAT bình quân một vận đơn.",
					Formula = "SUM(ActualFreightExVat) ÷ COUNT(*)",
					Sql = "CAST(ROUND(SUM(CAST(ActualFreightExVat AS decimal(19,0))) / NULLIF(COUNT(*), 0), 0) AS bigint)",
				},
				new AnalyticsMetric {
					Code = "ty_le_giam_gia_bq", Label = "Tỷ lệ giảm giá bình quân", Unit = "ty_le",
					Status = AnalyticsFieldStatus.Estimated,
					Definition =
						"1 − tổng thực ÷ tổng niêm yết v1 của cả nhóm (KHÔNG phải trung bình tỷ lệ từng đơn).",
					Formula = "1 − SUM(ActualFreightExVat) ÷ SUM(ListFreightExVat)",
					Sql =
						"CAST(1 - SUM(CAST(ActualFreightExVat AS decimal(19,0))) / NULLIF(SUM(CAST(ListFreightExVat AS decimal(19,0))), 0) AS decimal(18,4))",
				},
				new AnalyticsMetric {
					Code = "tong_thu_ho", Label = "Tổng tiền thu hộ", Unit = "dong",
					Definition =
						"Tổng tiền thu hộ (COD) của khách — không phải doanh thu, không có VAT.",
					Formula = "SUM(CodAmount), CodAmount = OrderFin.CollectAmount",
					Sql = "SUM(CodAmount)",
				},
				new AnalyticsMetric {
					Code = "tong_phu_phi_khu_vuc_xa", Label = "Tổng phụ phí khu vực xa chưa VAT", Unit = "dong",
					Status = AnalyticsFieldStatus.Partial,
					Definition =
						"Phụ phí khu vực xa đã tính trên đơn. Chỉ tách được với đơn có dòng phí chi tiết (OrderFeeLine); nhóm nào còn đơn không có dòng phí thì trả null kèm cảnh báo vì phụ phí bị gộp vào phí lấy/giao. Đo 2026-09-24: CHƯA đơn nào có dòng phí (đường tạo đơn chưa lưu — nợ N17 của phân hệ tính cước) nên hiện luôn null.",
					Formula =
						"SUM(RemoteSurchargeExVat), RemoteSurchargeExVat = Σ OrderFeeLine(PickupSurcharge, DeliverySurcharge) ÷ (1 + VatRate)",
					Sql =
						"CASE WHEN COUNT(RemoteSurchargeExVat) = COUNT(*) THEN SUM(RemoteSurchargeExVat) END",
				},
				new AnalyticsMetric {
					Code = "so_khach_gui", Label = "Số khách gửi", Unit = "khach",
					Definition = "Số khách khác nhau có vận đơn trong nhóm.",
					Formula = "COUNT(DISTINCT CustomerCode)", Sql = "COUNT(DISTINCT CustomerCode)",
				},
				new AnalyticsMetric {
					Code = "so_van_don_hoan", Label = "Số vận đơn hoàn", Unit = "van_don",
					Definition = "Số vận đơn đã hoàn về người gửi (trạng thái returned).",
					Formula = "COUNT(*) WHERE IsReturned (Status = returned 63)",
					Sql = "SUM(CASE WHEN IsReturned = 1 THEN 1 ELSE 0 END)",
				},
			],
			Histograms = [
				new AnalyticsHistogram {
					// Reading UpperInclusive as each bin's inclusive top and null as no top: a
					// customer with 7 orders on one day falls in 6-10, and one with 11 falls in
					// 10+. KeySql falls back to '#' plus OrderId when CustomerCode is null. Each
					// unassigned order therefore forms its own pair and lands in bin 1, instead of
					// all of a day's unassigned orders merging into one large pair. By the
					// definition, so_van_don summed over all bins equals the topic's so_van_don
					// for the same period and filters.
					Code = HistogramOrdersPerCustomerDay,
					Label = "Phân bố số vận đơn một khách gửi trong một ngày",
					Definition =
						"Mỗi cặp (khách, ngày theo date_field) đếm số vận đơn rồi xếp vào nhóm 1, 2, 3-5, 6-10, 10+ (trên 10). so_lan = số cặp khách–ngày của nhóm; so_van_don = tổng vận đơn của các cặp đó — tổng mọi nhóm bằng so_van_don của cùng kỳ và bộ lọc. Ước lượng đầu tiên cho vận đơn mỗi điểm dừng khi chưa có query_stops.",
					BinCode = "nhom_so_van_don",
					Bins = [
						new AnalyticsHistogramBin { Label = "1", UpperInclusive = 1 },
						new AnalyticsHistogramBin { Label = "2", UpperInclusive = 2 },
						new AnalyticsHistogramBin { Label = "3-5", UpperInclusive = 5 },
						new AnalyticsHistogramBin { Label = "6-10", UpperInclusive = 10 },
						new AnalyticsHistogramBin { Label = "10+", UpperInclusive = null },
					],
					PairCountCode = "so_lan",
					ItemCountCode = "so_van_don",
					KeySql = "COALESCE(CustomerCode, CONCAT(N'#', OrderId))",
					Note =
						"Không trả mã khách — chỉ phân bố, nên chạy được cả khi Analytics.ExposePersonCodes tắt.",
				},
			],
			Diagnostics = new Dictionary<string, string>(StringComparer.Ordinal) {
				["rows"] = "COUNT(*)",
				["sender_level3"] = "SUM(CASE WHEN f.SenderLevelType = 3 THEN 1 ELSE 0 END)",
				["receiver_level3"] = "SUM(CASE WHEN f.ReceiverLevelType = 3 THEN 1 ELSE 0 END)",
				["no_fee_lines"] = "SUM(CASE WHEN f.HasFeeLines = 0 THEN 1 ELSE 0 END)",
				["cancelled"] = "SUM(CASE WHEN f.IsCancelled = 1 THEN 1 ELSE 0 END)",
				["source_actor"] = "SUM(CASE WHEN f.SourceAgencyBasis = 2 THEN 1 ELSE 0 END)",
				["source_none"] = "SUM(CASE WHEN f.SourceAgencyBasis = 0 THEN 1 ELSE 0 END)",
				["dest_actor"] = "SUM(CASE WHEN f.DestAgencyBasis = 2 THEN 1 ELSE 0 END)",
				["dest_none"] = "SUM(CASE WHEN f.DestAgencyBasis = 0 THEN 1 ELSE 0 END)",
				["source_no_branch"]
					= "SUM(CASE WHEN f.SourceAgencyId > 0 AND sa.BranchId IS NULL THEN 1 ELSE 0 END)",
				["dest_no_branch"]
					= "SUM(CASE WHEN f.DestAgencyId > 0 AND da.BranchId IS NULL THEN 1 ELSE 0 END)",
			},
			DiagnosticJoins = [AnalyticsJoin.SourceAgency, AnalyticsJoin.DestAgency],
			Unavailable = [
				new AnalyticsUnavailableField {
					// Unavailable entries publish codes that have no SQL, each with a Kind, a
					// reason and usually a Debt reference; AllCodes still counts them as known
					// codes. The Kind strings used in this file are chieu, chi_tieu, bang and
					// tham_so. In the Diagnostics above, the two *_level3 counters count rows
					// whose ward dimension is null because LevelType is 3. source_no_branch counts
					// rows with a known office (id > 0) whose joined BranchId is null.
					Code = "hinh_thuc_lay", Kind = "chieu", Debt = "AN-4",
					Reason = "Đơn không có cờ 'khách tự mang đến' — không phân biệt được tận nơi và tự mang đến.",
				},
				new AnalyticsUnavailableField {
					Code = "hinh_thuc_giao", Kind = "chieu", Debt = "AN-4",
					Reason = "Đơn không có cờ 'khách tự đến lấy'.",
				},
				new AnalyticsUnavailableField {
					Code = "dai_cu_ly", Kind = "chieu", Debt = "AN-13",
					Reason =
						"Đơn không lưu dải cự ly giá (Route chọn lúc báo giá, không ghi vào đơn). Nguồn duy nhất là dòng phí RouteFee (Basis ghi nguyên tên tuyến) nhưng đo 2026-09-24 bảng OrderFeeLine còn rỗng — đường tạo đơn chưa lưu dòng phí (nợ N17).",
				},
			],
		};

	/// <summary>
	/// Uses the same fact table and date fields as Shipments, but RowFilterSql drops cancelled
	/// orders. PairKeyColumns and PairValueSql define one value per customer: each row contributes
	/// ActualFreightExVat under its CustomerCode. Rows without a customer contribute null and add
	/// nothing to any ranked total. Only the SourceAgency join is declared, because every branch
	/// reference in this topic is sa.BranchId.
	/// </summary>
	static AnalyticsTopic Revenue()
		=> new() {
			Code = TopicRevenue,
			Label = "Doanh thu cước và giảm giá theo nhóm",
			Tool = "query_revenue",
			Stage = "GĐ E (2026-09-26)",
			Available = true,
			Source = ShipmentFactTable,
			FactTable = ShipmentFactTable,
			RowFilterSql = "f.IsCancelled = 0",
			Note =
				$"Cùng bảng fact vận đơn với query_shipments nhưng BỎ ĐƠN HUỶ (doanh thu chỉ tính đơn chạy thật, như báo cáo KPI doanh thu bưu cục). {VatNote} Doanh thu cước = cước thực chưa VAT (cước tuyến + phí loại hàng + phụ phí lấy/giao − giảm giá), chưa gồm thu hộ, phí thu hộ, bảo hiểm, hoàn. Niêm yết v1 = trước giảm giá TRÊN ĐƠN, chưa tính phần chênh bảng giá riêng của khách hợp đồng (AN-1). {DateNote} Số đủ từ mốc freshness.cover_from tới freshness.complete_to.",
			DateFields = [
				new AnalyticsDateField { Code = "tao", Label = "Ngày tạo đơn", Column = "CreatedDate" },
				new AnalyticsDateField { Code = "lay", Label = "Ngày lấy hàng (mặc định)", Column = "PickupDate" },
				new AnalyticsDateField { Code = "giao", Label = "Ngày giao thành công", Column = "DeliveryDate" },
			],
			DefaultDateField = "lay",
			DefaultMetrics = [
				"doanh_thu_cuoc_chua_vat", "doanh_thu_niem_yet_tuong_ung", "ty_le_giam_bq", "so_khach",
			],
			PairKeyColumns = ["CustomerCode"],
			PairValueSql = "CASE WHEN CustomerCode IS NOT NULL THEN ActualFreightExVat END",
			Dimensions = [
				TimeDim(
					"ngay", "Ngày", "date", "2026-08-15",
					"{date_field}",
					"CONVERT(char(10), {date}, 23)"),
				TimeDim(
					"tuan", "Tuần ISO", "week", "2026-W33",
					"{date_field}",
					IsoWeekSql),
				TimeDim(
					"thang", "Tháng", "month", "2026-08",
					"{date_field}",
					"CONVERT(char(7), {date}, 23)"),
				new AnalyticsDimension {
					Code = "chi_nhanh", Label = "Chi nhánh (của bưu cục gửi)", Type = "int",
					Column = "SourceAgencyId → DimAgency.BranchId", Sql = "sa.BranchId", Join = AnalyticsJoin.SourceAgency,
					Lookup = "chi_nhanh", Example = "28",
					Note =
						"Chi nhánh quản lý bưu cục gửi (buu_cuc) — cùng số với chi_nhanh_gui của query_shipments; null khi bưu cục không xác định hoặc không thuộc chi nhánh nào (AN-16). " + RevenueAgencyNote,
				},
				new AnalyticsDimension {
					Code = "buu_cuc", Label = "Bưu cục gửi", Type = "int", Column = "SourceAgencyId",
					Sql = "NULLIF(f.SourceAgencyId, 0)", Lookup = "chi_nhanh", Example = "31",
					Note = RevenueAgencyNote,
				},
				new AnalyticsDimension {
					Code = "don_vi_sale", Label = "Đơn vị của sale (doanh số)", Type = "int",
					Column = "SaleAgencyId", Sql = "NULLIF(f.SaleAgencyId, 0)", Lookup = "chi_nhanh",
					Example = "28",
					IsPersonCode = true,
					Note = "Order.SaleAgencyId — đơn vị ghi DOANH SỐ lúc tạo đơn (HQ Id 28 chiếm ~80 % đơn), cùng cách nhóm với báo cáo KPI doanh thu bưu cục. " + SaleAgencyPersonNote,
				},
				new AnalyticsDimension {
					Code = "loai_khach", Label = "Loại khách", Type = "enum", Column = "CustomerType",
					Sql = "f.CustomerType", Values = ["hop_dong", "le"], Example = "hop_dong",
					Status = AnalyticsFieldStatus.Estimated,
					Note =
						"PROXY: hop_dong = khách có bảng giá riêng (Customer.UseCustomPriceList) tại lúc nạp; hệ thống không có entity hợp đồng.",
				},
				new AnalyticsDimension {
					Code = "nhom_giam_gia", Label = "Nhóm giảm giá của đơn", Type = "bin",
					Column = "DiscountBand (OrderFin.Discount ÷ (Fee + GoodsAttributeFee + PickupSubFee + DeliverySubFee))",
					Sql = "f.DiscountBand", Values = AnalyticsDiscountBands.All, Example = "0-10",
					Note =
						"Tỷ lệ giảm TRÊN TỪNG ĐƠN = tiền giảm ÷ cước trước giảm (niêm yết v1), xếp trên số GỐC gồm VAT (tỷ lệ không đổi khi bóc VAT, không lệch làm tròn), cận trên gồm: 0 = không giảm; 0-10 = giảm tới 10 %; 10-20 = trên 10 % tới 20 %; 20+ = trên 20 %. Null = đơn có cước trước giảm ≤ 0. Niêm yết v1 chưa gồm phần chênh bảng giá riêng (AN-1) nên khách hợp đồng có thể rơi vào nhóm 0 dù giá đã thấp hơn công khai.",
				},
				new AnalyticsDimension {
					Code = "kenh_ban", Label = "Kênh bán", Type = "enum", Column = "SalesChannel",
					Sql = "f.SalesChannel", Values = ["buu_cuc", "app_khach", "web_khach", "khong_ro"],
					Example = "buu_cuc",
					Note =
						"Suy từ nguồn tạo đơn (OrderTrack Add.ActionSource). Tổng đài KHÔNG tách được, nằm trong buu_cuc (AN-6).",
				},
				new AnalyticsDimension {
					Code = "nhan_vien_kd_ma", Label = "Nhân viên kinh doanh (mã)", Type = "hashed_code",
					Column = "SaleUserCode", Sql = "f.SaleUserCode", IsPersonCode = true,
					Example = "NV-K7QX2M4A",
					Note = $"Order.SaleId dưới dạng mã NV-…; null khi đơn không gắn sale. Doanh số theo mã là đầu vào hoa hồng của một người — chỉ tổng hợp theo mã, không tên. {HashNote} {PersonCodeNote}",
				},
			],
			Metrics = [
				new AnalyticsMetric {
					// The top-10 share uses [prk] as a customer's rank and [pv] as that customer's
					// summed value within the group, as the PerPair and RanksPairs flags indicate.
					// Example group: customers worth 500, 300 and 100, plus 100 from orders with
					// no customer. The numerator keeps the three ranked customers (900), the
					// denominator sums ActualFreightExVat over all rows (1,000), and the result is
					// 0.9000. The 10 in the fragment and in the code name is the same count as
					// TopCustomers. tien_giam_gia_chua_vat sums DiscountExVat directly rather than
					// subtracting the other two sums.
					Code = "doanh_thu_cuoc_chua_vat", Label = "Doanh thu cước chưa VAT", Unit = "dong",
					Definition =
						"Cước thực thu chưa VAT của các đơn không huỷ: cước tuyến + phí theo loại hàng + phụ phí lấy/giao − giảm giá; chưa gồm thu hộ, phí thu hộ, bảo hiểm, phí hoàn. Cùng số với tong_cuoc_thuc_chua_vat của query_shipments khi lọc bỏ đơn huỷ.",
					Formula = "SUM(ActualFreightExVat) WHERE NOT IsCancelled",
					Sql = "SUM(ActualFreightExVat)",
				},
				new AnalyticsMetric {
					Code = "doanh_thu_niem_yet_tuong_ung", Label = "Doanh thu niêm yết tương ứng chưa VAT (v1)",
					Unit = "dong", Status = AnalyticsFieldStatus.Estimated,
					Definition =
						"Cước của cùng các đơn TRƯỚC giảm giá trên đơn, chưa VAT (niêm yết v1). Đúng với khách lẻ; với khách có bảng giá riêng nó THIẾU phần chênh giữa bảng riêng và bảng công khai (AN-1).",
					Formula = "SUM(ListFreightExVat), ListFreightExVat = ActualFreightExVat + Discount ÷ (1 + VatRate)",
					Sql = "SUM(ListFreightExVat)",
				},
				new AnalyticsMetric {
					Code = "tien_giam_gia_chua_vat", Label = "Tiền giảm giá trên đơn chưa VAT", Unit = "dong",
					Definition =
						"Tổng tiền giảm giá ghi trên đơn, chưa VAT = doanh_thu_niem_yet_tuong_ung − doanh_thu_cuoc_chua_vat.",
					Formula = "SUM(DiscountExVat), DiscountExVat = OrderFin.Discount ÷ (1 + VatRate)",
					Sql = "SUM(DiscountExVat)",
				},
				new AnalyticsMetric {
					Code = "ty_le_giam_bq", Label = "Tỷ lệ giảm bình quân", Unit = "ty_le",
					Status = AnalyticsFieldStatus.Estimated,
					Definition =
						"1 − doanh thu thực ÷ doanh thu niêm yết v1 của cả nhóm (bình quân gia quyền theo tiền, KHÔNG phải trung bình tỷ lệ từng đơn).",
					Formula = "1 − SUM(ActualFreightExVat) ÷ SUM(ListFreightExVat)",
					Sql =
						"CAST(1 - SUM(CAST(ActualFreightExVat AS decimal(19,0))) / NULLIF(SUM(CAST(ListFreightExVat AS decimal(19,0))), 0) AS decimal(18,4))",
				},
				new AnalyticsMetric {
					Code = "so_van_don", Label = "Số vận đơn", Unit = "van_don",
					Definition = "Số vận đơn không huỷ có ngày date_field nằm trong kỳ.",
					Formula = "COUNT(*) WHERE NOT IsCancelled",
					Sql = "COUNT(*)",
				},
				new AnalyticsMetric {
					Code = "so_khach", Label = "Số khách", Unit = "khach",
					Definition = "Số khách khác nhau có đơn (không huỷ) trong nhóm.",
					Formula = "COUNT(DISTINCT CustomerCode)", Sql = "COUNT(DISTINCT CustomerCode)",
				},
				new AnalyticsMetric {
					Code = "so_khach_hop_dong", Label = "Số khách hợp đồng", Unit = "khach",
					Status = AnalyticsFieldStatus.Estimated,
					Definition =
						"Số khách khác nhau có đơn trong nhóm mà có bảng giá riêng (proxy khách hợp đồng — loai_khach = hop_dong).",
					Formula = "COUNT(DISTINCT CustomerCode) WHERE CustomerType = 'hop_dong'",
					Sql = "COUNT(DISTINCT CASE WHEN CustomerType = 'hop_dong' THEN CustomerCode END)",
				},
				new AnalyticsMetric {
					Code = "ty_trong_doanh_thu_10_khach_lon_nhat", Label = "Tỷ trọng doanh thu của 10 khách lớn nhất",
					Unit = "ty_le",
					Definition =
						"Gộp doanh thu cước chưa VAT theo khách TRONG từng nhóm, lấy 10 khách lớn nhất (khách có doanh thu dương), chia cho doanh_thu_cuoc_chua_vat của nhóm. Nhóm có ≤ 10 khách thì bằng 1 (trừ khi có khách doanh thu âm hoặc đơn không gắn khách — đơn không gắn khách không xếp hạng nhưng vẫn ở mẫu số). Không trả mã khách nên chạy được cả khi công tắc mã người tắt.",
					Formula =
						"Σ 10 giá trị lớn nhất của SUM(ActualFreightExVat) theo CustomerCode ÷ SUM(ActualFreightExVat)",
					Sql =
						"CAST(SUM(CASE WHEN [prk] <= 10 THEN CAST([pv] AS decimal(19,0)) END) / NULLIF(SUM(CAST(ActualFreightExVat AS decimal(19,0))), 0) AS decimal(18,4))",
					PerPair = true,
					RanksPairs = true,
				},
			],
			Diagnostics = new Dictionary<string, string>(StringComparer.Ordinal) {
				["rows"] = "COUNT(*)",
				["no_discount_band"] = "SUM(CASE WHEN f.DiscountBand IS NULL THEN 1 ELSE 0 END)",
				["discount_over_list"] = "SUM(CASE WHEN f.ActualFreightExVat < 0 THEN 1 ELSE 0 END)",
				["source_actor"] = "SUM(CASE WHEN f.SourceAgencyBasis = 2 THEN 1 ELSE 0 END)",
				["source_none"] = "SUM(CASE WHEN f.SourceAgencyBasis = 0 THEN 1 ELSE 0 END)",
				["source_no_branch"]
					= "SUM(CASE WHEN f.SourceAgencyId > 0 AND sa.BranchId IS NULL THEN 1 ELSE 0 END)",
			},
			DiagnosticJoins = [AnalyticsJoin.SourceAgency],
			Unavailable = [
				new AnalyticsUnavailableField {
					// Per the nhom_giam_gia note, a 100,000 pre-discount charge with a 15,000
					// discount is 15 % and falls in 10-20, while exactly 10 % stays in 0-10
					// because upper bounds are inclusive. In the Diagnostics above,
					// no_discount_band counts rows with a null band, which the note ties to a
					// pre-discount charge ≤ 0. discount_over_list counts rows whose actual ex-VAT
					// freight is negative. Those rows lower both the revenue sum and the top-10
					// denominator.
					Code = "hoa_hong_tinh_chua_vat", Kind = "chi_tieu", Debt = "AN-12",
					Reason =
						"Hoa hồng sale tính ở phân hệ KPI (bậc hoa hồng theo kỳ), không lưu theo đơn — cần nối engine KPI vào số liệu.",
				},
			],
		};

	/// <summary>Mã của loại khiếu nại (cột ComplaintType). (2026-09-26)</summary>
	public static IReadOnlyDictionary<ComplaintType, string> ComplaintTypeCodes => new Dictionary<ComplaintType, string> {
		[ComplaintType.DamagedGoods] = "hu_hong",
		[ComplaintType.Lost] = "mat",
		[ComplaintType.Delayed] = "cham",
		[ComplaintType.PoorService] = "thai_do",
		[ComplaintType.Pricing] = "cuoc_phi",
		[ComplaintType.Other] = "khac",
	};

	/// <summary>
	/// Both code maps are properties that allocate a new dictionary on every read, so each
	/// EnumCaseSql call and each .Values.ToList() in Claims() gets its own copy. The type map is
	/// given 'khac' as its ELSE in Claims(). The status map is given null, so a status with no
	/// entry here yields SQL NULL, and a new enum member needs an entry here to appear under its
	/// own code.
	/// </summary>
	public static IReadOnlyDictionary<ComplaintStatus, string> ComplaintStatusCodes => new Dictionary<ComplaintStatus, string> {
		[ComplaintStatus.Draft] = "moi",
		[ComplaintStatus.Processing] = "dang_xu_ly",
		[ComplaintStatus.Resolved] = "da_giai_quyet",
		[ComplaintStatus.Cancelled] = "da_huy",
	};

	/// <summary>
	/// Produces CASE f.&lt;column&gt; WHEN &lt;int&gt; THEN '&lt;code&gt;' … ELSE … END, with one
	/// WHEN per map entry. The integer comes from Convert.ToInt32 on each enum key. A null
	/// otherwise emits ELSE NULL, and a non-null one is emitted as a quoted literal. The codes and
	/// otherwise are inserted without escaping, so they must not contain a quote character. The map
	/// must be non-empty, because T-SQL requires at least one WHEN in a CASE.
	/// </summary>
	static string EnumCaseSql<TEnum>(string column, IReadOnlyDictionary<TEnum, string> codes, string? otherwise)
		where TEnum : struct, Enum
		=> $"CASE f.{column} "
		   + string.Concat(codes.Select(kv => $"WHEN {Convert.ToInt32(kv.Key)} THEN '{kv.Value}' "))
		   + (otherwise == null ? "ELSE NULL END" : $"ELSE '{otherwise}' END");

	/// <summary>
	/// Topic over the complaint fact: one row per non-deleted complaint, cancelled ones included.
	/// Complaints carry no unit of their own, so the four office and branch dimensions read the
	/// order-derived f.SourceAgencyId and f.DestAgencyId through the same sa and da joins as
	/// shipments, and all share ClaimAgencyNote. bac_can and the diagnostics also depend on the
	/// order: ChargeWeightKg is the weight of the complained-about order. The date field is either
	/// gui or giai_quyet.
	/// </summary>
	static AnalyticsTopic Claims()
		=> new() {
			Code = TopicClaims,
			Label = "Khiếu nại, hư hỏng (chỉ số vụ)",
			Tool = "query_claims",
			Stage = "GĐ E (2026-09-26)",
			Available = true,
			Source = ComplaintFactTable,
			FactTable = ComplaintFactTable,
			Note =
				$"1 dòng / khiếu nại khách gửi (phân hệ khiếu nại — app khách và màn quản trị), chưa xoá, KỂ CẢ khiếu nại khách đã huỷ (lọc trang_thai để loại). CHỈ SỐ VỤ: hệ thống không lưu tiền bồi thường, tiền hỗ trợ hay bên lỗi (AN-3). Khiếu nại không ghi đơn vị: suy qua vận đơn của nó (cùng luật bưu cục gửi / nhận của query_shipments); khiếu nại không gắn đơn → null. {DateNote} Đo 2026-09-26: dev chưa có khiếu nại nào — số thật chỉ có trên production.",
			DateFields = [
				new AnalyticsDateField { Code = "gui", Label = "Ngày gửi khiếu nại (mặc định)", Column = "CreatedDate" },
				new AnalyticsDateField { Code = "giai_quyet", Label = "Ngày giải quyết", Column = "ResolvedDate" },
			],
			DefaultDateField = "gui",
			DefaultMetrics = ["so_vu", "so_van_don_lien_quan", "so_vu_da_giai_quyet"],
			Dimensions = [
				TimeDim(
					"ngay", "Ngày", "date", "2026-08-15",
					"{date_field}",
					"CONVERT(char(10), {date}, 23)"),
				TimeDim(
					"tuan", "Tuần ISO", "week", "2026-W33",
					"{date_field}",
					IsoWeekSql),
				TimeDim(
					"thang", "Tháng", "month", "2026-08",
					"{date_field}",
					"CONVERT(char(7), {date}, 23)"),
				new AnalyticsDimension {
					Code = "loai_su_co", Label = "Loại sự cố", Type = "enum",
					Column = "ComplaintType", Sql = EnumCaseSql("ComplaintType", ComplaintTypeCodes, "khac"),
					Values = ComplaintTypeCodes.Values.ToList(), Example = "hu_hong",
					Note =
						"Loại khách chọn khi gửi: hu_hong = hàng hư hỏng, mat = mất / thất lạc, cham = giao trễ, thai_do = thái độ phục vụ, cuoc_phi = cước phí, khac = khác. Yêu cầu nêu 4 nhóm (thai_do, cuoc_phi nằm trong khac) — hệ thống có 6 nên trả đủ.",
				},
				new AnalyticsDimension {
					Code = "trang_thai", Label = "Trạng thái khiếu nại", Type = "enum",
					Column = "Status", Sql = EnumCaseSql("Status", ComplaintStatusCodes, null),
					Values = ComplaintStatusCodes.Values.ToList(), Example = "da_giai_quyet",
					Note = "moi = mới gửi, dang_xu_ly = nhân viên đang xử lý, da_giai_quyet = đã giải quyết, da_huy = khách huỷ khiếu nại.",
				},
				new AnalyticsDimension {
					Code = "chi_nhanh_gui", Label = "Chi nhánh gửi của vận đơn", Type = "int",
					Column = "SourceAgencyId → DimAgency.BranchId", Sql = "sa.BranchId", Join = AnalyticsJoin.SourceAgency,
					Lookup = "chi_nhanh", Example = "28",
					Note = ClaimAgencyNote,
				},
				new AnalyticsDimension {
					Code = "buu_cuc_gui", Label = "Bưu cục gửi của vận đơn", Type = "int", Column = "SourceAgencyId",
					Sql = "NULLIF(f.SourceAgencyId, 0)", Lookup = "chi_nhanh", Example = "31",
					Note = ClaimAgencyNote,
				},
				new AnalyticsDimension {
					Code = "chi_nhanh_nhan", Label = "Chi nhánh nhận của vận đơn", Type = "int",
					Column = "DestAgencyId → DimAgency.BranchId", Sql = "da.BranchId", Join = AnalyticsJoin.DestAgency,
					Lookup = "chi_nhanh", Example = "28",
					Note = ClaimAgencyNote,
				},
				new AnalyticsDimension {
					Code = "buu_cuc_nhan", Label = "Bưu cục nhận của vận đơn", Type = "int", Column = "DestAgencyId",
					Sql = "NULLIF(f.DestAgencyId, 0)", Lookup = "chi_nhanh", Example = "31",
					Note = ClaimAgencyNote,
				},
				new AnalyticsDimension {
					Code = "bac_can", Label = "Mức cân của vận đơn (kg tính cước)", Type = "bin",
					Column = "ChargeWeightKg", Values = DefaultWeightBinLabels, Example = "10-25",
					Note =
						"Kg tính cước của vận đơn bị khiếu nại; mốc mặc định như query_shipments hoặc weight_bins. Khiếu nại không gắn đơn → null.",
				},
				new AnalyticsDimension {
					Code = "co_van_don", Label = "Có gắn vận đơn", Type = "bool",
					Column = "OrderId IS NOT NULL", Sql = "CAST(CASE WHEN f.OrderId IS NOT NULL THEN 1 ELSE 0 END AS bit)", Example = "true",
					Note = "Khiếu nại gửi kèm mã vận đơn (CustomerComplaint.OrderId).",
				},
			],
			Metrics = [
				new AnalyticsMetric {
					// Status filters embed the enum's integer values when Claims() runs, through
					// (int)ComplaintStatus casts inside interpolated strings, so the SQL follows
					// the enum rather than fixed numbers. so_van_don_lien_quan skips complaints
					// with a null OrderId because COUNT(DISTINCT) ignores nulls: three complaints
					// on one order plus one with no order give 1. The average resolution time
					// covers only rows with a non-null ResolveHours, since AVG skips nulls.
					Code = "so_vu", Label = "Số vụ khiếu nại", Unit = "vu",
					Definition = "Số khiếu nại chưa xoá có ngày date_field trong kỳ (kể cả khiếu nại khách đã huỷ nếu không lọc trang_thai).",
					Formula = "COUNT(*)", Sql = "COUNT(*)",
				},
				new AnalyticsMetric {
					Code = "so_van_don_lien_quan", Label = "Số vận đơn liên quan", Unit = "van_don",
					Definition = "Số vận đơn khác nhau bị khiếu nại trong nhóm (khiếu nại không gắn đơn không tính).",
					Formula = "COUNT(DISTINCT OrderId)", Sql = "COUNT(DISTINCT OrderId)",
				},
				new AnalyticsMetric {
					Code = "so_vu_da_giai_quyet", Label = "Số vụ đã giải quyết", Unit = "vu",
					Definition = "Số khiếu nại ở trạng thái đã giải quyết.",
					Formula = "COUNT(*) WHERE Status = Resolved",
					Sql = $"SUM(CASE WHEN Status = {(int)ComplaintStatus.Resolved} THEN 1 ELSE 0 END)",
				},
				new AnalyticsMetric {
					Code = "so_vu_chua_xong", Label = "Số vụ chưa xong", Unit = "vu",
					Definition = "Số khiếu nại còn mới gửi hoặc đang xử lý.",
					Formula = "COUNT(*) WHERE Status IN (Draft, Processing)",
					Sql = $"SUM(CASE WHEN Status IN ({(int)ComplaintStatus.Draft}, {(int)ComplaintStatus.Processing}) THEN 1 ELSE 0 END)",
				},
				new AnalyticsMetric {
					Code = "thoi_gian_giai_quyet_bq_gio", Label = "Thời gian giải quyết bình quân", Unit = "gio",
					Definition = "Giờ từ lúc khách gửi tới lúc giải quyết, bình quân trên các khiếu nại đã có thời điểm giải quyết.",
					Formula = "AVG(ResolveHours), ResolveHours = ResolvedTime − CreatedTime",
					Sql = "CAST(AVG(ResolveHours) AS decimal(18,2))",
				},
				new AnalyticsMetric {
					Code = "thoi_gian_giai_quyet_p90_gio", Label = "Thời gian giải quyết — phân vị 90", Unit = "gio",
					Definition = "90 % khiếu nại đã giải quyết trong nhóm xong trong số giờ này.",
					Formula = "PERCENTILE_CONT(0.9) trên ResolveHours", Percentile = 0.9m,
					PercentileColumn = "ResolveHours",
				},
			],
			Diagnostics = new Dictionary<string, string>(StringComparer.Ordinal) {
				["rows"] = "COUNT(*)",
				["no_order"] = "SUM(CASE WHEN f.OrderId IS NULL THEN 1 ELSE 0 END)",
				["order_not_in_fact"] = "SUM(CASE WHEN f.OrderId IS NOT NULL AND f.ChargeWeightKg IS NULL THEN 1 ELSE 0 END)",
				["cancelled"] = $"SUM(CASE WHEN f.Status = {(int)ComplaintStatus.Cancelled} THEN 1 ELSE 0 END)",
				["source_no_branch"] = "SUM(CASE WHEN f.SourceAgencyId > 0 AND sa.BranchId IS NULL THEN 1 ELSE 0 END)",
				["dest_no_branch"] = "SUM(CASE WHEN f.DestAgencyId > 0 AND da.BranchId IS NULL THEN 1 ELSE 0 END)",
			},
			DiagnosticJoins = [AnalyticsJoin.SourceAgency, AnalyticsJoin.DestAgency],
			Unavailable = [
				new AnalyticsUnavailableField {
					// chi_nhanh is listed as unavailable because complaints record no unit, and
					// the order-derived chi_nhanh_gui and chi_nhanh_nhan take its place. The four
					// ClaimMoney entries share one Debt reference and a common closing sentence.
					// In the Diagnostics above, order_not_in_fact counts complaints that have an
					// OrderId but no ChargeWeightKg from it.
					Code = "chi_nhanh", Kind = "chieu",
					Reason =
						"Khiếu nại không ghi đơn vị — dùng chi_nhanh_gui / chi_nhanh_nhan (suy qua vận đơn của khiếu nại).",
				},
				ClaimMoney(
					"ben_loi", "chieu",
					"Khiếu nại không ghi bên lỗi (bưu cục, trung tâm, xe tuyến, khách)."),
				ClaimMoney("tien_boi_thuong_chua_vat", "chi_tieu", "Phân hệ khiếu nại không lưu tiền bồi thường."),
				ClaimMoney("tien_ho_tro_chua_vat", "chi_tieu", "Phân hệ khiếu nại không lưu tiền hỗ trợ."),
				ClaimMoney(
					"ty_le_tren_doanh_thu", "chi_tieu",
					"Không có tiền bồi thường nên không có tỷ lệ trên doanh thu."),
			],
		};

	/// <summary>
	/// Builds an unavailable entry for the complaint money gaps. It appends one fixed sentence to
	/// the given reason and always sets the same Debt, so all four callers read alike.
	/// </summary>
	static AnalyticsUnavailableField ClaimMoney(string code, string kind, string reason)
		=> new() {
			Code = code, Kind = kind, Debt = "AN-3",
			Reason = $"{reason} Cần thêm cột / bảng ở phân hệ khiếu nại (số tiền đã chi, bên chịu) — kế toán đối chiếu số đã chi.",
		};

	/// <summary>
	/// Topic over the hub event fact: one row per arrival (den) or departure (di) at a hub. Its
	/// single date field is the event date, so the time dimensions name EventDate directly instead
	/// of {date_field}. PairKeyColumns EventDate with PairValueSql "1" makes every row count once
	/// toward its day, so the per-day metrics work on events per day within each group. The hub
	/// list is configured, and the note says the window is rebuilt nightly, so changing the list
	/// changes the rows themselves.
	/// </summary>
	static AnalyticsTopic Hubs()
		=> new() {
			Code = TopicHubs,
			Label = "Sản lượng qua trung tâm khai thác",
			Tool = "query_hub_throughput",
			Stage = "GĐ E (2026-09-26)",
			Available = true,
			Source = HubEventFactTable,
			FactTable = HubEventFactTable,
			Note =
				$"Trung tâm khai thác = các đơn vị khai ở AppConfig Analytics.HubAgencyIds (danh sách ở describe_catalog lists.trung_tam_khai_thac; chốt 2026-09-26: Trung tâm Hà Nội, Trung tâm Hải Phòng). 1 dòng / lượt hàng đến hoặc rời một trung tâm. {HubDefinition} {HubAgencyNote} Bưu cục gửi / nhận, kg của vận đơn theo luật query_shipments. Giờ cắt hàng chưa có (AN-26). {DateNote} Dựng lại cả cửa sổ mỗi đêm: đổi danh sách trung tâm thì số đổi theo từ lượt nạp kế tiếp.",
			DateFields = [
				new AnalyticsDateField { Code = "ngay_qua_kho", Label = "Ngày hàng đến / rời trung tâm", Column = "EventDate" },
			],
			DefaultDateField = "ngay_qua_kho",
			DefaultMetrics = [
				"so_van_don_qua", "so_luot", "tong_kg", "so_van_don_bq_ngay",
				"thoi_gian_luu_kho_bq_gio",
			],
			PairKeyColumns = ["EventDate"],
			PairValueSql = "1",
			Dimensions = [
				TimeDim(
					"ngay", "Ngày", "date", "2026-08-15",
					"EventDate",
					"CONVERT(char(10), {date}, 23)"),
				TimeDim(
					"tuan", "Tuần ISO", "week", "2026-W33",
					"EventDate",
					IsoWeekSql),
				TimeDim(
					"thang", "Tháng", "month", "2026-08",
					"EventDate",
					"CONVERT(char(7), {date}, 23)"),
				new AnalyticsDimension {
					Code = "trung_tam", Label = "Trung tâm khai thác", Type = "int", Column = "AgencyId",
					Sql = "f.AgencyId", Lookup = "trung_tam_khai_thac", Example = "29",
					Note = HubAgencyNote,
				},
				new AnalyticsDimension {
					Code = "chieu", Label = "Chiều", Type = "enum", Column = "Direction",
					Sql = "f.Direction", Values = ["den", "di"], Example = "den",
					Note =
						"den = hàng vào kho trung tâm (Nhận hàng vào kho); di = hàng rời trung tâm (Chuyển hàng tới bưu cục kế tiếp). Hàng trung tâm giao thẳng cho khách không có lượt di.",
				},
				new AnalyticsDimension {
					Code = "nguon", Label = "Bưu cục gửi của vận đơn", Type = "int",
					Column = "SourceAgencyId",
					Sql = "NULLIF(f.SourceAgencyId, 0)", Lookup = "chi_nhanh", Example = "26",
					Note =
						"Bưu cục nhận hàng GỬI của vận đơn (cùng luật buu_cuc_gui của query_shipments) — nơi hàng xuất phát, không phải chặng liền trước: nhật ký chặng không ghi đơn vị từ 23/05/2026 (AN-25). Hàng do chính trung tâm nhận gửi thì nguon = trung tâm.",
				},
				new AnalyticsDimension {
					Code = "chi_nhanh_nguon", Label = "Chi nhánh của bưu cục gửi", Type = "int",
					Column = "SourceAgencyId → DimAgency.BranchId", Sql = "sa.BranchId", Join = AnalyticsJoin.SourceAgency,
					Lookup = "chi_nhanh", Example = "28",
					Note =
						"Chi nhánh quản lý bưu cục gửi (nguon); null khi không xác định hoặc không thuộc chi nhánh nào (AN-16).",
				},
				new AnalyticsDimension {
					Code = "buu_cuc_nhan", Label = "Bưu cục nhận của vận đơn", Type = "int", Column = "DestAgencyId",
					Sql = "NULLIF(f.DestAgencyId, 0)", Lookup = "chi_nhanh", Example = "31",
					Note =
						"Bưu cục giao hàng của vận đơn (cùng luật buu_cuc_nhan của query_shipments) — nơi hàng đi tới.",
				},
				new AnalyticsDimension {
					Code = "bac_can", Label = "Mức cân (theo kg tính cước)", Type = "bin",
					Column = "ChargeWeightKg", Values = DefaultWeightBinLabels, Example = "10-25",
					Note =
						"Kg tính cước của vận đơn; mốc mặc định như query_shipments hoặc weight_bins. Vận đơn không có trong fact vận đơn → null.",
				},
			],
			Metrics = [
				new AnalyticsMetric {
					// HubPairMetric sets PerPair and, for percentile entries, PercentileColumn
					// "pv", so percentiles run over the per-day counts rather than a fact column.
					// Example group with 10, 20 and 30 events on three days: so_ngay_co_hang is 3
					// and so_van_don_bq_ngay is 20.00. Days without events are absent and do not
					// lower the average. tong_kg adds the order weight once per event, so a 12 kg
					// order that arrived and left counts 24 kg unless grouped by chieu. Dwell
					// metrics skip the null DwellHours of stays closed by delivery or still open.
					Code = "so_van_don_qua", Label = "Số vận đơn qua trung tâm", Unit = "van_don",
					Definition =
						"Số vận đơn khác nhau có ít nhất một lượt đến hoặc rời trung tâm trong nhóm.",
					Formula = "COUNT(DISTINCT OrderId)",
					Sql = "COUNT(DISTINCT OrderId)",
				},
				new AnalyticsMetric {
					Code = "so_luot", Label = "Số lượt", Unit = "luot",
					Definition =
						"Số lượt hàng đến + rời (đã bỏ quét lặp). Nhóm theo chieu để tách đến / rời.",
					Formula = "COUNT(*)", Sql = "COUNT(*)",
				},
				new AnalyticsMetric {
					Code = "tong_kg", Label = "Tổng kg tính cước của các lượt", Unit = "kg",
					Definition =
						"Tổng kg tính cước của vận đơn theo từng lượt — không nhóm theo chieu thì một vận đơn vừa đến vừa rời tính hai lần.",
					Formula = "SUM(ChargeWeightKg)", Sql = "SUM(ChargeWeightKg)",
				},
				HubPairMetric(
					"so_ngay_co_hang", "Số ngày có hàng qua", "ngay",
					"Số ngày (giờ Việt Nam) trong nhóm có ít nhất một lượt.",
					"COUNT các ngày có lượt",
					"COUNT([pv])"),
				HubPairMetric(
					"so_van_don_bq_ngay", "Số lượt bình quân / ngày", "luot",
					"Gộp số lượt theo ngày TRONG từng nhóm rồi bình quân trên các ngày có lượt (ngày không có hàng không tính). Nhóm theo chieu để có số vận đơn đến (hoặc rời) một ngày.",
					"AVG(n) với n = số lượt của nhóm trong một ngày",
					"CAST(AVG(CAST([pv] AS decimal(18,3))) AS decimal(18,2))"),
				HubPairMetric(
					"so_van_don_p50_ngay", "Số lượt / ngày — trung vị", "luot",
					"Trung vị số lượt một ngày của nhóm, trên các ngày có lượt.",
					"PERCENTILE_CONT(0.5) trên n",
					percentile: 0.5m),
				HubPairMetric(
					"so_van_don_p90_ngay", "Số lượt / ngày — phân vị 90", "luot",
					"90 % ngày có lượt của nhóm không vượt số này — mốc công suất ngày cao điểm.",
					"PERCENTILE_CONT(0.9) trên n",
					percentile: 0.9m),
				new AnalyticsMetric {
					Code = "thoi_gian_luu_kho_bq_gio", Label = "Thời gian lưu kho bình quân", Unit = "gio",
					Definition =
						"Giờ từ lượt đến tới lượt rời (chuyển tới bưu cục kế tiếp) đóng lượt lưu kho đó, bình quân trên các lượt đến đã rời bằng chuyển tiếp — lượt kết thúc vì gán giao (trung tâm phát thẳng) hoặc hàng còn trong kho không tính.",
					Formula = "AVG(DwellHours) trên lượt den đóng bằng lượt di",
					Sql = "CAST(AVG(DwellHours) AS decimal(18,2))",
				},
				new AnalyticsMetric {
					Code = "thoi_gian_luu_kho_p50_gio", Label = "Thời gian lưu kho — trung vị", Unit = "gio",
					Definition = "Trung vị giờ lưu kho của các lượt đến đã rời bằng chuyển tiếp.",
					Formula = "PERCENTILE_CONT(0.5) trên DwellHours", Percentile = 0.5m,
					PercentileColumn = "DwellHours",
				},
				new AnalyticsMetric {
					Code = "thoi_gian_luu_kho_p90_gio", Label = "Thời gian lưu kho — phân vị 90", Unit = "gio",
					Definition = "90 % lượt đến đã rời bằng chuyển tiếp nằm kho không quá số giờ này.",
					Formula = "PERCENTILE_CONT(0.9) trên DwellHours", Percentile = 0.9m,
					PercentileColumn = "DwellHours",
				},
				new AnalyticsMetric {
					Code = "so_luot_den_di_giao", Label = "Số lượt đến rời trung tâm để đi giao", Unit = "luot",
					Definition =
						"Lượt đến kết thúc vì hàng được gán giao ngay tại trung tâm (không chuyển tiếp) — trung tâm là điểm phát của vận đơn.",
					Formula = "COUNT(*) WHERE Direction = 'den' AND LeftForDelivery",
					Sql = "SUM(CASE WHEN Direction = 'den' AND LeftForDelivery = 1 THEN 1 ELSE 0 END)",
				},
				new AnalyticsMetric {
					Code = "so_luot_den_chua_roi", Label = "Số lượt đến chưa rời trung tâm", Unit = "luot",
					Definition =
						"Lượt đến chưa có lượt rời (chuyển tiếp) hay lượt gán giao sau nó tại cùng trung tâm: hàng còn trong kho, hoặc thiếu quét xuất / gán giao.",
					Formula = "COUNT(*) WHERE Direction = 'den' AND DwellHours IS NULL AND NOT LeftForDelivery",
					Sql = "SUM(CASE WHEN Direction = 'den' AND DwellHours IS NULL AND LeftForDelivery = 0 THEN 1 ELSE 0 END)",
				},
			],
			Diagnostics = new Dictionary<string, string>(StringComparer.Ordinal) {
				["rows"] = "COUNT(*)",
				["by_actor"] = "SUM(CASE WHEN f.AgencyBasis = 2 THEN 1 ELSE 0 END)",
				["not_in_fact"] = "SUM(CASE WHEN f.ChargeWeightKg IS NULL THEN 1 ELSE 0 END)",
				["without_inbound"] = "SUM(CASE WHEN f.WithoutInbound = 1 THEN 1 ELSE 0 END)",
				["repeat_scans"] = "ISNULL(SUM(CAST(f.RepeatScans AS int)), 0)",
				["open_inbound"]
					= "SUM(CASE WHEN f.Direction = 'den' AND f.DwellHours IS NULL AND f.LeftForDelivery = 0 THEN 1 ELSE 0 END)",
				["for_delivery"]
					= "SUM(CASE WHEN f.Direction = 'den' AND f.LeftForDelivery = 1 THEN 1 ELSE 0 END)",
				["source_none"] = "SUM(CASE WHEN f.SourceAgencyId = 0 THEN 1 ELSE 0 END)",
				["source_no_branch"]
					= "SUM(CASE WHEN f.SourceAgencyId > 0 AND sa.BranchId IS NULL THEN 1 ELSE 0 END)",
			},
			DiagnosticJoins = [AnalyticsJoin.SourceAgency],
			Unavailable = [
				new AnalyticsUnavailableField {
					// Among the Diagnostics above, repeat_scans casts RepeatScans to int before
					// summing and wraps the sum in ISNULL(…, 0), so an empty selection reports 0
					// rather than null. open_inbound and for_delivery repeat the conditions of
					// so_luot_den_chua_roi and so_luot_den_di_giao with the f alias, so the
					// counters and metrics agree. source_no_branch needs the SourceAgency join
					// listed in DiagnosticJoins.
					Code = "gio_cat_hang", Kind = "chi_tieu", Debt = "AN-26",
					Reason =
						"Giờ cắt hàng có chỗ lưu (giờ làm việc của hồ sơ bưu cục, AgencyHour) nhưng đo 2026-09-26 bảng còn 0 dòng — khai giờ ở hồ sơ bưu cục trước, tool mở chỉ tiêu sau.",
				},
				new AnalyticsUnavailableField {
					Code = "chang_truoc", Kind = "chieu", Debt = "AN-25",
					Reason =
						"Chặng liền trước (bưu cục đã chuyển hàng tới trung tâm) cần đơn vị trên nhật ký chuyển hàng, mà nhật ký không ghi đơn vị từ 23/05/2026 — dùng nguon (bưu cục gửi của vận đơn).",
				},
			],
		};

	/// <summary>Chỉ tiêu gộp theo ngày (giờ Việt Nam) trong từng nhóm của trung tâm. (2026-09-26)</summary>
	static AnalyticsMetric HubPairMetric(
		string code,
		string label,
		string unit,
		string definition,
		string formula,
		string? sql = null,
		decimal? percentile = null)
		=> new() {
			Code = code,
			Label = label,
			Unit = unit,
			Definition = definition,
			Formula = formula,
			Sql = sql,
			Percentile = percentile,
			PercentileColumn = percentile.HasValue ? "pv" : null,
			PerPair = true,
		};

	/// <summary>
	/// Topic over estimated stops, grouped by operator and day. The pair key is (DriverCode,
	/// StopDate). Each stop contributes 1 when it is not at an agency address and 0 otherwise, so a
	/// driver-day with 5 stops, one of them at an office, gives n = 4. PairMetric builds the
	/// per-driver-day entries on that n and marks them Estimated, and StopMetric marks the plain
	/// aggregates Estimated too. The only join is Agency, aliased ag, which the chi_nhanh dimension
	/// and the no_branch diagnostic both read.
	/// </summary>
	static AnalyticsTopic Stops()
		=> new() {
			Code = TopicStops,
			Label = "Điểm dừng lấy/giao ước lượng theo lái xe (ĐD-1)",
			Tool = "query_stops",
			Stage = "GĐ C (2026-09-24)",
			Available = true,
			Source = StopFactTable,
			FactTable = StopFactTable,
			Note =
				$"{StopNote} {StopDefinition} Lượt tại địa chỉ bưu cục/chi nhánh bị loại khỏi các chỉ tiêu *_lai_xe_ngay — nhưng địa chỉ bưu cục trong danh mục phần lớn chưa khai đúng (đo 2026-09-24: 0 % lượt khớp) nên thực tế chưa loại được (AN-21). Người bấm có thể là nhân viên kho với đơn khách tự mang đến (AN-4). Lượt hoàn/trả hàng chưa có: hệ thống không ghi người bấm + thời điểm trả. Kiện, kg, bưu cục, địa bàn lấy từ fact vận đơn. {DateNote} Số đủ từ mốc freshness.cover_from tới freshness.complete_to. Định nghĩa CHƯA nghiệm thu với đếm tay (nghiệm thu 3).",
			DateFields = [
				new AnalyticsDateField { Code = "ngay_dung", Label = "Ngày của điểm dừng", Column = "StopDate" },
			],
			DefaultDateField = "ngay_dung",
			DefaultMetrics = [
				"so_diem_dung", "so_van_don", "van_don_bq_moi_diem",
				"diem_bq_moi_lai_xe_ngay",
			],
			PairKeyColumns = ["DriverCode", "StopDate"],
			PairValueSql = "CASE WHEN IsAtAgency = 0 THEN 1 ELSE 0 END",
			Dimensions = [
				TimeDim(
					"ngay", "Ngày", "date", "2026-08-15",
					"StopDate",
					"CONVERT(char(10), {date}, 23)"),
				TimeDim(
					"tuan", "Tuần ISO", "week", "2026-W33",
					"StopDate",
					IsoWeekSql),
				TimeDim(
					"thang", "Tháng", "month", "2026-08",
					"StopDate",
					"CONVERT(char(7), {date}, 23)"),
				new AnalyticsDimension {
					Code = "lai_xe_ma", Label = "Lái xe (mã)", Type = "hashed_code",
					Column = "DriverCode", Sql = "f.DriverCode", Example = "LX-QF2KD7MA",
					IsPersonCode = true, Status = AnalyticsFieldStatus.Estimated,
					Note =
						$"Người bấm lấy/giao (OrderOps.PickedupById/DeliveredById) dưới dạng mã LX-… — cùng mã với người bấm của fact vận đơn; thay cho xe_ma vì đơn không gắn xe. {HashNote} {PersonCodeNote}",
				},
				new AnalyticsDimension {
					Code = "chi_nhanh", Label = "Chi nhánh", Type = "int",
					Column = "AgencyId → DimAgency.BranchId", Sql = "ag.BranchId", Join = AnalyticsJoin.Agency,
					Lookup = "chi_nhanh", Example = "28",
					Note =
						$"Chi nhánh quản lý bưu cục làm lượt (buu_cuc); null khi bưu cục không xác định hoặc không thuộc chi nhánh nào (nhiều lái xe gắn thẳng đơn vị gốc — AN-16). {StopAgencyNote}",
				},
				new AnalyticsDimension {
					Code = "buu_cuc", Label = "Bưu cục làm lượt", Type = "int", Column = "AgencyId",
					Sql = "NULLIF(f.AgencyId, 0)", Lookup = "chi_nhanh", Example = "31",
					Note = StopAgencyNote + " Null = không xác định.",
				},
				new AnalyticsDimension {
					Code = "loai_luot", Label = "Loại lượt", Type = "enum", Column = "StopType",
					Sql = "f.StopType", Values = ["lay", "giao"], Example = "giao",
					Note =
						"lay = bấm lấy hàng (địa chỉ gửi), giao = bấm giao thành công (địa chỉ nhận). Lượt trả hàng (hoàn) chưa có: hệ thống không ghi người bấm và thời điểm trả (đo 2026-09-24: 2 dòng nhật ký hoàn trên toàn bảng).",
				},
				new AnalyticsDimension {
					Code = "tinh", Label = "Tỉnh", Type = "string", Column = "ProvinceCode",
					Sql = "f.ProvinceCode", Lookup = "tinh", Example = "01",
					Note =
						"Tỉnh của địa chỉ lượt, bộ 34 tỉnh mới (quy đổi như tinh_gui của query_shipments).",
				},
				new AnalyticsDimension {
					Code = "xa_phuong", Label = "Xã/phường", Type = "string",
					Column = "WardCode (chỉ bộ 2 cấp)",
					Sql = "CASE WHEN f.LevelType = 2 THEN f.WardCode END",
					Lookup = "xa_phuong", Example = "26734", Status = AnalyticsFieldStatus.Partial,
					Note =
						"Như xa_phuong_gui của query_shipments: địa chỉ bộ 3 cấp cũ (đơn trước 06/2026) chưa ánh xạ xã → null (AN-5).",
				},
				new AnalyticsDimension {
					Code = "so_van_don_tai_diem_bin", Label = "Nhóm số vận đơn tại điểm", Type = "bin",
					Column = "ShipmentCount", Sql = StopCountBinSql, Values = StopCountBins, Example = "3-5",
					Note = "Nhóm cố định 1, 2, 3-5, 5+ (trên 5 vận đơn) — không theo weight_bins.",
				},
				new AnalyticsDimension {
					Code = "bac_can_lon_nhat_tai_diem", Label = "Mức cân của vận đơn nặng nhất tại điểm",
					Type = "bin", Column = "MaxChargeWeightKg", Values = DefaultWeightBinLabels,
					Example = "25-50",
					Note =
						"Theo kg tính cước của vận đơn nặng nhất trong điểm; mốc mặc định như bac_can hoặc weight_bins.",
				},
			],
			Metrics = [
				StopMetric(
					"so_diem_dung", "Số điểm dừng", "diem",
					"Số điểm dừng ước lượng ĐD-1 (kể cả điểm tại bưu cục).",
					"COUNT(*)", "COUNT(*)"),
				StopMetric(
					"so_van_don", "Số vận đơn", "van_don",
					"Số vận đơn được lấy/giao tại các điểm dừng.",
					"SUM(ShipmentCount)",
					"SUM(CAST(ShipmentCount AS bigint))"),
				StopMetric(
					"so_kien", "Số kiện", "kien",
					"Số kiện của các vận đơn tại các điểm dừng.",
					"SUM(PackageCount)",
					"SUM(CAST(PackageCount AS bigint))"),
				StopMetric(
					"tong_kg", "Tổng kg tính cước", "kg",
					"Tổng khối lượng tính cước của các vận đơn tại các điểm dừng.",
					"SUM(WeightKg)", "SUM(WeightKg)"),
				StopMetric(
					"van_don_bq_moi_diem", "Vận đơn bình quân / điểm dừng", "van_don",
					"Số vận đơn bình quân một điểm dừng.",
					"SUM(ShipmentCount) ÷ COUNT(*)",
					"CAST(SUM(CAST(ShipmentCount AS decimal(18,3))) / NULLIF(COUNT(*), 0) AS decimal(18,3))"),
				PairMetric(
					"so_lai_xe_ngay", "Số cặp lái xe – ngày có hoạt động", "lai_xe_ngay",
					"Số cặp (lái xe, ngày) có ít nhất một điểm dừng ngoài địa chỉ bưu cục trong nhóm.",
					"COUNT các cặp (DriverCode, StopDate) có số điểm ngoài bưu cục > 0",
					"COUNT([pv])"),
				PairMetric(
					"diem_bq_moi_lai_xe_ngay", "Điểm dừng bình quân / lái xe / ngày", "diem",
					"Gộp trước theo cặp (lái xe, ngày) trong nhóm: đếm điểm dừng ngoài địa chỉ bưu cục; rồi bình quân trên các cặp có ít nhất một điểm như vậy.",
					"AVG(n) với n = số điểm ngoài bưu cục của mỗi (DriverCode, StopDate)",
					"CAST(AVG(CAST([pv] AS decimal(18,3))) AS decimal(18,3))"),
				PairMetric(
					"diem_p25_lai_xe_ngay", "Điểm dừng / lái xe / ngày — phân vị 25", "diem",
					"Phân vị 25 của số điểm dừng ngoài bưu cục mỗi cặp lái xe – ngày.",
					"PERCENTILE_CONT(0.25) trên n", percentile: 0.25m),
				PairMetric(
					"diem_p50_lai_xe_ngay", "Điểm dừng / lái xe / ngày — trung vị", "diem",
					"Trung vị số điểm dừng ngoài bưu cục mỗi cặp lái xe – ngày.",
					"PERCENTILE_CONT(0.5) trên n", percentile: 0.5m),
				PairMetric(
					"diem_p75_lai_xe_ngay", "Điểm dừng / lái xe / ngày — phân vị 75", "diem",
					"Phân vị 75 của số điểm dừng ngoài bưu cục mỗi cặp lái xe – ngày.",
					"PERCENTILE_CONT(0.75) trên n", percentile: 0.75m),
				PairMetric(
					"diem_p90_lai_xe_ngay", "Điểm dừng / lái xe / ngày — phân vị 90", "diem",
					"Phân vị 90 của số điểm dừng ngoài bưu cục mỗi cặp lái xe – ngày.",
					"PERCENTILE_CONT(0.9) trên n", percentile: 0.9m),
			],
			Diagnostics = new Dictionary<string, string>(StringComparer.Ordinal) {
				["rows"] = "COUNT(*)",
				["agency_address"] = "SUM(CASE WHEN f.IsAtAgency = 1 THEN 1 ELSE 0 END)",
				["burst"] = "SUM(CASE WHEN f.IsBurst = 1 THEN 1 ELSE 0 END)",
				["level3"] = "SUM(CASE WHEN f.LevelType = 3 THEN 1 ELSE 0 END)",
				["agency_actor"] = "SUM(CASE WHEN f.AgencyBasis = 2 THEN 1 ELSE 0 END)",
				["agency_none"] = "SUM(CASE WHEN f.AgencyId = 0 THEN 1 ELSE 0 END)",
				["no_branch"] = "SUM(CASE WHEN f.AgencyId > 0 AND ag.BranchId IS NULL THEN 1 ELSE 0 END)",
				["gap_min"] = "MIN(f.GapMinutes)",
				["gap_max"] = "MAX(f.GapMinutes)",
			},
			DiagnosticJoins = [AnalyticsJoin.Agency],
			Unavailable = [
				new AnalyticsUnavailableField {
					// xe_ma is unavailable because orders carry no vehicle. The per-vehicle metric
					// codes are listed through RenamedToDriver, whose reason names the per-driver
					// replacement: diem_bq_moi_xe_ngay points to diem_bq_moi_lai_xe_ngay, and
					// so_xe_ngay to so_lai_xe_ngay. In the Diagnostics above, gap_min and gap_max
					// are MIN and MAX of GapMinutes rather than counts, and are null when no rows
					// are selected.
					Code = "xe_ma", Kind = "chieu", Debt = "AN-7",
					Reason = "Đơn không gắn xe (chỉ có Truck.CurrentDriverId) — dùng lai_xe_ma.",
				},
				RenamedToDriver("diem_bq_moi_xe_ngay", "diem_bq_moi_lai_xe_ngay"),
				RenamedToDriver("diem_p25_xe_ngay", "diem_p25_lai_xe_ngay"),
				RenamedToDriver("diem_p50_xe_ngay", "diem_p50_lai_xe_ngay"),
				RenamedToDriver("diem_p75_xe_ngay", "diem_p75_lai_xe_ngay"),
				RenamedToDriver("diem_p90_xe_ngay", "diem_p90_lai_xe_ngay"),
				RenamedToDriver("so_xe_ngay", "so_lai_xe_ngay"),
				new AnalyticsUnavailableField {
					Code = "thoi_gian_dung_bq_phut", Kind = "chi_tieu", Debt = "AN-7",
					Reason = "App lái xe chỉ ghi một thời điểm bấm, không ghi lúc đến/rời điểm.",
				},
				new AnalyticsUnavailableField {
					Code = "km_giua_hai_diem_bq", Kind = "chi_tieu", Debt = "AN-7",
					Reason = "Không có toạ độ lúc bấm, không có GPS định kỳ.",
				},
			],
		};

	/// <summary>Chỉ tiêu ước lượng của điểm dừng (GĐ C). (2026-09-24)</summary>
	static AnalyticsMetric StopMetric(string code, string label, string unit, string definition,
		string formula, string sql)
		=> new() {
			Code = code,
			Label = label,
			Unit = unit,
			Definition = definition,
			Formula = formula,
			Sql = sql,
			Status = AnalyticsFieldStatus.Estimated,
		};

	/// <summary>Chỉ tiêu trên cặp lái xe-ngày theo ngày giờ Việt Nam. (2026-09-26, AN-7)</summary>
	static AnalyticsMetric PairMetric(
		string code,
		string label,
		string unit,
		string definition,
		string formula,
		string? sql = null,
		decimal? percentile = null)
		=> new() {
			Code = code,
			Label = label,
			Unit = unit,
			Definition = definition,
			Formula = formula,
			Sql = sql,
			Percentile = percentile,
			PercentileColumn = percentile.HasValue ? "pv" : null,
			PerPair = true,
			Status = AnalyticsFieldStatus.Estimated,
		};

	/// <summary>Mã chỉ tiêu cũ theo xe, đã đổi sang theo lái xe. (2026-09-26, AN-7)</summary>
	static AnalyticsUnavailableField RenamedToDriver(string code, string replacement)
		=> new() {
			Code = code,
			Kind = "chi_tieu",
			Debt = "AN-7",
			Reason = $"Đơn không gắn xe — đổi thành {replacement} (theo lái xe = người bấm).",
		};

	/// <summary>
	/// Topic with two tables: fuel receipts from the fuel fact, dated by RefillDate, and the
	/// current fleet, which has no date. FuelMetric entries carry Sql over the fuel fact, while
	/// FleetMetric entries carry DirectTable doi_xe and no Sql. The note lists the fleet dimensions
	/// through string.Join over VehicleTables.FleetDimensions, so the text follows that list.
	/// Per-km metrics use only rows that have DistanceKm. Receipts of 40 L with no km, 50 L over
	/// 500 km and 60 L over 700 km give 110 × 100 ÷ 1,200 = 9.17 L/100 km.
	/// </summary>
	static AnalyticsTopic Vehicles()
		=> new() {
			Code = TopicVehicles,
			Label = "Đội xe và nhiên liệu (thay T4 query_trips)",
			Tool = "query_vehicles",
			Stage = "GĐ D (2026-09-26)",
			Available = true,
			Source = "analytics.FuelFact, analytics.DimVehicle",
			FactTable = FuelFactTable,
			Note =
				$"Hệ thống KHÔNG có bảng chuyến xe nên T4 query_trips được thay bằng query_vehicles, hai bảng (tham số table): nhien_lieu (mặc định) = lần đổ dầu theo kỳ ngày đổ — lít, tiền, km giữa hai lần đổ theo ODO, lít/100 km, theo xe/tháng; doi_xe = đội xe HIỆN CÓ (xe chưa xoá, không kỳ) — so_xe, tong_tai_trong_kg, tai_trong_bq_kg, so_xe_chua_khai_tai_trong, nhóm được theo {string.Join(", ", AnalyticsCatalog.VehicleTables.FleetDimensions)}. Xe chỉ có mã băm XE-…, không biển số; KHÔNG nối xe với lái xe. so_xe_co_do_dau (xe có phiếu trong kỳ) khác so_xe (đội xe đăng ký, kể cả xe đứng). Tải trọng khai ≥ 100 ở cột tấn được hiểu là đã nhập theo kg; 0 = chưa khai (null). Proxy ngưỡng 2 tấn chặng về trung tâm: query_shipments nhóm ngay × chi_nhanh_gui, chỉ tiêu tong_kg_tinh_cuoc. {DateNote}",
			DateFields = [
				new AnalyticsDateField { Code = "do_dau", Label = "Ngày đổ dầu", Column = "RefillDate" },
			],
			DefaultDateField = "do_dau",
			DefaultMetrics = [
				"so_lan_do_dau", "nhien_lieu_lit", "chi_phi_nhien_lieu_gom_thue", "km_theo_odo",
				"lit_moi_100km",
			],
			Dimensions = [
				TimeDim(
					"ngay", "Ngày", "date", "2026-08-15",
					"RefillDate",
					"CONVERT(char(10), {date}, 23)"),
				TimeDim(
					"tuan", "Tuần ISO", "week", "2026-W33",
					"RefillDate",
					IsoWeekSql),
				TimeDim(
					"thang", "Tháng", "month", "2026-08",
					"RefillDate",
					"CONVERT(char(7), {date}, 23)"),
				new AnalyticsDimension {
					Code = "chi_nhanh", Label = "Chi nhánh quản lý xe", Type = "int",
					Column = "AgencyId → DimAgency.BranchId", Sql = "ag.BranchId", Join = AnalyticsJoin.Agency,
					Lookup = "chi_nhanh", Example = "29",
					Note =
						$"{VehicleAgencyNote} Null khi đơn vị không thuộc chi nhánh nào (xe gắn thẳng văn phòng / đơn vị gốc). Có ở cả table={VehicleTables.Fleet}.",
				},
				new AnalyticsDimension {
					Code = "buu_cuc", Label = "Đơn vị quản lý xe", Type = "int", Column = "AgencyId",
					Sql = "NULLIF(f.AgencyId, 0)", Lookup = "chi_nhanh", Example = "29",
					Note =
						$"{VehicleAgencyNote} Có ở cả table={VehicleTables.Fleet}.",
				},
				new AnalyticsDimension {
					Code = "xe_ma", Label = "Xe (mã)", Type = "hashed_code", Column = "VehicleCode",
					Sql = "f.VehicleCode", Lookup = "xe", Example = "XE-M2Q7RZ4K",
					Note =
						$"Mã băm của xe, không biển số — mã của vật, không phải người, nên không theo công tắc mã người. {HashNote} Có ở cả table={VehicleTables.Fleet}.",
				},
				new AnalyticsDimension {
					Code = "mau_xe", Label = "Mẫu xe", Type = "text",
					Column = "DimVehicle.Model", Sql = "vh.Model", Join = AnalyticsJoin.Vehicle,
					Example = "Kia K200",
					Note =
						$"Chữ tự do Brand + Model do người nhập, không chuẩn hoá: cùng một mẫu có thể viết khác nhau, xe chưa khai thì null. Có ở cả table={VehicleTables.Fleet}.",
				},
				new AnalyticsDimension {
					Code = "tai_trong_dang_ky", Label = "Tải trọng đăng ký (kg)", Type = "int",
					Column = "DimVehicle.MaxPayloadKg", Sql = "CAST(vh.MaxPayloadKg AS int)",
					Join = AnalyticsJoin.Vehicle, Example = "1900",
					Note =
						$"Truck.MaxPayload (tấn) × 1.000; số ≥ 100 ở cột tấn hiểu là đã nhập theo kg (giữ nguyên); 0 = chưa khai → null. Có ở cả table={VehicleTables.Fleet}.",
				},
				new AnalyticsDimension {
					Code = "trang_thai_phieu", Label = "Trạng thái phiếu đổ dầu", Type = "enum",
					Column = "IsApproved", Sql = "CASE WHEN f.IsApproved = 1 THEN 'da_duyet' ELSE 'cho_duyet' END",
					Values = ["da_duyet", "cho_duyet"], Example = "da_duyet",
					Note =
						"Phiếu bị từ chối không nạp; phiếu chờ duyệt vẫn nạp (việc đổ đã xảy ra) nhưng số còn có thể được sửa.",
				},
			],
			Metrics = [
				FuelMetric("so_lan_do_dau", "Số lần đổ dầu", "lan",
					"Số phiếu đổ dầu (chưa xoá, trừ phiếu bị từ chối) trong kỳ.",
					"COUNT(FuelFact)", "COUNT(*)"),
				FuelMetric("nhien_lieu_lit", "Nhiên liệu", "lit",
					"Số lít đã đổ trong kỳ.",
					"SUM(Liters), Liters = FuelRefill.ActualLiters", "SUM(Liters)"),
				FuelMetric("chi_phi_nhien_lieu_gom_thue", "Chi phí nhiên liệu (gồm thuế)", "dong",
					FuelAmountNote,
					"SUM(AmountInclTax), AmountInclTax = FuelRefill.Amount", "SUM(AmountInclTax)"),
				FuelMetric("don_gia_bq_gom_thue", "Đơn giá nhiên liệu bình quân (gồm thuế)", "dong_moi_lit",
					$"Tiền ÷ lít của các phiếu trong nhóm (bình quân gia quyền theo lít). {FuelAmountNote}",
					"SUM(AmountInclTax) ÷ SUM(Liters)",
					"CAST(SUM(AmountInclTax) / NULLIF(SUM(Liters), 0) AS decimal(18,0))"),
				FuelMetric("km_theo_odo", "Km giữa các lần đổ dầu", "km", OdoNote, "SUM(DistanceKm) trên phiếu dùng được km", "SUM(CAST(DistanceKm AS bigint))", estimated: true),
				FuelMetric("lit_moi_100km", "Lít / 100 km", "lit_moi_100km",
					$"Mức tiêu hao = tổng lít ÷ tổng km × 100 trên các phiếu dùng được km — tổng trên chuỗi phiếu nên đúng dù từng lần đổ không đầy bình; không loại phiếu theo lít/100 km của riêng nó. {OdoNote}",
					"SUM(Liters có km) ÷ SUM(DistanceKm) × 100",
					"CAST(SUM(CASE WHEN DistanceKm IS NOT NULL THEN Liters END) * 100 / NULLIF(SUM(DistanceKm), 0) AS decimal(18,2))", estimated: true),
				FuelMetric("chi_phi_moi_km_gom_thue", "Chi phí nhiên liệu / km (gồm thuế)", "dong_moi_km",
					$"Tiền ÷ km trên các phiếu dùng được km. {FuelAmountNote}",
					"SUM(AmountInclTax có km) ÷ SUM(DistanceKm)",
					"CAST(SUM(CASE WHEN DistanceKm IS NOT NULL THEN AmountInclTax END) * 1.0 / NULLIF(SUM(DistanceKm), 0) AS decimal(18,0))", estimated: true),
				FuelMetric("so_xe_co_do_dau", "Số xe có đổ dầu", "xe",
					"Số xe có ít nhất một phiếu đổ dầu trong nhóm — xe ĐANG CHẠY, khác so_xe (đội xe đăng ký, table=doi_xe).",
					"COUNT(DISTINCT VehicleCode)", "COUNT(DISTINCT VehicleCode)"),
				FuelMetric("lit_bq_moi_xe", "Lít bình quân / xe", "lit",
					"Tổng lít ÷ số xe có đổ dầu trong nhóm — nhóm theo thang để có lít / xe / tháng.",
					"SUM(Liters) ÷ COUNT(DISTINCT VehicleCode)",
					"CAST(SUM(Liters) / NULLIF(COUNT(DISTINCT VehicleCode), 0) AS decimal(18,3))"),
				FuelMetric("km_bq_moi_xe", "Km bình quân / xe", "km",
					$"Tổng km theo ODO ÷ số xe CÓ km dùng được trong nhóm (xe chỉ có phiếu bị bỏ km không vào mẫu số) — nhóm theo thang để có km / xe / tháng. {OdoNote}",
					"SUM(DistanceKm) ÷ COUNT(DISTINCT VehicleCode có DistanceKm)",
					"CAST(SUM(CAST(DistanceKm AS bigint)) * 1.0 / NULLIF(COUNT(DISTINCT CASE WHEN DistanceKm IS NOT NULL THEN VehicleCode END), 0) AS decimal(18,1))", estimated: true),
				FuelMetric("so_lai_xe_co_do_dau", "Số lái xe có đổ dầu", "lai_xe",
					"Số người khác nhau đứng tên phiếu đổ dầu trong nhóm — chỉ đếm, không trả mã lái xe (xem lai_xe_ma ở mục chưa có).",
					"COUNT(DISTINCT DriverCode)", "COUNT(DISTINCT DriverCode)"),
				FleetMetric("so_xe", "Số xe", "xe",
					$"Số xe trong đội xe (Truck chưa xoá), kể cả xe đang đứng — table={VehicleTables.Fleet}.",
					"COUNT(DimVehicle) WHERE IsActive"),
				FleetMetric("tong_tai_trong_kg", "Tổng tải trọng đăng ký", "kg",
					"Tổng tải trọng đăng ký của các xe đã khai tải trọng (xe chưa khai không cộng — xem so_xe_chua_khai_tai_trong).",
					"SUM(MaxPayloadKg) WHERE IsActive"),
				FleetMetric("tai_trong_bq_kg", "Tải trọng bình quân", "kg",
					"Tổng tải trọng ÷ số xe đã khai tải trọng.",
					"AVG(MaxPayloadKg) WHERE IsActive AND MaxPayloadKg IS NOT NULL"),
				FleetMetric("so_xe_chua_khai_tai_trong", "Số xe chưa khai tải trọng", "xe",
					"Xe có Truck.MaxPayload ≤ 0.",
					"COUNT(DimVehicle) WHERE IsActive AND MaxPayloadKg IS NULL"),
			],
			Diagnostics = new Dictionary<string, string>(StringComparer.Ordinal) {
				["rows"] = "COUNT(*)",
				["pending"] = "SUM(CASE WHEN f.IsApproved = 0 THEN 1 ELSE 0 END)",
				["odo_first"] = "SUM(CASE WHEN f.OdoIssue = 1 THEN 1 ELSE 0 END)",
				["odo_nonpos"] = "SUM(CASE WHEN f.OdoIssue = 2 THEN 1 ELSE 0 END)",
				["odo_long"] = "SUM(CASE WHEN f.OdoIssue = 3 THEN 1 ELSE 0 END)",
				["agency_none"] = "SUM(CASE WHEN f.AgencyId = 0 THEN 1 ELSE 0 END)",
				["no_branch"] = "SUM(CASE WHEN f.AgencyId > 0 AND ag.BranchId IS NULL THEN 1 ELSE 0 END)",
				["no_payload"] = "SUM(CASE WHEN vh.MaxPayloadKg IS NULL THEN 1 ELSE 0 END)",
				["payload_as_kg"] = "SUM(CASE WHEN vh.PayloadBasis = 2 THEN 1 ELSE 0 END)",
				["no_model"] = "SUM(CASE WHEN vh.Model IS NULL THEN 1 ELSE 0 END)",
				["duplicates"] = "SUM(CAST(f.DroppedDuplicates AS int))",
				["heavy_payload"] = $"SUM(CASE WHEN vh.MaxPayloadKg > {HeavyPayloadKgSql} THEN 1 ELSE 0 END)",
				["min_day"] = "ISNULL(DATEDIFF(DAY, '2000-01-01', MIN(f.RefillDate)), 0)",
			},
			DiagnosticJoins = [AnalyticsJoin.Agency, AnalyticsJoin.Vehicle],
			Unavailable = [
				Trip(
					"loai_chuyen", "chieu"),
				Trip("tuyen", "chieu"),
				Trip("chieu", "chieu"),
				Trip("trung_tam", "chieu"),
				new AnalyticsUnavailableField {
					Code = "loai_xe", Kind = "chieu",
					Reason = "Truck.Type đã bị bỏ khỏi entity — dùng mau_xe và tai_trong_dang_ky.",
				},
				new AnalyticsUnavailableField {
					Code = "lai_xe_ma", Kind = "chieu", Debt = "AN-20",
					Reason =
						"Không nhóm nhiên liệu theo lái xe: nối mã xe với mã lái xe để lộ vết của một người, và lít theo người gắn với định mức khoán dầu trong lương lái xe — dùng xe_ma; so_lai_xe_co_do_dau chỉ đếm.",
				},
				Trip("so_chuyen", "chi_tieu"),
				Trip("km_tong", "chi_tieu"),
				Trip("km_bq_moi_chuyen", "chi_tieu"),
				Trip("km_bq_moi_xe_ngay", "chi_tieu"),
				Trip("tong_kg_cho", "chi_tieu"),
				Trip("kg_bq_moi_chuyen", "chi_tieu"),
				Trip("so_van_don_bq_moi_chuyen", "chi_tieu"),
				Trip("he_so_day_tai_bq", "chi_tieu"),
				Trip("thoi_gian_chay_bq_phut", "chi_tieu"),
				new AnalyticsUnavailableField {
					Code = "chi_phi_nhien_lieu_chua_vat", Kind = "chi_tieu", Debt = "AN-22",
					Reason =
						"Phiếu đổ dầu không lưu thuế suất hay hoá đơn tách VAT, và thuế suất VAT nhiên liệu đổi theo kỳ trong 2025–2026 — dùng chi_phi_nhien_lieu_gom_thue (số tiền trên phiếu, đã gồm thuế).",
				},
				new AnalyticsUnavailableField {
					Code = "chi_phi_cau_duong_chua_vat", Kind = "chi_tieu", Debt = "AN-23",
					Reason =
						"Chi phí cầu đường / gửi xe có danh mục chi (Expense) nhưng không gắn xe, và đơn vị (Expense.AgencyId) trống ở mọi khoản (đo 2026-09-26) — chỉ có tổng toàn công ty, không chia được theo xe hay chi nhánh.",
				},
			],
		};

	/// <summary>Chỉ tiêu phiếu đổ dầu của query_vehicles table=nhien_lieu. (2026-09-26)</summary>
	static AnalyticsMetric FuelMetric(string code, string label, string unit, string definition, string formula,
		string sql, bool estimated = false)
		=> new() {
			Code = code,
			Label = label,
			Unit = unit,
			Definition = definition,
			Formula = formula,
			Sql = sql,
			Status = estimated ? AnalyticsFieldStatus.Estimated : AnalyticsFieldStatus.Available,
		};

	/// <summary>Chỉ tiêu của table=doi_xe (đội xe hiện có, không kỳ). (2026-09-26)</summary>
	static AnalyticsMetric FleetMetric(string code, string label, string unit, string definition, string formula)
		=> new() {
			Code = code,
			Label = label,
			Unit = unit,
			Definition = definition,
			Formula = formula,
			DirectTable = VehicleTables.Fleet,
		};

	/// <summary>
	/// Builds an unavailable entry for a trip dimension or metric. Every caller in Vehicles() gets
	/// the same Debt reference and reason and differs only in code and Kind.
	/// </summary>
	static AnalyticsUnavailableField Trip(string code, string kind)
		=> new() {
			Code = code,
			Kind = kind,
			Debt = "AN-2",
			Reason = "Hệ thống không có bảng chuyến xe (chuyến trong vùng, về trung tâm, xe tuyến) — cần nguồn mới (câu hỏi Q4).",
		};

	/// <summary>
	/// Price topic read directly (DirectRead) from dimension tables rather than a fact table. It
	/// therefore has no FactTable, date fields, diagnostics or time dimensions, and its PriceDim
	/// and PriceMetric entries carry no Sql. Amounts here stay VAT-inclusive. Weights and distances
	/// are converted from grams and metres as the formulas state, so MaxWeight 5,000 g gives
	/// can_den_kg 5 and DistanceMax 30,000 m gives cu_ly_den_km 30.
	/// </summary>
	static AnalyticsTopic Prices()
		=> new() {
			Code = TopicPrices,
			Label = "Bảng giá công khai và phụ phí đang hiệu lực",
			Tool = "get_price_tables",
			Stage = "GĐ C (2026-09-24)",
			Available = true,
			DirectRead = true,
			Source = "analytics.DimPrice, DimRoute, DimLocation, DimFeeConfig, DimGoodsCategory",
			Note =
				$"Chỉ bảng giá CÔNG KHAI (dòng giá của khách mặc định) — bảng giá riêng từng khách không trả (nhạy cảm thương mại). Giá lưu ĐÃ GỒM VAT (cờ gom_vat, đo 2026-09-24 từ code tính cước), khác mọi chỉ tiêu tiền của query_shipments (chưa VAT). Price không có ngày hiệu lực nên chỉ trả bảng đang lưu (AN-8); tham số cước (FeeConfig) thì có ngày hiệu lực. Khối lượng quy từ gram sang kg, cự ly từ mét sang km. Bản chụp đêm của danh mục (freshness).",
			Dimensions = [
				PriceDim("bang", "Bảng", "enum", "(tham số table)", PriceTables.Listed,
					values: PriceTables.All),
				PriceDim("dai_cu_ly", "Dải cự ly", "int", "Route.Id", "3", "dai_cu_ly",
					note: "Mốc km từ (không gồm) – đến (gồm) của Route; cự ly một đơn đo theo cặp phường gửi – nhận."),
				PriceDim("ten_dai", "Tên dải cự ly", "string", "Route.Name", "LADA03"),
				PriceDim("kieu_gia", "Kiểu giá", "enum", "Price.PriceType", "fix_price",
					note:
						"fix_price = trọn gói theo khoảng cân; range_step_price = cộng theo bước trên mốc nền; step_price = không dùng trong báo giá (engine báo lỗi trọng lượng).",
					values: ["fix_price", "range_step_price", "step_price"]),
				PriceDim("loai_hang", "Loại hàng", "int", "Price.GoodsCategoryId", "41", "loai_hang",
					note:
						"Chỉ ở bang_gia_loai_hang: loại hàng có bảng giá riêng theo tuyến × lựa chọn (bỏ hẳn cân)."),
				PriceDim("ten_loai_hang", "Tên loại hàng", "string", "DimGoodsCategory.Name", "Xe máy"),
				PriceDim(
					"tuy_chon", "Lựa chọn trục giá", "string", "GoodsAttributeOption.Label",
					"Xe số",
					note:
						"Cột của bảng giá loại hàng (ví dụ dòng xe); khách chọn một lựa chọn khi tạo đơn."),
				PriceDim("tuy_chon_id", "Mã lựa chọn trục giá", "int", "Price.OptionId", "3"),
				PriceDim("xa_phuong", "Xã/phường (khu vực xa)", "string", "DimLocation.Code", "26734",
					"xa_phuong"),
				PriceDim("ten_xa_phuong", "Tên xã/phường", "string", "DimLocation.Name", "Xã Minh Châu"),
				PriceDim("tinh", "Tỉnh", "string", "DimLocation.ProvinceCode", "01", "tinh"),
				PriceDim("ma", "Mã tham số", "string", "(mã chỉ tiêu tham số)", "ty_le_phi_thu_ho",
					note:
						"Ở phu_phi và dich_vu_cong_them: mỗi dòng là một tham số, ma là mã chỉ tiêu trong catalog này."),
				PriceDim("nhan", "Tên tham số", "string", "(nhãn chỉ tiêu tham số)", "Tỷ lệ phí thu hộ"),
				PriceDim("don_vi", "Đơn vị của tham số", "string", "(đơn vị chỉ tiêu tham số)", "ty_le"),
				PriceDim(
					"nguon", "Nguồn giá trị tham số", "enum",
					"FeeConfig | hằng dự phòng trong code",
					"cau_hinh",
					note:
						"cau_hinh = dòng FeeConfig hiệu lực tại effective_date; mac_dinh_trong_code = chưa cấu hình, hệ thống đang dùng hằng dự phòng trong code (FeeConfigProvider); chua_co = hệ thống chưa có luật/giá trị cho mục này.",
					values: ["cau_hinh", "mac_dinh_trong_code", "chua_co"]),
				PriceDim(
					"hieu_luc_tu", "Hiệu lực từ", "date", "FeeConfig.EffectiveFrom",
					"2026-01-01"),
				PriceDim(
					"hieu_luc_den", "Hiệu lực đến", "date", "FeeConfig.EffectiveTo",
					"2026-12-31"),
				PriceDim("ghi_chu", "Ghi chú", "string", "(luật của tham số)",
					"Tính trên phần thu hộ vượt ngưỡng"),
			],
			Metrics = [
				PriceMetric(
					"don_gia", "Đơn giá", "dong",
					"Giá của dòng bảng giá: trọn gói của khoảng cân (fix_price), giá một bước (range_step_price) hoặc giá của ô loại hàng × lựa chọn.",
					"DimPrice.Value = Price.Value",
					"ĐÃ GỒM VAT (gom_vat = true)."),
				PriceMetric(
					"can_tu_kg", "Cân từ", "kg", "Cận dưới khoảng cân của dòng giá (gồm).",
					"Price.MinWeight (gram) ÷ 1.000"),
				PriceMetric(
					"can_den_kg", "Cân đến", "kg", "Cận trên khoảng cân của dòng giá (gồm).",
					"Price.MaxWeight (gram) ÷ 1.000"),
				PriceMetric(
					"buoc_kg", "Bước cân", "kg",
					"Bước khối lượng khi giá tính theo bước.",
					"Price.StepWeight (gram) ÷ 1.000"),
				PriceMetric(
					"gia_nen", "Giá nền của dòng theo bước", "dong",
					"Ở dòng range_step_price: don_gia LỚN NHẤT trong các dòng fix_price cùng dải — phần cước cố định trước khi cộng bước.",
					"MAX(Value) của các dòng FixPrice cùng Route", "ĐÃ GỒM VAT."),
				PriceMetric(
					"moc_nen_kg", "Mốc nền của dòng theo bước", "kg",
					"Ở dòng range_step_price: can_den_kg của dòng fix_price có don_gia lớn nhất cùng dải — số bước tính từ mốc này.",
					"MaxWeight của dòng FixPrice có Value lớn nhất cùng Route"),
				PriceMetric(
					"cu_ly_tu_km", "Cự ly từ", "km", "Cận dưới dải cự ly (không gồm).",
					"Route.DistanceMin (mét) ÷ 1.000"),
				PriceMetric(
					"cu_ly_den_km", "Cự ly đến", "km", "Cận trên dải cự ly (gồm).",
					"Route.DistanceMax (mét) ÷ 1.000"),
				PriceMetric(
					"so_dong_gia", "Số dòng giá", "dong_gia",
					"Số dòng bảng giá chung theo cân của dải.",
					"COUNT(DimPrice) WHERE GoodsCategoryId IS NULL"),
				PriceMetric(
					"phu_phi_khu_vuc_xa", "Phụ phí khu vực xa", "dong",
					"Phụ phí cộng khi lấy hoặc giao tại xã/phường khu vực xa.",
					"Location.Surcharge", "ĐÃ GỒM VAT như mọi khoản phí."),
				PriceMetric(
					"gia_tri", "Giá trị tham số", "theo_don_vi",
					"Giá trị của tham số ở dòng (đơn vị ở cột don_vi).",
					"FeeConfig.Value hiệu lực tại effective_date, không có thì hằng dự phòng trong code"),
				PriceMetric(
					"he_so_quy_doi_the_tich", "Hệ số quy đổi thể tích", "cm3_per_kg",
					"Khối lượng quy đổi (kg) = dài × rộng × cao (cm) ÷ hệ số này.",
					"FeeConfig VolumetricDivisor (mặc định 6.000)"),
				PriceMetric(
					"thue_suat_vat", "Thuế suất VAT", "ty_le",
					"Thuế suất VAT của cước; giá gồm VAT ÷ (1 + thuế suất) = giá chưa VAT.",
					"FeeConfig VatRate (mặc định 8 %)"),
				PriceMetric(
					"so_xa_khu_vuc_xa", "Số xã/phường khu vực xa", "xa",
					"Số xã/phường bộ 2 cấp có phụ phí khu vực xa.",
					"COUNT(DimLocation) WHERE Level = 3 AND LevelType = 2 AND Surcharge > 0"),
				PriceMetric(
					"nguong_thu_ho", "Ngưỡng thu hộ tính phí", "dong",
					"Tiền thu hộ VƯỢT ngưỡng này mới tính phí thu hộ.",
					"FeeConfig CodFeeThreshold (mặc định 1.000.000)"),
				PriceMetric(
					"ty_le_phi_thu_ho", "Tỷ lệ phí thu hộ", "ty_le",
					"Phí thu hộ = tỷ lệ × tiền thu hộ khi vượt ngưỡng.",
					"FeeConfig CodFeeRate (mặc định 1 %)"),
				PriceMetric(
					"ty_le_phi_khai_gia", "Tỷ lệ phí khai giá (bảo hiểm)", "ty_le",
					"Tham số chừa sẵn cho phí khai giá — hệ thống CHƯA tính phí này trên đơn.",
					"FeeConfig InsuranceFeeRate (mặc định 1 %)"),
				PriceMetric(
					"phi_hoan", "Phí hoàn hàng", "dong",
					"Phí khi hàng hoàn về người gửi — hệ thống chưa có bảng hay luật (0 ở mọi đơn).",
					"(chưa có)"),
				PriceMetric(
					"phu_phi_lay_giao", "Phụ phí lấy/giao tận nơi", "dong",
					"Phụ phí lấy/giao do nhân viên gõ tay trên từng đơn — không có bảng.",
					"OrderFin.PickupSubFee / DeliverySubFee (gõ tay)"),
			],
			Unavailable = [
				new AnalyticsUnavailableField {
					// The unavailable entries here use the Kinds bang and tham_so as well as
					// chi_tieu. Per its reason text, include_history is a parameter: asking for
					// history, or for an effective_date other than today, yields a NO_HISTORY
					// warning instead of older prices, while fee parameters still follow the date.
					Code = "giam_tu_mang", Kind = "bang", Debt = "AN-4",
					Reason =
						"Không có mức giảm khi khách tự mang đến/tự đến lấy (đơn không có cờ hình thức lấy/giao).",
				},
				new AnalyticsUnavailableField {
					Code = "bang_gia_dac_biet", Kind = "bang",
					Reason =
						"Bảng giá riêng của từng khách là nhạy cảm thương mại — không trả qua MCP; tỷ lệ giảm bình quân theo nhóm khách lấy ở query_revenue (giai đoạn 2).",
				},
				new AnalyticsUnavailableField {
					Code = "include_history", Kind = "tham_so", Debt = "AN-8",
					Reason =
						"Price không có ngày hiệu lực — chỉ có bảng đang lưu; include_history hoặc effective_date khác hôm nay trả cảnh báo NO_HISTORY (tham số FeeConfig vẫn theo ngày).",
				},
				new AnalyticsUnavailableField {
					Code = "gia_toi_thieu", Kind = "chi_tieu",
					Reason =
						"Không có giá tối thiểu riêng — cước thấp nhất là dòng fix_price đầu tiên của dải.",
				},
			],
		};

	/// <summary>
	/// Parameters come in the order code, label, type, column, example, then the optional lookup,
	/// values and note. Several calls pass lookup positionally as the sixth argument (dai_cu_ly,
	/// xa_phuong, tinh), so inserting a parameter before lookup would shift those strings without a
	/// compile error. Sql and Join are left unset.
	/// </summary>
	static AnalyticsDimension PriceDim(
		string code,
		string label,
		string type,
		string column,
		string example,
		string? lookup = null,
		IReadOnlyList<string>? values = null,
		string? note = null)
		=> new() {
			Code = code,
			Label = label,
			Type = type,
			Column = column,
			Example = example,
			Lookup = lookup,
			Values = values,
			Note = note,
		};

	/// <summary>
	/// Like PriceDim, leaves Sql unset. The optional note carries the VAT remark on the money
	/// entries don_gia, gia_nen and phu_phi_khu_vuc_xa.
	/// </summary>
	static AnalyticsMetric PriceMetric(
		string code,
		string label,
		string unit,
		string definition,
		string formula,
		string? note = null)
		=> new() {
			Code = code,
			Label = label,
			Unit = unit,
			Definition = definition,
			Formula = formula,
			Note = note,
		};

	/// <summary>
	/// Unlike PriceDim, example comes before column here. Every time dimension in this file passes
	/// its sample value fourth and its column ({date_field}, EventDate, StopDate or RefillDate)
	/// fifth. Both are strings, so a swapped pair still compiles. type is date, week or month, and
	/// sql holds the formatting fragment with its {date} placeholder.
	/// </summary>
	static AnalyticsDimension TimeDim(
		string code,
		string label,
		string type,
		string example,
		string column,
		string? sql = null)
		=> new() {
			Code = code,
			Label = label,
			Type = type,
			Column = column,
			Sql = sql,
			Example = example,
		};

	/// <summary>Mã cũ của chủ đề → mã chính.</summary>
	public static readonly IReadOnlyDictionary<string, string> TopicAliases
		= new Dictionary<string, string>(StringComparer.Ordinal) { ["trips"] = TopicVehicles };

	/// <summary>
	/// Seven ascending edges yield the eight DefaultWeightBinLabels, and the last label is
	/// open-ended. Per the bac_can note, each edge is an inclusive upper bound: 5 kg falls in 0-5,
	/// 5.2 kg in 5-10, and 1,200 kg in 1000+. Edges and labels must change together.
	/// </summary>
	public static readonly IReadOnlyList<decimal> DefaultWeightBinsKg = [
		5m, 10m, 25m, 50m, 100m, 300m, 1_000m,
	];

	/// <summary>
	/// Values of the weight-bin dimensions in Shipments, Claims, Hubs and Stops, including
	/// bac_can_lon_nhat_tai_diem.
	/// </summary>
	public static readonly IReadOnlyList<string> DefaultWeightBinLabels = [
		"0-5", "5-10", "10-25", "25-50", "50-100", "100-300", "300-1000", "1000+",
	];

	/// <summary>
	/// Built once during static initialization of the class. Static field initializers run in
	/// textual order, so StopCountBins and DefaultWeightBinLabels, which the factories read, must
	/// stay declared above this line. Moved above them, this initializer would leave the Values of
	/// the bin dimensions null.
	/// </summary>
	public static IReadOnlyList<AnalyticsTopic> Topics { get; } = BuildTopics();

	/// <summary>Mốc ngày 0 của chẩn đoán min_day của FuelFact. (2026-09-26, GĐ D)</summary>
	public static readonly DateOnly FuelMinDayEpoch = new(2000, 1, 1);

	/// <summary>Bảng các bảng đội xe / nhiên liệu read-only (GĐ D — thay T4 query_trips).</summary>
	public static class VehicleTables
	{
		/// <summary>
		/// nhien_lieu and doi_xe are the two table choices named in the Vehicles note. FleetMetric
		/// tags fleet metrics with Fleet as their DirectTable. Every code in FleetDimensions is
		/// also a dimension of the Vehicles topic. This nested class initializes on its first use,
		/// so Vehicles() can read it regardless of declaration order.
		/// </summary>
		public const string Fuel = "nhien_lieu";

		public const string Fleet = "doi_xe";

		public static readonly IReadOnlyList<string> All = [Fuel, Fleet];

		/// <summary>Chiều dùng được ở table=doi_xe.</summary>
		public static readonly IReadOnlyList<string> FleetDimensions
			= ["chi_nhanh", "buu_cuc", "xe_ma", "mau_xe", "tai_trong_dang_ky"];
	}

	/// <summary>Mã chẩn đoán của query_shipments.</summary>
	public static class ShipmentDiagnostics
	{
		/// <summary>
		/// Eleven keys matching the Diagnostics dictionary of Shipments(). rows, cancelled,
		/// source_no_branch and dest_no_branch reappear in ClaimDiagnostics under the same strings
		/// but with claim-specific SQL; cancelled, for example, tests f.IsCancelled here and
		/// f.Status there.
		/// </summary>
		public const string Rows = "rows";
		public const string SenderLevel3 = "sender_level3";
		public const string ReceiverLevel3 = "receiver_level3";
		public const string NoFeeLines = "no_fee_lines";
		public const string Cancelled = "cancelled";
		public const string SourceActor = "source_actor";
		public const string SourceNone = "source_none";
		public const string DestActor = "dest_actor";
		public const string DestNone = "dest_none";
		public const string SourceNoBranch = "source_no_branch";
		public const string DestNoBranch = "dest_no_branch";
	}

	/// <summary>Mã chẩn đoán của query_vehicles table=nhien_lieu.</summary>
	public static class FuelDiagnostics
	{
		/// <summary>
		/// Thirteen keys matching Vehicles().Diagnostics. heavy_payload compares against
		/// HeavyPayloadKgSql, the SQL spelling of HeavyPayloadKg, so the two must change together.
		/// min_day is the day count from the epoch literal in its fragment, which must equal
		/// FuelMinDayEpoch; adding it to FuelMinDayEpoch gives the earliest refill date. With no
		/// rows, ISNULL also yields 0, so a 0 alone cannot tell an empty selection from a refill on
		/// the epoch day.
		/// </summary>
		public const string Rows = "rows";
		public const string Pending = "pending";
		public const string OdoFirst = "odo_first";
		public const string OdoNotPositive = "odo_nonpos";
		public const string OdoTooLong = "odo_long";
		public const string AgencyNone = "agency_none";
		public const string NoBranch = "no_branch";
		public const string NoPayload = "no_payload";
		public const string PayloadAsKg = "payload_as_kg";
		public const string NoModel = "no_model";
		public const string Duplicates = "duplicates";
		public const string HeavyPayload = "heavy_payload";
		public const string MinDay = "min_day";
	}

	/// <summary>Mã chẩn đoán của query_hub_throughput.</summary>
	public static class HubDiagnostics
	{
		/// <summary>
		/// Nine keys matching Hubs().Diagnostics. not_in_fact counts events whose ChargeWeightKg is
		/// null, the rows that add no weight to tong_kg and get no bac_can bin. source_none counts
		/// a zero SourceAgencyId, which the nguon dimension reports as null through NULLIF.
		/// </summary>
		public const string Rows = "rows";
		public const string ByActor = "by_actor";
		public const string NotInFact = "not_in_fact";
		public const string WithoutInbound = "without_inbound";
		public const string RepeatScans = "repeat_scans";
		public const string OpenInbound = "open_inbound";
		public const string ForDelivery = "for_delivery";
		public const string SourceNone = "source_none";
		public const string SourceNoBranch = "source_no_branch";
	}

	/// <summary>Mã chẩn đoán của query_revenue.</summary>
	public static class RevenueDiagnostics
	{
		/// <summary>
		/// Six keys matching Revenue().Diagnostics. Every key except no_discount_band and
		/// discount_over_list is also a shipment diagnostic with identical SQL.
		/// </summary>
		public const string Rows = "rows";
		public const string NoDiscountBand = "no_discount_band";
		public const string DiscountOverList = "discount_over_list";
		public const string SourceActor = "source_actor";
		public const string SourceNone = "source_none";
		public const string SourceNoBranch = "source_no_branch";
	}

	/// <summary>Mã chẩn đoán của query_stops.</summary>
	public static class StopDiagnostics
	{
		/// <summary>
		/// Nine keys matching Stops().Diagnostics. agency_none counts AgencyId 0, which the buu_cuc
		/// dimension reports as null through NULLIF. no_branch needs the Agency join for its ag
		/// alias.
		/// </summary>
		public const string Rows = "rows";
		public const string AgencyAddress = "agency_address";
		public const string Burst = "burst";
		public const string Level3 = "level3";
		public const string AgencyActor = "agency_actor";
		public const string AgencyNone = "agency_none";
		public const string NoBranch = "no_branch";
		public const string GapMin = "gap_min";
		public const string GapMax = "gap_max";
	}
}
