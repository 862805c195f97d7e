using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;

/// <summary>
/// A bank of the bank list.
/// </summary>
public class BankItem : BaseItem<int>
{
    public string BankCode { get; set; }
    public string BrandName { get; set; }
    public string FullName { get; set; }
    public int DisplayOrder { get; set; }
}
