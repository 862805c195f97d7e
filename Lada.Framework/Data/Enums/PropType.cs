namespace Lada.Framework.Data.Enums;

/// <summary>Customer property changed in one step.</summary>
public enum PropType
{
    Name = 1,
    PhoneNumber = 2,
    Email = 3,
    Address = 4,
    Status = 5,
    Manager = 6
}
