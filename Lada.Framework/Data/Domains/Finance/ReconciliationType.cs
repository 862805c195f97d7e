namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// Kind of a reconciliation.
/// </summary>
public enum ReconciliationType
{
    Customer = 0,
    HaveCOD = 1,
    NoCOD = 2,
    Received = 3,
    NotReceived = 4,
}
