using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    /// <summary>
    /// One cell of a goods-category price matrix as the client sent it (Id 0 is a new cell,
    /// Xoa marks it for deletion).
    /// </summary>
    public record PriceCellDraft(int Id, int RouteId, int OptionId, decimal Value, PriceType PriceType, int StepWeight, bool Xoa);

    /// <summary>
    /// Rules a price matrix must meet before anything is written; each returns the Vietnamese
    /// message to show, or null when the input passes.
    /// </summary>
    public static class PriceMatrixRule
    {
        private static readonly PriceType[] StepTypes = { PriceType.StepPrice, PriceType.RangeStepPrice };

        /// <summary>
        /// A step-priced list needs a positive step in grams, since the fee divides by it; no type
        /// takes a negative step.
        /// </summary>
        public static string? ValidateStepWeight(PriceType priceType, int stepWeightGram)
        {
            if (stepWeightGram < 0)
            {
                return $"Bước cân không được âm ({stepWeightGram} g)";
            }
            if (StepTypes.Contains(priceType) && stepWeightGram == 0)
            {
                return "Bảng giá bước cần bước cân lớn hơn 0";
            }
            return null;
        }

        /// <summary>
        /// The batch as a whole: every kept cell has a route, an option, a price that is not negative
        /// and a step that is not negative (0 takes the default step), and no two kept cells fall on
        /// the same route and option.
        /// </summary>
        public static string? Validate(IReadOnlyCollection<PriceCellDraft> drafts)
        {
            var kept = drafts.Where(d => !d.Xoa).ToList();
            foreach (var d in kept)
            {
                if (d.RouteId <= 0)
                {
                    return "Ô giá thiếu tuyến";
                }
                if (d.OptionId <= 0)
                {
                    return $"Ô giá tuyến {d.RouteId} thiếu lựa chọn của thuộc tính trục";
                }
                if (d.Value < 0)
                {
                    return $"Giá của ô (tuyến {d.RouteId}, lựa chọn {d.OptionId}) không được âm";
                }
                if (d.StepWeight < 0)
                {
                    return $"Bước cân của ô (tuyến {d.RouteId}, lựa chọn {d.OptionId}) không được âm";
                }
            }

            var duplicate = kept
                .GroupBy(d => (d.RouteId, d.OptionId))
                .FirstOrDefault(g => g.Count() > 1);
            if (duplicate != null)
            {
                return $"Ô giá (tuyến {duplicate.Key.RouteId}, lựa chọn {duplicate.Key.OptionId}) bị gửi trùng";
            }

            var deletedIds = drafts.Where(d => d.Xoa && d.Id > 0).Select(d => d.Id).ToHashSet();
            var editedDeleted = kept.FirstOrDefault(d => d.Id > 0 && deletedIds.Contains(d.Id));
            if (editedDeleted != null)
            {
                return $"Ô giá {editedDeleted.Id} vừa sửa vừa xóa";
            }
            return null;
        }

        /// <summary>
        /// Cells the list still holds once the batch is applied: the saved ones not deleted plus the
        /// new ones.
        /// </summary>
        public static int CountRemainingCells(IEnumerable<int> currentIds, IReadOnlyCollection<PriceCellDraft> drafts)
        {
            var deletedIds = drafts.Where(d => d.Xoa && d.Id > 0).Select(d => d.Id).ToHashSet();
            var ids = currentIds.ToList();
            var remaining = ids.Count(id => !deletedIds.Contains(id));
            var added = drafts.Count(d => !d.Xoa && d.Id <= 0);
            return remaining + added;
        }

        /// <summary>
        /// When no cell is left the category has no own list any more and its orders are priced from
        /// the general list.
        /// </summary>
        public static string? WarnPriceListLost(string? categoryName, int remainingCells)
        {
            if (remainingCells > 0)
            {
                return null;
            }
            var name = string.IsNullOrWhiteSpace(categoryName) ? "này" : $"\"{categoryName}\"";
            return $"Danh mục {name} không còn ô giá nào — đơn thuộc danh mục sẽ tính theo bảng giá chung.";
        }
    }
}
