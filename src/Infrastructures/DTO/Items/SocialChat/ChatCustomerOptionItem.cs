namespace Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat
{
    /// <summary>
    /// Khách hàng gợi ý khi gắn hội thoại với khách.
    /// </summary>
    public class ChatCustomerOptionItem
    {
        public int Id { get; set; }
        public string FullName { get; set; } = string.Empty;
        public string PhoneNumber { get; set; } = string.Empty;
    }
}
