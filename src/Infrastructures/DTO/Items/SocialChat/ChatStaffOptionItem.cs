/*
 * Pairs a staff member's id with their full name.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat
{
    public class ChatStaffOptionItem
    {
        public int    Id       { get; set; }
        public string FullName { get; set; } = string.Empty;
    }
}
