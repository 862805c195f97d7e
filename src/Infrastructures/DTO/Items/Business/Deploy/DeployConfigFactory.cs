using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Deploy;

/// <summary>
/// Maps each courier assignment kind to the rules a deploy run uses: which order and physical
/// states may be picked, which address is shown, the state orders move to, and the log action and
/// message.
/// </summary>
public static class DeployConfigFactory
{
    /// <summary>
    /// Returns a new config object on every call, so callers may change it without affecting other
    /// callers. Any kind that is not listed throws ArgumentException instead of falling back to a
    /// default.
    /// </summary>
    public static DeployTypeConfig Get(DeployType deployType)
    {
        // Only PickUp skips the current-agency filter. The three inventory-based kinds filter by
        // agency and then narrow it in different ways: a matching delivery agency, a delivery
        // agency other than the current one, or a return-direction order with a matching return
        // agency.
        return deployType switch
        {
            DeployType.PickUp => new DeployTypeConfig
            {
                ValidStatuses = [OrderStatus.CreateLocal, OrderStatus.Return],
                ValidPhysicalStatuses = [OrderPhysicalStatus.New],
                // Phạm vi của agency nhìn thấy cũng là chưa lấy hàng
                DisplayAddressType = AddressType.Sender,
                TargetPhysicalStatus = OrderPhysicalStatus.WaitPickUp,
                TrackAction = TrackActionType.Deploy_PickUp,
                TrackMessageTemplate = "gán lấy hàng cho",
                FilterByCurrentAgency = false,
            },
            DeployType.Delivery => new DeployTypeConfig
            {
                ValidStatuses = [OrderStatus.Sending, OrderStatus.ConfirmHub],
                ValidPhysicalStatuses = [OrderPhysicalStatus.Inventory],
                // Phạm vi của agency nhìn thấy là đã xuất kho, hạn chế bỏ qua đơn hàng hub
                DisplayAddressType = AddressType.Receiver,
                TargetPhysicalStatus = OrderPhysicalStatus.WaitDelivery,
                TrackAction = TrackActionType.Deploy_Delivery,
                TrackMessageTemplate = "gán giao hàng cho",
                FilterByCurrentAgency = true,
                RequireMatchingDeliveryAgency = true,
            },
            DeployType.AdvanceDelivery => new DeployTypeConfig
            {
                ValidStatuses = [OrderStatus.Sending, OrderStatus.ConfirmHub, OrderStatus.Returning],
                ValidPhysicalStatuses = [OrderPhysicalStatus.Inventory],
                // Phạm vi của agency nhìn thấy là đã xuất kho, người đi giao khác agency hiện tại
                DisplayAddressType = AddressType.Receiver,
                TargetPhysicalStatus = OrderPhysicalStatus.Delivering,
                TrackAction = TrackActionType.Deploy_Export,
                TrackMessageTemplate = "xuất hàng cho",
                FilterByCurrentAgency = true,
                ExcludeSameAgencyDelivery = true,
            },
            DeployType.ReturnDelivery => new DeployTypeConfig
            {
                ValidStatuses = [OrderStatus.Returning, OrderStatus.ReturnConfirmHub],
                ValidPhysicalStatuses = [OrderPhysicalStatus.Inventory],
                // Phạm vi của agency nhìn thấy là đã xuất kho, phải chiều trả hàng, agency người gửi trùng agency hiện tại
                DisplayAddressType = AddressType.Return,
                TargetPhysicalStatus = OrderPhysicalStatus.Returning,
                TrackAction = TrackActionType.Deploy_Return,
                TrackMessageTemplate = "gán trả hàng cho",
                FilterByCurrentAgency = true,
                RequiredDirection = OrderDirection.Return,
                RequireMatchingReturnAgency = true,
            },
            _ => throw new ArgumentException($"DeployType không hợp lệ: {deployType}")
        };
    }
}

/// <summary>
/// One selectable return agency, given by id, code and name. Code and Name are set as non-null, so
/// the code that fills this must always supply them.
/// </summary>
public class ReturnAgencyOptionItem
{
    public int Id { get; set; }
    public string Code { get; set; } = null!;
    public string Name { get; set; } = null!;
}
