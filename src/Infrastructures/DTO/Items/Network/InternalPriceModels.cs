using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

using Lada.Framework.DTO;

/// <summary>Kết quả thao tác bảng giá nội bộ — dùng lại cho cả hai module.</summary>
public class InternalPriceResult<T> : BaseResult
{
    /// <summary>
    /// Data stays at its default in every factory except Ok.
    /// </summary>
    public T? Data { get; set; }
    public List<string> Errors { get; set; } = new List<string>();
    public List<string> Warnings { get; set; } = new List<string>();

    /// <summary>Phân biệt với lỗi nghiệp vụ thường — truy cập dữ liệu ngoài phạm vi của mình.</summary>
    public bool IsForbidden { get; set; }
    public bool IsNotFound { get; set; }

    /// <summary>
    /// Warnings are copied into a new list, and a null argument gives an empty list. Errors keeps
    /// its empty initial value.
    /// </summary>
    public static InternalPriceResult<T> Ok(T data, string message = "", IEnumerable<string>? warnings = null)
    {
        return new InternalPriceResult<T>
        {
            Result = Result.Success,
            Data = data,
            Message = message,
            Warnings = warnings != null ? new List<string>(warnings) : new List<string>()
        };
    }

    /// <summary>
    /// Errors are copied into a new list, and a null argument gives an empty list. Data is left at
    /// its default.
    /// </summary>
    public static InternalPriceResult<T> Fail(string message, IEnumerable<string>? errors = null)
    {
        return new InternalPriceResult<T>
        {
            Result = Result.Fail,
            Message = message,
            Errors = errors != null ? new List<string>(errors) : new List<string>()
        };
    }

    /// <summary>Có quyền vào module nhưng không phải dữ liệu của mình — nhà mạng sửa số của nhà mạng khác.</summary>
    public static InternalPriceResult<T> Forbidden(string message = "Bạn không có quyền với bảng giá nội bộ này.")
    {
        // Callers tell this apart from an ordinary business error by IsForbidden, since Result is
        // Error in both cases. Errors and Warnings stay empty.
        return new InternalPriceResult<T> { Result = Result.Error, Message = message, IsForbidden = true };
    }

    public static InternalPriceResult<T> NotFound(string message = "Không tìm thấy phiên bản bảng giá.")
    {
        // Result is Error here too, and IsNotFound is the only flag that separates this case.
        // Errors and Warnings stay empty.
        return new InternalPriceResult<T> { Result = Result.Error, Message = message, IsNotFound = true };
    }

    /// <summary>The request itself is not acceptable (missing or malformed input).</summary>
    public static InternalPriceResult<T> BadRequest(string message) =>
        new InternalPriceResult<T> { Result = Result.BadRequest, Message = message, Errors = new List<string> { message } };

    /// <summary>The data changed under the caller (another session won the race); reload and retry.</summary>
    public static InternalPriceResult<T> Conflict(string message) =>
        new InternalPriceResult<T> { Result = Result.Conflict, Message = message, Errors = new List<string> { message } };
}

/// <summary>
/// Quyền dẫn đường cho hai màn bảng giá nội bộ.
/// </summary>
public class InternalPriceNavPermissionItem
{
    /// <summary>admin + accountant + operation.</summary>
    public bool CanManage { get; set; }

    /// <summary>admin + accountant.</summary>
    public bool CanApprove { get; set; }

    /// <summary>Nhà mạng xem của mình.</summary>
    public bool CanViewOwn { get; set; }

    /// <summary>Agency của nhà mạng đang đăng nhập (0 nếu không phải).</summary>
    public int OwnAgencyId { get; set; }

    /// <summary>Tên agency của nhà mạng đang đăng nhập.</summary>
    public string OwnAgencyName { get; set; }

    /// <summary>Có quyền module này không, bất kể là role nào.</summary>
    public bool HasViewRole { get; set; }

    /// <summary>Agency của tài khoản đăng nhập có phải nhà mạng.</summary>
    public bool OwnAgencyIsFranchise { get; set; }
}
