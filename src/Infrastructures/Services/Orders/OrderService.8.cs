namespace Soldevel.BackEnd.Infrastructures.Services.Orders;

public partial class OrderService : IOrderService
{
}
