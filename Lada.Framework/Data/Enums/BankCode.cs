namespace Lada.Framework.Data.Enums;

/// <summary>
/// A bank whose statements the importer can read.
/// </summary>
public enum BankCode
{
    VCB = 1,
    TCB = 2,
    HDB = 3,
    SHB = 4,
    CTG = 5,
    Other = 99,
}
