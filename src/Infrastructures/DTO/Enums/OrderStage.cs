namespace Soldevel.BackEnd.Infrastructures.DTO.Enums;

/// <summary>
/// Stage numbers compared with OrderFin.CodStage; they share the values of OrderFinEnum.OrderCodStage.
/// </summary>
public enum OrderStage
{
    /// <summary>COD received and waiting to be reconciled with the customer (OrderCodStage.OrderWaitForPayment).</summary>
    NovaReceivedReconciliation = 9,
}
