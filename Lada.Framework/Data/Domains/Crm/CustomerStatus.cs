namespace Lada.Framework.Data.Domains.Crm;

/// <summary>Whether a customer may place orders.</summary>
public enum CustomerStatus
{
    Inactive = 0,
    Active = 1
}
