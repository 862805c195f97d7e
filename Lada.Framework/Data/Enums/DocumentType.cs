using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>What a stored document is; it names the folder the file is stored in.</summary>
public enum DocumentType
{
    [Description("Tài liệu")]
    Document = 0,
    [Description("Hợp đồng giấy đã ký")]
    SignedPhysicalContract = 1
}
