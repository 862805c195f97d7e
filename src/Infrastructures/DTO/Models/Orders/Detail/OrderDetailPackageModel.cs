/*
 * Carries one package of an order: picture, name, note, weight, dimensions, quantity, subtotal
 * weight and an optional goods category.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Detail
{
    public class OrderDetailPackageModel
    {
        public int Id { get; set; }
        public int OrderId { get; set; }
        public string? Picture { get; set; }

        public string? Name { get; set; }
        /// <summary>
        /// Defaults to an empty string, unlike the nullable text fields around it.
        /// </summary>
        public string Note { get; set; } = "";
        public decimal Weight { get; set; }
        public int Length { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Quantity { get; set; }
        /// <summary>
        /// Stored as given; nothing here derives it from Weight and Quantity.
        /// </summary>
        public decimal SubTotalWeight { get; set; }

        public int? GoodsCategoryId { get; set; }      // FK đến GoodsCategories
    }
}
