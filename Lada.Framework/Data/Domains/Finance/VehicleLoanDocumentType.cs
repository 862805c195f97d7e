namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// Kind of a document filed with a vehicle loan.
/// </summary>
public enum VehicleLoanDocumentType
{
    LoanContract = 1,
    PurchaseInvoice = 2,
    TruckRegistration = 3,
    InsuranceCertificate = 4,
    Other = 99,
}
