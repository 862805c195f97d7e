/*
 * Carries a customer bank account. Attributes check required fields, lengths and an alphanumeric
 * account number. Validate applies its own checks separately and adds a minimum account number
 * length of six. It returns an empty list when every check passes.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;

using System.ComponentModel.DataAnnotations;

public class CustomerBankAccountModel
{
    public int Id { get; set; }

    /// <summary>
    /// An unset CustomerId binds as 0, and Validate's CustomerId &lt;= 0 check turns that into an
    /// error.
    /// </summary>
    [Required(ErrorMessage = "Vui lòng chọn khách hàng")]
    public int CustomerId { get; set; }

    /// <summary>
    /// The pattern admits only ASCII letters and digits, so spaces, dashes and accented letters
    /// fail; for example, "12-34" is rejected.
    /// </summary>
    [Required(ErrorMessage = "Vui lòng nhập số tài khoản")]
    [MaxLength(64, ErrorMessage = "Số tài khoản không được vượt quá 64 ký tự")]
    [RegularExpression("^[a-zA-Z0-9]+$", ErrorMessage = "Số tài khoản chỉ được chứa chữ cái và số")]
    public string AccountNumber { get; set; } = string.Empty;

    [Required(ErrorMessage = "Vui lòng nhập tên chủ tài khoản")]
    [MaxLength(256, ErrorMessage = "Tên chủ tài khoản không được vượt quá 256 ký tự")]
    public string AccountHolderName { get; set; } = string.Empty;

    [Required(ErrorMessage = "Vui lòng chọn ngân hàng")]
    [MaxLength(16, ErrorMessage = "Mã ngân hàng không được vượt quá 16 ký tự")]
    public string BankCode { get; set; } = string.Empty;

    [Required(ErrorMessage = "Vui lòng nhập tên ngân hàng")]
    [MaxLength(256, ErrorMessage = "Tên ngân hàng không được vượt quá 256 ký tự")]
    public string BankName { get; set; } = string.Empty;

    [MaxLength(256, ErrorMessage = "Tên chi nhánh không được vượt quá 256 ký tự")]
    public string BranchName { get; set; } = string.Empty;

    [MaxLength(512, ErrorMessage = "Địa chỉ chi nhánh không được vượt quá 512 ký tự")]
    public string BranchAddress { get; set; } = string.Empty;

    [MaxLength(512, ErrorMessage = "Ghi chú không được vượt quá 512 ký tự")]
    public string Note { get; set; } = string.Empty;

    public bool IsDefault { get; set; }
    public int UpdatedBy { get; set; }
    public string UpdatedByUsername { get; set; } = string.Empty;

    /// <summary>
    /// Collects every failing rule instead of stopping at the first. For example, CustomerId 0 with
    /// AccountNumber "12345" gives two messages, the second because five characters is under six.
    /// </summary>
    public List<string> Validate()
    {
        var errors = new List<string>();

        if (CustomerId <= 0)
        {
            errors.Add("Vui lòng chọn khách hàng");
        }

        // A blank or whitespace-only account number counts as absent and skips the length check,
        // so it adds at most one message.
        if (string.IsNullOrWhiteSpace(AccountNumber))
        {
            errors.Add("Vui lòng nhập số tài khoản");
        }
        else if (AccountNumber.Length < 6)
        {
            errors.Add("Số tài khoản phải có ít nhất 6 ký tự");
        }

        if (string.IsNullOrWhiteSpace(AccountHolderName))
        {
            errors.Add("Vui lòng nhập tên chủ tài khoản");
        }

        if (string.IsNullOrWhiteSpace(BankCode))
        {
            errors.Add("Vui lòng chọn ngân hàng");
        }

        if (string.IsNullOrWhiteSpace(BankName))
        {
            errors.Add("Vui lòng nhập tên ngân hàng");
        }

        return errors;
    }
}
