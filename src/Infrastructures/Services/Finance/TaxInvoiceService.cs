/*
 * Manages tax invoices that are linked one-to-one to customer reconciliation slips. An invoice is
 * created as a Draft, with its amounts derived from the slip. Status changes can attach a PDF, and
 * invoices can be read and deleted. Creation checks the model, the slip's status, that no live
 * invoice exists for the slip and that the VAT info belongs to the slip's customer. It then splits
 * the slip's VAT-inclusive total using a configured rate and saves both the invoice and the slip's
 * back-reference. Status updates go through a forward-only transition check, and reads map
 * entities to items with a resolved PDF URL and per-user flags.
 */
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance
{
    /// <summary>
    /// Implement dịch vụ hóa đơn thuế.
    /// </summary>
    public class TaxInvoiceService : ITaxInvoiceService
    {
        /// <summary>
        /// Every query on this repository filters on IsDeleted, so soft-deleted invoices are
        /// ignored both by lookups and by the duplicate check in CreateTaxInvoiceAsync.
        /// </summary>
        private readonly IRepository<Lada.Framework.Data.Domains.Finance.TaxInvoice> _taxInvoiceRepository;
        /// <summary>
        /// Slips are loaded here for validation and then updated to hold or clear their
        /// TaxInvoiceId back-reference.
        /// </summary>
        private readonly IRepository<Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlip> _slipRepository;
        private readonly IRepository<Lada.Framework.Data.Domains.Crm.VatInfo> _vatInfoRepository;
        /// <summary>
        /// Used only to remove the media record of a replaced or deleted PDF; new PDFs are stored
        /// through the document service instead.
        /// </summary>
        private readonly IRepository<Lada.Framework.Data.Domains.Medias.Media> _mediaRepository;
        /// <summary>
        /// Stores uploaded PDFs and turns stored system paths into URLs for the returned items.
        /// </summary>
        private readonly IDocumentService _documentService;
        private readonly IAppConfigService _appConfigService;
        /// <summary>
        /// Supplies the role names that decide the CanUpdate flag on returned items.
        /// </summary>
        private readonly IUserService _userService;

        public TaxInvoiceService(
            IRepository<Lada.Framework.Data.Domains.Finance.TaxInvoice> taxInvoiceRepository,
            IRepository<Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlip> slipRepository,
            IRepository<Lada.Framework.Data.Domains.Crm.VatInfo> vatInfoRepository,
            IRepository<Lada.Framework.Data.Domains.Medias.Media> mediaRepository,
            IDocumentService documentService,
            IAppConfigService appConfigService,
            IUserService userService)
        {
            _taxInvoiceRepository = taxInvoiceRepository;
            _slipRepository = slipRepository;
            _vatInfoRepository = vatInfoRepository;
            _mediaRepository = mediaRepository;
            _documentService = documentService;
            _appConfigService = appConfigService;
            _userService = userService;
        }

        /// <summary>
        /// Tạo hóa đơn thuế mới (chỉ tạo thông tin master, chưa có PDF).
        /// </summary>
        public async Task<TaxInvoiceResult> CreateTaxInvoiceAsync(CreateTaxInvoiceModel model, Lada.Framework.Infrastructures.CurrentUser currentUser)
        {
            // The result is filled on every path, but early error returns leave TaxInvoiceId
            // unset, so callers should check Result before reading it.
            var result = new TaxInvoiceResult();

            try
            {
                // Validate input
                var errors = model.Validate();
                // All validation messages are joined with "; " into one message, and nothing is
                // read from the database when any exist.
                if (errors.Any())
                {
                    result.Result = Lada.Framework.DTO.Result.Error;
                    result.Message = string.Join("; ", errors);
                    return result;
                }

                // Kiểm tra phiếu đối soát
                var slip = await _slipRepository.Query()
                    .Include(x => x.Customer)
                    .FirstOrDefaultAsync(x => x.Id == model.CustomerReconciliationSlipId);

                // The slip lookup does not filter on IsDeleted, unlike the invoice lookups in this
                // class.
                if (slip == null)
                {
                    result.Result = Lada.Framework.DTO.Result.Error;
                    result.Message = "Phiếu đối soát không tồn tại";
                    return result;
                }

                // Only Draft and Rejected slips are refused; a slip in any other status may
                // receive an invoice.
                if (slip.Status == Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlipStatus.Rejected || 
                    slip.Status == Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlipStatus.Draft)
                {
                    result.Result = Lada.Framework.DTO.Result.Error;
                    result.Message = "Không thể tạo hóa đơn thuế cho phiếu đối soát ở trạng thái nháp hoặc đã bị từ chối";
                    return result;
                }

                // Kiểm tra xem phiếu đối soát đã có hóa đơn thuế chưa
                var existingInvoice = await _taxInvoiceRepository.Query()
                    .FirstOrDefaultAsync(x => x.CustomerReconciliationSlipId == model.CustomerReconciliationSlipId && !x.IsDeleted);
                
                // Only a live invoice blocks creation, so a slip whose invoice was deleted can get
                // a new one. This check and the insert are separate queries; SQL error 2601 at
                // save time is caught below and reported with a similar message.
                if (existingInvoice != null)
                {
                    result.Result = Lada.Framework.DTO.Result.Error;
                    result.Message = "Phiếu đối soát này đã có hóa đơn thuế";
                    return result;
                }

                // Kiểm tra VAT Info
                var vatInfo = await _vatInfoRepository.Query()
                    .FirstOrDefaultAsync(x => x.Id == model.VatInfoId);

                if (vatInfo == null)
                {
                    result.Result = Lada.Framework.DTO.Result.Error;
                    result.Message = "Thông tin VAT không tồn tại";
                    return result;
                }

                // The VAT record must belong to the slip's customer; a VAT record that exists but
                // belongs to another customer is refused.
                if (vatInfo.CustomerId != slip.CustomerId)
                {
                    result.Result = Lada.Framework.DTO.Result.Error;
                    result.Message = "Thông tin VAT không thuộc khách hàng của phiếu đối soát";
                    return result;
                }

                // Tính toán số tiền
                // Số tiền trên phiếu đối soát là số tiền đã cộng VAT
                var totalAmountIncludingVat = slip.TotalFeeAmount;
                var vatRate = await GetVatRateAsync();
                // The slip total is treated as VAT-inclusive and divided by one plus the rate as a
                // fraction. With a TotalFeeAmount of 108 and a rate of 8, 108 / 1.08 gives 100
                // excluding VAT. A rate of 0 leaves the whole total as the net amount.
                var totalAmountExcludingVat = totalAmountIncludingVat / (1 + vatRate / 100);
                // VAT is taken as the difference from the total rather than as rate times net, so
                // the two parts add back to the slip total. In the example, 108 - 100 gives a
                // VatAmount of 8.
                var vatAmount = totalAmountIncludingVat - totalAmountExcludingVat;

                // Tạo hóa đơn thuế (chỉ tạo thông tin master)
                var taxInvoice = new TaxInvoice
                {
                    CustomerReconciliationSlipId = model.CustomerReconciliationSlipId,
                    VatInfoId = model.VatInfoId,
                    Status = Lada.Framework.Data.Domains.Finance.TaxInvoiceStatus.Draft,
                    TotalAmount = totalAmountExcludingVat,
                    VatRate = vatRate,
                    VatAmount = vatAmount,
                    TotalAmountIncludingVat = totalAmountIncludingVat,
                    Note = model.Note,
                    CreatedBy = currentUser.UserId,
                    CreatedByUserName = currentUser.UserName,
                    CreatedTime = DateTimeOffset.Now
                };

                // The invoice is inserted first because the slip's TaxInvoiceId is set from
                // taxInvoice.Id right after this call. The insert and the slip update are two
                // separate repository calls.
                await _taxInvoiceRepository.InsertAsync(taxInvoice);
                
                // Cập nhật slip với tax_invoice_id
                slip.TaxInvoiceId = taxInvoice.Id;
                // Writes the back-reference that DeleteTaxInvoiceAsync later clears.
                await _slipRepository.UpdateAsync(slip);

                result.Result = Lada.Framework.DTO.Result.Success;
                result.Message = "Tạo hóa đơn thuế thành công";
                result.TaxInvoiceId = taxInvoice.Id;
                result.Status = (int)taxInvoice.Status;
                // StatusName comes from the enum value's description for display, and Status
                // carries its numeric value.
                result.StatusName = EnumHelper.GetDescription(taxInvoice.Status);
            }
            catch (DbUpdateException ex) when (ex.InnerException is Microsoft.Data.SqlClient.SqlException sqlEx && sqlEx.Number == 2601)
            {
                // SQL Server error 2601 is a duplicate key in a unique index. It is reported as
                // the slip already having an invoice, with Error rather than the generic Failure
                // used for other exceptions.
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = "Phiếu đối soát này đã có hóa đơn thuế. Vui lòng kiểm tra lại.";
                return result;
            }
            catch (Exception ex)
            {
                // Any other exception becomes Failure with the exception message appended,
                // separating unexpected errors from the Error results of validation.
                result.Result = Lada.Framework.DTO.Result.Failure;
                result.Message = $"Lỗi khi tạo hóa đơn thuế: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// Cập nhật trạng thái hóa đơn thuế (upload PDF khi chuyển trạng thái > Draft).
        /// </summary>
        public async Task<TaxInvoiceResult> UpdateTaxInvoiceStatusAsync(UpdateTaxInvoiceStatusModel model, Lada.Framework.Infrastructures.CurrentUser currentUser)
        {
            var result = new TaxInvoiceResult();

            try
            {
                // Validate input
                var errors = model.Validate();
                if (errors.Any())
                {
                    result.Result = Lada.Framework.DTO.Result.Error;
                    result.Message = string.Join("; ", errors);
                    return result;
                }

                // Kiểm tra hóa đơn thuế
                var taxInvoice = await _taxInvoiceRepository.Query()
                    .Include(x => x.CustomerReconciliationSlip)
                    .Include(x => x.VatInfo)
                    .FirstOrDefaultAsync(x => x.Id == model.TaxInvoiceId && !x.IsDeleted);

                // A soft-deleted invoice is reported the same way as one that never existed.
                if (taxInvoice == null)
                {
                    result.Result = Lada.Framework.DTO.Result.Error;
                    result.Message = "Hóa đơn thuế không tồn tại";
                    return result;
                }

                // Kiểm tra transition trạng thái hợp lệ
                var newStatus = (Lada.Framework.Data.Domains.Finance.TaxInvoiceStatus)model.Status;
                // model.Status is an int cast directly to the enum. An undefined number is refused
                // by the transition check, because no branch accepts it as a target.
                if (!IsValidStatusTransition(taxInvoice.Status, newStatus))
                {
                    result.Result = Lada.Framework.DTO.Result.Error;
                    result.Message = $"Không thể chuyển từ trạng thái {EnumHelper.GetDescription(taxInvoice.Status)} sang {EnumHelper.GetDescription(newStatus)}";
                    return result;
                }

                // Upload PDF nếu chuyển từ Draft lên status khác
                var hasFiles = model.Files != null && model.Files.Count > 0;
                // Moving to any status above Draft needs a PDF, either in this request or already
                // stored as MediaId. For example, Draft to Issued with no files and no MediaId
                // returns an error. The comparison uses the enum's numeric order.
                if (newStatus > Lada.Framework.Data.Domains.Finance.TaxInvoiceStatus.Draft && !hasFiles)
                {
                    // Chỉ bắt buộc upload PDF nếu chưa có MediaId
                    if (!taxInvoice.MediaId.HasValue)
                    {
                        result.Result = Lada.Framework.DTO.Result.Error;
                        result.Message = "Cần upload file PDF hóa đơn";
                        return result;
                    }
                }

                // Upload PDF nếu có file
                if (newStatus > Lada.Framework.Data.Domains.Finance.TaxInvoiceStatus.Draft && hasFiles)
                {
                    // Only the first file is stored and any others are ignored. When the target
                    // status is Draft, uploaded files are ignored entirely.
                    var file = model.Files![0];
                    
                    // Xử lý và lưu document
                    var documentOptions = new Lada.Framework.DTO.Models.Media.DocumentSaveOptions
                    {
                        DocumentType = Lada.Framework.Data.Enums.DocumentType.Document,
                        DocumentFormat = Lada.Framework.Data.Enums.DocumentFormat.PDF,
                        SaveToDatabase = true,
                        AltText = $"Hóa đơn thuế - {model.InvoiceNumber}",
                        Caption = $"File PDF hóa đơn thuế số {model.InvoiceNumber}",
                        DisplayOrder = 1,
                        CreatedBy = currentUser.UserId,
                        CreatedByUserName = currentUser.UserName,
                        UpdatedBy = currentUser.UserId,
                        UpdatedByUserName = currentUser.UserName
                    };

                    // The alt text and caption use the invoice number from the model, which is
                    // written to the entity only later in this method.
                    var documentResult = await _documentService.ProcessAndSaveAsync(file, documentOptions);
                    
                    // A failed save returns before any entity field is changed, so the invoice
                    // keeps its old status, number and MediaId.
                    if (documentResult.Result != Lada.Framework.DTO.Result.Success)
                    {
                        result.Result = Lada.Framework.DTO.Result.Error;
                        result.Message = $"Lỗi lưu file PDF: {documentResult.Message}";
                        return result;
                    }

                    // Cập nhật MediaId
                    var oldMediaId = taxInvoice.MediaId;
                    // MediaId is replaced with whatever the document service returned.
                    taxInvoice.MediaId = documentResult.MediaId;

                    // Xóa file cũ nếu có
                    if (oldMediaId.HasValue && documentResult.MediaId.HasValue && oldMediaId.Value != documentResult.MediaId.Value)
                    {
                        // The previous media record is deleted only when both ids exist and
                        // differ. This deletion happens before the invoice update below is saved.
                        var oldMedia = await _mediaRepository.GetByIdAsync(oldMediaId.Value);
                        if (oldMedia != null)
                        {
                            await _mediaRepository.DeleteAsync(oldMedia);
                        }
                    }
                }

                // Cập nhật thông tin hóa đơn
                taxInvoice.Status = newStatus;
                // InvoiceNumber and InvoiceDate are overwritten on every call that passes the
                // checks, including same-status updates, so the model's values always replace the
                // stored ones.
                taxInvoice.InvoiceNumber = model.InvoiceNumber;
                taxInvoice.InvoiceDate = model.InvoiceDate;
                taxInvoice.UpdatedBy = currentUser.UserId;
                taxInvoice.UpdatedByUserName = currentUser.UserName;
                taxInvoice.UpdatedTime = DateTimeOffset.Now;

                // A single update saves the new status, the invoice fields, the audit fields and
                // any new MediaId together.
                await _taxInvoiceRepository.UpdateAsync(taxInvoice);

                result.Result = Lada.Framework.DTO.Result.Success;
                result.Message = "Cập nhật trạng thái hóa đơn thuế thành công";
                result.TaxInvoiceId = taxInvoice.Id;
                result.InvoiceNumber = taxInvoice.InvoiceNumber;
                result.Status = (int)taxInvoice.Status;
                result.StatusName = EnumHelper.GetDescription(taxInvoice.Status);
            }
            catch (Exception ex)
            {
                // Unexpected exceptions become Failure with the exception message, matching the
                // pattern in CreateTaxInvoiceAsync.
                result.Result = Lada.Framework.DTO.Result.Failure;
                result.Message = $"Lỗi khi cập nhật trạng thái hóa đơn thuế: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// Lấy thông tin hóa đơn thuế theo ID.
        /// </summary>
        public async Task<Soldevel.BackEnd.Infrastructures.DTO.Items.Finance.TaxInvoiceItem?> GetTaxInvoiceByIdAsync(int id, Lada.Framework.Infrastructures.CurrentUser currentUser)
        {
            // Loads the slip, VAT info and media together with the invoice, so MapToItem works on
            // an entity whose related rows are already present.
            var taxInvoice = await _taxInvoiceRepository.Query()
                .Include(x => x.CustomerReconciliationSlip)
                .Include(x => x.VatInfo)
                .Include(x => x.Media)
                .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);

            if (taxInvoice == null)
            {
                // A missing or soft-deleted invoice gives null, and no role check is made before
                // returning it.
                return null;
            }

            var item = MapToItem(taxInvoice);

            // Kiểm tra quyền
            var userRoles = await _userService.GetRolesAsync(currentUser.UserId);
            // CanUpdate depends only on the user's roles, not on the invoice status. It is true
            // when any role equals Founder or TaxInvoice.Update, ignoring case.
            item.CanUpdate = userRoles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase) ||
                                                r.Equals("TaxInvoice.Update", StringComparison.OrdinalIgnoreCase));
            // CanDelete depends only on the status and is true for Draft or NotIssued, whatever
            // the user's roles.
            item.CanDelete = taxInvoice.Status == Lada.Framework.Data.Domains.Finance.TaxInvoiceStatus.Draft ||
                             taxInvoice.Status == Lada.Framework.Data.Domains.Finance.TaxInvoiceStatus.NotIssued;

            return item;
        }

        /// <summary>
        /// Lấy hóa đơn thuế theo phiếu đối soát ID.
        /// </summary>
        public async Task<Soldevel.BackEnd.Infrastructures.DTO.Items.Finance.TaxInvoiceItem?> GetTaxInvoiceBySlipIdAsync(int slipId, Lada.Framework.Infrastructures.CurrentUser currentUser)
        {
            // Selects the live invoice by its slip instead of its own id; mapping and both flags
            // follow the same rules as GetTaxInvoiceByIdAsync.
            var taxInvoice = await _taxInvoiceRepository.Query()
                .Include(x => x.CustomerReconciliationSlip)
                .Include(x => x.VatInfo)
                .Include(x => x.Media)
                .FirstOrDefaultAsync(x => x.CustomerReconciliationSlipId == slipId && !x.IsDeleted);

            if (taxInvoice == null)
            {
                return null;
            }

            var item = MapToItem(taxInvoice);

            // Kiểm tra quyền
            var userRoles = await _userService.GetRolesAsync(currentUser.UserId);
            // Same role rule as in GetTaxInvoiceByIdAsync: Founder or TaxInvoice.Update, ignoring
            // case.
            item.CanUpdate = userRoles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase) ||
                                                r.Equals("TaxInvoice.Update", StringComparison.OrdinalIgnoreCase));
            item.CanDelete = taxInvoice.Status == Lada.Framework.Data.Domains.Finance.TaxInvoiceStatus.Draft ||
                             taxInvoice.Status == Lada.Framework.Data.Domains.Finance.TaxInvoiceStatus.NotIssued;

            return item;
        }

        /// <summary>
        /// Xóa hóa đơn thuế (chỉ xóa được khi status = Draft).
        /// </summary>
        public async Task<Lada.Framework.DTO.BaseResult> DeleteTaxInvoiceAsync(int id, Lada.Framework.Infrastructures.CurrentUser currentUser)
        {
            try
            {
                var taxInvoice = await _taxInvoiceRepository.Query()
                    .Include(x => x.CustomerReconciliationSlip)
                    .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);

                if (taxInvoice == null)
                {
                    return new Lada.Framework.DTO.BaseResult
                    {
                        Result = Lada.Framework.DTO.Result.Error,
                        Message = "Hóa đơn thuế không tồn tại"
                    };
                }

                // Chỉ xóa được khi status = Draft
                if (taxInvoice.Status != Lada.Framework.Data.Domains.Finance.TaxInvoiceStatus.Draft)
                {
                    // Only Draft invoices are removed here; NotIssued and Issued invoices return
                    // Error.
                    return new Lada.Framework.DTO.BaseResult
                    {
                        Result = Lada.Framework.DTO.Result.Error,
                        Message = "Chỉ có thể xóa hóa đơn thuế ở trạng thái Chưa xuất"
                    };
                }

                // Cập nhật slip để xóa reference
                if (taxInvoice.CustomerReconciliationSlip != null)
                {
                    // Clears the slip's back-reference, so the slip no longer points at the
                    // invoice being removed. A slip without a loaded navigation is left untouched.
                    taxInvoice.CustomerReconciliationSlip.TaxInvoiceId = null;
                    await _slipRepository.UpdateAsync(taxInvoice.CustomerReconciliationSlip);
                }

                // Xóa MediaId nếu có
                if (taxInvoice.MediaId.HasValue)
                {
                    // Xóa file trong Media
                    var media = await _mediaRepository.GetByIdAsync(taxInvoice.MediaId.Value);
                    if (media != null)
                    {
                        // The media record of the stored PDF is removed together with the invoice;
                        // if that record is missing, the step is skipped.
                        await _mediaRepository.DeleteAsync(media);
                    }
                }

                // Xóa hóa đơn thuế
                await _taxInvoiceRepository.DeleteAsync(taxInvoice);

                return new Lada.Framework.DTO.BaseResult
                {
                    Result = Lada.Framework.DTO.Result.Success,
                    Message = "Xóa hóa đơn thuế thành công"
                };
            }
            catch (Exception ex)
            {
                // An exception from any step becomes Failure. Steps that already completed are not
                // reversed in this method.
                return new Lada.Framework.DTO.BaseResult
                {
                    Result = Lada.Framework.DTO.Result.Failure,
                    Message = $"Lỗi khi xóa hóa đơn thuế: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Kiểm tra transition trạng thái hợp lệ.
        /// </summary>
        private bool IsValidStatusTransition(Lada.Framework.Data.Domains.Finance.TaxInvoiceStatus currentStatus, Lada.Framework.Data.Domains.Finance.TaxInvoiceStatus newStatus)
        {
            // Cho phép cập nhật trạng thái tới cùng giá trị
            if (currentStatus == newStatus)
            {
                // Accepting the same status lets callers change the invoice number, date or PDF
                // without moving the status.
                return true;
            }

            // Transitions only move forward: Draft to NotIssued or Issued, and NotIssued to
            // Issued. Issued is final, and any other current value refuses every change. For
            // example, NotIssued to Draft returns false.
            return currentStatus switch
            {
                Lada.Framework.Data.Domains.Finance.TaxInvoiceStatus.Draft => newStatus == Lada.Framework.Data.Domains.Finance.TaxInvoiceStatus.NotIssued ||
                                                                              newStatus == Lada.Framework.Data.Domains.Finance.TaxInvoiceStatus.Issued,
            Lada.Framework.Data.Domains.Finance.TaxInvoiceStatus.NotIssued => newStatus == Lada.Framework.Data.Domains.Finance.TaxInvoiceStatus.Issued,
            Lada.Framework.Data.Domains.Finance.TaxInvoiceStatus.Issued => false,
            _ => false
        };
        }

        /// <summary>
        /// Map entity sang item, xử lý type conversions.
        /// </summary>
        private Soldevel.BackEnd.Infrastructures.DTO.Items.Finance.TaxInvoiceItem MapToItem(Lada.Framework.Data.Domains.Finance.TaxInvoice taxInvoice)
        {
            // ToItem, from the DTO profiles, fills the item's fields, including PdfUrl.
            var item = taxInvoice.ToItem();
            
            // Chuyển đổi PdfUrl (relative path) thành full URL
            if (!string.IsNullOrEmpty(item.PdfUrl))
            {
                // PdfUrl holds a system path at this point and is replaced with the URL returned
                // by the document service. The async call is waited on through Result, which
                // blocks the calling thread until it finishes. An empty or null path is left as
                // is.
                item.PdfUrl = _documentService.GetUrlBySystemPath(item.PdfUrl).Result;
            }
            
            return item;
        }

        /// <summary>
        /// Lấy tỷ lệ VAT từ cấu hình.
        /// </summary>
        private async Task<decimal> GetVatRateAsync()
        {
            try
            {
                // The rate is read as a percentage. A configured "10" gives 10, so
                // CreateTaxInvoiceAsync would split 110 into 100 net and 10 VAT.
                var configValue = await _appConfigService.GetConfigValueAsync("Finance.TaxInvoice.VatRate");
                // decimal.TryParse uses the current culture, so which decimal separator is
                // accepted depends on the server culture. A value that does not parse falls back
                // to the default rate.
                if (!string.IsNullOrEmpty(configValue) && decimal.TryParse(configValue, out var vatRate))
                {
                    return vatRate;
                }
                // An empty or unparsable value gives a rate of 8.
                return 8.0m; // Default VAT rate
            }
            catch
            {
                // Any exception while reading the configuration also gives 8, so
                // CreateTaxInvoiceAsync does not fail because of a configuration read.
                return 8.0m; // Default VAT rate
            }
        }
    }
}
