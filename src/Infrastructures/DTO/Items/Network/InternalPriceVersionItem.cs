using System;
using System.Collections.Generic;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Services.Network;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

/// <summary>
/// Phien ban bang gia noi bo. <c>Kind</c> phan biet 3 loai: mua (PURCHASE) /
/// lay hang (PICKUP) / giao hang (DELIVERY). <c>DisplayStatusName</c> la nhan
/// da tinh khi tra Detail.
/// </summary>
public class InternalPriceVersionItem
{
    public int Id { get; set; }
    public InternalPriceTableKind Kind { get; set; }
    /// <summary>
    /// KindCode and KindName are display text sent alongside Kind. They default to empty strings,
    /// so serialized output never carries null for them.
    /// </summary>
    public string KindCode { get; set; } = string.Empty;
    public string KindName { get; set; } = string.Empty;

    public string VersionCode { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Note { get; set; }

    /// <summary>
    /// Status is the stored state. DisplayStatus and its label are separate fields, so the label
    /// shown can differ from the stored state.
    /// </summary>
    public InternalPriceVersionStatus Status { get; set; }
    public InternalPriceDisplayStatus DisplayStatus { get; set; }
    public string DisplayStatusName { get; set; } = string.Empty;

    public DateTime EffectiveFrom { get; set; }
    /// <summary>
    /// EffectiveTo and EffectiveEnd are both nullable and separate from each other; null means no
    /// value has been set for that end.
    /// </summary>
    public DateTime? EffectiveTo { get; set; }
    public DateTime? EffectiveEnd { get; set; }

    public InternalPriceScopeType ScopeType { get; set; }
    public string ScopeLabel { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate it without a check.
    /// Read it together with ScopeType.
    /// </summary>
    public List<int> ScopeAgencyIds { get; set; } = new();

    /// <summary>Khung tuong minh / khung gia soan sao.</summary>
    public InternalPriceGenerationMode GenerationMode { get; set; }

    /// <summary>He so giai truc tiep khung gia soan sao (true-up).</summary>
    public decimal? DefaultCoefficient { get; set; }

    /// <summary>Buoc lam tron gia sinh (0 = khong lam tron).</summary>
    public int RoundingStep { get; set; }

    /// <summary>Moc chot gia goc (B4.3): bang cu tra Basic/BasicAmount tai day.</summary>
    public DateTimeOffset BaseSnapshotAt { get; set; }

    /// <summary>Bang bao no theo duong phia sau (true-up); khu = ban ghi goc cung Kind.</summary>
    public int? SourceVersionId { get; set; }

    /// <summary>
    /// Display companion to SourceVersionId; both are nullable.
    /// </summary>
    public string? SourceVersionCode { get; set; }

    /// <summary>
    /// Summary counts, so list views can show them without loading the cells.
    /// </summary>
    public int CellCount { get; set; }
    public int OverriddenCount { get; set; }

    /// <summary>
    /// CreatedBy and UpdatedBy are non-nullable ints, so an unset user reads as 0. The matching
    /// user names default to empty strings.
    /// </summary>
    public int CreatedBy { get; set; }
    public string CreatedByUserName { get; set; } = string.Empty;
    public DateTimeOffset? CreatedTime { get; set; }
    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = string.Empty;
    public DateTimeOffset? UpdatedTime { get; set; }

    /// <summary>
    /// The approval and cancellation fields are all nullable and hold values only once that action
    /// is recorded.
    /// </summary>
    public string? ApprovedByUserName { get; set; }
    public DateTimeOffset? ApprovedAt { get; set; }
    public string? CancelledByUserName { get; set; }
    public DateTimeOffset? CancelledAt { get; set; }
    public string? CancelReason { get; set; }
}

/// <summary>Mot o trong ma tran bang gia noi bo.</summary>
public class InternalPriceCellItem
{
    public int Id { get; set; }
    /// <summary>Null khi bang chi theo cot (TOP/pickup/Basic).</summary>
    public int? RouteId { get; set; }
    public string? RouteName { get; set; }
    /// <summary>
    /// A cell is placed by route, price type and a weight band from MinWeight to MaxWeight.
    /// StepWeight is carried with the band.
    /// </summary>
    public PriceType PriceType { get; set; }
    public string WeightLabel { get; set; } = string.Empty;
    public int MinWeight { get; set; }
    public int MaxWeight { get; set; }
    public int StepWeight { get; set; }

    /// <summary>Gia goc tra nguyen van (Basic).</summary>
    public decimal BasePrice { get; set; }

    /// <summary>Gia goc TAI THOI DIEM XEM (doi chieu tin).</summary>
    public decimal? CurrentBasePrice { get; set; }

    /// <summary>He so nhan tren gia goc; Null = cell tu nhap.</summary>
    public decimal? Coefficient { get; set; }

    /// <summary>Gia bang (hieu luc): da giai tu he so hoac tu nhap.</summary>
    public decimal Value { get; set; }

    /// <summary>True = hieu chinh bang lenh rieng (xem SnapshotAt + audit).</summary>
    public bool IsOverridden { get; set; }

    /// <summary>
    /// SortOrder fixes display order independently of Id.
    /// </summary>
    public int SortOrder { get; set; }
}

/// <summary>Hang (duong) tham chieu cho luoi hien thi.</summary>
public class InternalPriceMatrixRow
{
    /// <summary>
    /// Every key here is nullable, so a row can be identified by route, by distance range, or by
    /// label alone.
    /// </summary>
    public int? RouteId { get; set; }
    public int? DistanceMin { get; set; }
    public int? DistanceMax { get; set; }
    public string Label { get; set; } = string.Empty;
}

/// <summary>Cot (khoang can / PriceType) tham chieu cho luoi hien thi.</summary>
public class InternalPriceMatrixColumn
{
    public PriceType PriceType { get; set; }
    public int MinWeight { get; set; }
    public int MaxWeight { get; set; }
    public string Label { get; set; } = string.Empty;
    /// <summary>
    /// Unit can be "%", so the Min/Max bounds of a column are not always weights in kilograms.
    /// </summary>
    public string Unit { get; set; } = string.Empty; // "kg" / "%"
}

/// <summary>
/// Dong lech khung (B3.4 soi thu cong): chi hien thi — chonGiuGiaCu thi BO QUA.
/// </summary>
public class InternalPriceFrameDiffItem
{
    public string KindName { get; set; } = string.Empty;
    public InternalPriceFrameDiffKind Kind { get; set; }
    public int? RouteId { get; set; }
    public string? RouteName { get; set; }
    public PriceType PriceType { get; set; }
    public int MinWeight { get; set; }
    public int MaxWeight { get; set; }
    /// <summary>
    /// Snapshot and current values come in pairs so the message can show both sides. Each side is
    /// nullable, so either one may be absent.
    /// </summary>
    public decimal? SnapshotBasePrice { get; set; }
    public decimal? CurrentBasePrice { get; set; }
    public int? SnapshotStepWeight { get; set; }
    public int? CurrentStepWeight { get; set; }
    public string Message { get; set; } = string.Empty;
}

/// <summary>Co hanh dong kha dung cho phien ban (goi Block truoc).</summary>
public class InternalPriceVersionActions
{
    /// <summary>
    /// All flags default to false, so an Actions object that is never filled permits nothing.
    /// </summary>
    public bool CanEdit { get; set; }
    public bool CanApprove { get; set; }
    public bool CanCancel { get; set; }
    public bool CanSetEffectiveTo { get; set; }
    public bool CanCopy { get; set; }
}

/// <summary>
/// Chi tiet phien ban kem diem tham chieu.
/// </summary>
public class InternalPriceVersionDetail
{
    /// <summary>
    /// Version starts as an empty item rather than null, even before it is populated.
    /// </summary>
    public InternalPriceVersionItem Version { get; set; } = new();
    public List<InternalPriceCellItem> Cells { get; set; } = new();

    /// <summary>Khung hang/cot cua khoang (cho luoi ma tran); cell la "diem trong khung".</summary>
    public List<InternalPriceMatrixRow> Rows { get; set; } = new();
    public List<InternalPriceMatrixColumn> Columns { get; set; } = new();

    /// <summary>Agency trong pham vi (CHI_LIEN_CAN); rong = KHU thi Url rong.</summary>
    public List<InternalPriceAgencyOption> ScopeAgencies { get; set; } = new();

    public InternalPriceVersionActions Actions { get; set; } = new();

    /// <summary>Dong lech giua khung phien ban vs khung dang SONG (B3.4 soi thu cong).</summary>
    public List<InternalPriceFrameDiffItem> FrameDiffs { get; set; } = new();

    /// <summary>Neu non-khu deu la kind:0 → CANH BAO (khong chan rieng, chan chung khi Duyet).</summary>
    public List<string> FrameWarnings { get; set; } = new();

    /// <summary>Khung khop hoan toan khung dang song → Y/N de ngan Duyet.</summary>
    public bool IsFrameAligned { get; set; }

    /// <summary>Ly do CHAN cung khi bam Duyet (rong = duyet duoc) — quyet ma tang Service.</summary>
    public List<string> ApprovalBlockers { get; set; } = new();

    /// <summary>Canh bao rieng khi Duyet (vd bang goi khu da song tren duong de trong).</summary>
    public List<string> ApprovalWarnings { get; set; } = new();
}

/// <summary>
/// Cap tham chieu phien ban (dung cho ket qua doi chieu can bang) — doc duy nhat.
/// </summary>
public class InternalPriceVersionRef
{
    public int Id { get; set; }
    public string VersionCode { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public InternalPriceTableKind Kind { get; set; }
    public InternalPriceVersionStatus Status { get; set; }
    public DateTime EffectiveFrom { get; set; }
    public DateTime? EffectiveTo { get; set; }
    public InternalPriceScopeType ScopeType { get; set; }
    public bool IsDraftPreview { get; set; }
}

/// <summary>Khoan trich (luong da tinh truoc): so tien HOAC phan tram — khong tron. Bien phan tich chi doc.</summary>
public class InternalPriceRetainItem
{
    /// <summary>
    /// Both parts are nullable. Readers should check which one is set rather than assume one of
    /// them.
    /// </summary>
    public decimal? Amount { get; set; }
    public decimal? Percent { get; set; }
}

/// <summary>Mot dong khung gia (duong × can) cua bang can bang 4 bang gia (anh ky: Basic la nguon).</summary>
public class InternalPriceBalanceRowItem
{
    public int RouteId { get; set; }
    public string? RouteName { get; set; }
    public PriceType PriceType { get; set; }
    public string WeightLabel { get; set; } = string.Empty;
    public int MinWeight { get; set; }
    public int MaxWeight { get; set; }
    /// <summary>StepWeight cua DONG BO (basic ?? 10) — chi doc/hien thi; bien phan tich. Dong duy nhat basic (route int.MaxValue) mac 10.</summary>
    public int StepWeight { get; set; }

    /// <summary>Doi chieu dong tai can tren (chieu can tren Phat tu ma tran nay).</summary>
    public int UpperWeight { get; set; }

    /// <summary>Bang niem yet (PURCHASE/Base), null = dong khong do (can WARNING).</summary>
    public decimal ListedPrice { get; set; }
    /// <summary>
    /// These three are nullable, so a missing cell shows as absent rather than as a zero price.
    /// </summary>
    public decimal? PurchasePrice { get; set; }
    public decimal? PickupFee { get; set; }
    public decimal? DeliveryFee { get; set; }

    /// <summary>4 gia tai cuoi dai (co thi hien; can tren = cuoi dai).</summary>
    public decimal? ListedAtUpper { get; set; }
    public decimal? PurchaseAtUpper { get; set; }
    public decimal? PickupAtUpper { get; set; }
    public decimal? DeliveryAtUpper { get; set; }

    /// <summary>Soi Phat: TruocTran = TREN tran agency mua (vo bo); DuoiDay = &lt; soan. Dong thuong / chua soan = null (khong soi).</summary>
    public InternalPriceBalanceLevel Level { get; set; }

    /// <summary>Khoan trich — khong null (vo value)/chua soan = 0d; BASIC dong duy nhat = {0,0}; basic bang dong duy nhat = default (tu 0).</summary>
    public InternalPriceRetainItem AgencySells { get; set; } = new();
    public InternalPriceRetainItem LadaSells { get; set; } = new();
    public InternalPriceRetainItem AgencySellsAtUpper { get; set; } = new();
    public InternalPriceRetainItem LadaSellsAtUpper { get; set; } = new();

    public List<string> Notes { get; set; } = new();
}

/// <summary>
/// Ket qua doi chieu can bang 4 bang gia (tin Phat/Lada tra lai cho Agency mua).
/// Chi doc — khong ghi DB, khong AuditService (bien phan tich thuan tuy). Khung vs khung
/// (khong nguoi cu): PURCHASE la nguon ky luc (3-way con lai CHI thong bao Warning, khong chan Level).
/// Loi (Error) CHAN cung ket qua; Cong (Warning) chi bao dong.
/// </summary>
public class InternalPriceBalanceItem
{
    /// <summary>Ngay tra cuu — ngay tra cuu thi dung ngay; ngay lich su thi dung cho do (B3 anh 4).</summary>
    public DateTime Date { get; set; }

    /// <summary>Agency nao.</summary>
    public int? AgencyId { get; set; }
    public string AgencyName { get; set; } = string.Empty;

    /// <summary>
    /// Initialised with null!, so these stay null until assigned. Member access before assignment
    /// throws NullReferenceException.
    /// </summary>
    public InternalPriceVersionRef Purchase { get; set; } = null!;
    public InternalPriceVersionRef Pickup { get; set; } = null!;
    public InternalPriceVersionRef Delivery { get; set; } = null!;
    public decimal MinRetainPercent { get; set; }

    public List<InternalPriceBalanceRowItem> Rows { get; set; } = new();
    public List<string> Messages { get; set; } = new();

    /// <summary>Dem loi/canh bao (cho Notification/dashboard/hang doi theo doi — may/lap lich hoac tac nhan nguoi ngoai dung).</summary>
    public int NegativeCount { get; set; }
    public int BelowThresholdCount { get; set; }
    public int IncompleteCount { get; set; }
}

/// <summary>
/// Muc gia ban ra cua cot khung ngay tra cuu cho mot agency (bang bao tai
/// <c>EffectiveFrom</c>, bang khu phu ti do). <see cref="Value"/> nguyen trong moi
/// truong hop: bang hinh <c>Value &lt; 0</c> la HUY CHO (quy uoc ma tra cuu Legacy).
/// </summary>
public class InternalPriceAgencyCellItem
{
    /// <summary>Null khi bang dang tra la bang goc <c>Basic</c> chua cot.</summary>
    public int? RouteId { get; set; }
    public string? RouteName { get; set; }
    public PriceType PriceType { get; set; }
    public int MinWeight { get; set; }
    public int MaxWeight { get; set; }
    public decimal Value { get; set; }

    public string WeightLabel { get; set; } = string.Empty;
}

/// <summary>Khoang gia ap dung cua mot agency: khung mac dinh + muc gia ban ra.</summary>
public class InternalPriceAgencyVersionItem
{
    public int Id { get; set; }
    public string VersionCode { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public DateTime EffectiveFrom { get; set; }
    public DateTime? EffectiveTo { get; set; }

    /// <summary>
    /// Khi nao thi khoang nay co hieu luc. Khac <see cref="EffectiveFrom"/> voi ban ghi
    /// bang bao sau ngay ap dung (anh "ghi truoc de o do"): ngay ghi la
    /// <see cref="EffectiveFrom"/>, ngay hieu luc la <see cref="AppliesFrom"/>.
    /// </summary>
    public DateTime AppliesFrom { get; set; }

    public bool IsAgencySpecific { get; set; }

    /// <summary>Toan bo o cua khung — thu vao episode tap trung khi gap con so.</summary>
    public List<InternalPriceAgencyCellItem> Cells { get; set; } = new();

    /// <summary>Cai xuong khung — Label cot tra positional, khop Cells (chi doc).</summary>
    public List<InternalPriceMatrixRow> Rows { get; set; } = new();

    /// <summary>Cai ca khung — khong bang nay cot Cc hien "Cot 1..N" (chi doc).</summary>
    public List<InternalPriceMatrixColumn> Columns { get; set; } = new();
}

/// <summary>Mot bang gia va khoang dang hieu luc cua agency cho bang do.</summary>
public class InternalPriceApplicableTable
{
    public InternalPriceTableKind Kind { get; set; }
    public string KindCode { get; set; } = string.Empty;
    public string KindName { get; set; } = string.Empty;
    /// <summary>
    /// Nullable because an agency can have no applicable version of this kind on the lookup date.
    /// </summary>
    public InternalPriceAgencyVersionItem? Current { get; set; }

    /// <summary>
    /// Khoang tuong lai da ghi truoc cho agency nay (Status=1 + AppliesFrom > ngay tra
    /// cuu) — node "Meo": lich su/gia bang ap ngay tra cuu tu dong sang no. Null khi
    /// chon san tai ngay (<see cref="Current"/> la khoang duoc chon).
    /// </summary>
    public InternalPriceAgencyVersionItem? Upcoming { get; set; }
}

/// <summary>
/// Gia ap dung cua mot agency tai ngay tra cuu — <strong>cung</strong> quy tac va
/// <strong>cung</strong> du lieu voi may ban <c>Api/DrivingRoutes/ListPrices.cs</c>:
/// khoang hieu luc theo ngay ghi
/// (khong phai ngay hien thuc cua ban ghi), GRID/manual uu tien theo ngay ranh,
/// Legacy chi lap khi khong co tuyen nao trong khung dang doc, so CHU nguyen.
/// </summary>
public class InternalPriceApplicableItem
{
    public DateTime Date { get; set; }
    public int AgencyId { get; set; }
    public string AgencyName { get; set; } = string.Empty;
    public string AgencyCode { get; set; } = string.Empty;

    /// <summary>4 bang gia theo thu tu mua / lay hang / giao hang / doi tra.</summary>
    public List<InternalPriceApplicableTable> Tables { get; set; } = new();
}
