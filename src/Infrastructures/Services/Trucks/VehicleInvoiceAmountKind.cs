namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

/// <summary>
/// Kind of an amount line on a repair invoice, by its label. The order is the preference when
/// the total is chosen: PaymentTotal first, then GrandTotal, then Subtotal. Tax and Discount are
/// never chosen as the total.
/// </summary>
public enum VehicleInvoiceAmountKind
{
    /// <summary>"Tổng tiền thanh toán", "Khách phải trả" ...</summary>
    PaymentTotal = 0,
    /// <summary>"Tổng cộng", "Tổng tiền" ...</summary>
    GrandTotal = 1,
    /// <summary>"Cộng tiền hàng", "Thành tiền trước thuế" ...</summary>
    Subtotal = 2,
    /// <summary>"Tiền thuế GTGT" ...</summary>
    Tax = 3,
    /// <summary>"Chiết khấu", "Giảm giá" ...</summary>
    Discount = 4
}
