/*
 * Pairs a bank id with its brand name and full name, and neither name is null by default.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finance
{
    public class BankOptionItem
    {
        public int Id { get; set; }
        public string BrandName { get; set; } = string.Empty;

        public string FullName { get; set; } = string.Empty;
    }
}
