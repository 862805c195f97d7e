/*
 * Loads non-deleted promotion programs with status value 2 and a positive total budget, and logs a
 * warning for each that has used at least 80% of its budget. A stronger message is logged at 100%
 * or more. It only writes logs and changes no data, so a program past a threshold is reported
 * again on every run.
 */
using Lada.Framework.Data.Domains.Promotions;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Job kiểm tra ngưỡng ngân sách:
/// - Đến đúng hoặc vượt 80%  → cảnh báo Warning
/// - Đến đúng hoặc vượt 100% → cảnh báo hết ngân sách
/// </summary>
public class PromotionBudgetAlertJob
{
    private readonly IRepository<PromotionProgram> _programRepo;
    private readonly ILogger<PromotionBudgetAlertJob> _logger;

    public PromotionBudgetAlertJob(IRepository<PromotionProgram> programRepo, ILogger<PromotionBudgetAlertJob> logger)
    {
        _programRepo = programRepo;
        _logger = logger;
    }

    public async Task Execute()
    {
        _logger.LogInformation("[PromotionBudgetAlertJob] Bắt đầu kiểm tra ngân sách");

        var activePrograms = await _programRepo.QueryAll()
            .Where(p => (int)p.Status == 2 && p.BudgetTotal > 0 && !p.IsDeleted)
            .ToListAsync();

        foreach (var program in activePrograms)
        {
            // Tính % bằng decimal để giữ phần thập phân.
            decimal percent = program.BudgetTotal > 0
                ? program.BudgetUsed / program.BudgetTotal * 100m
                : 0m;

            // Checked first so a program at or above 100% gets only the exhausted message. For
            // example, 1,200,000 used of 1,000,000 gives 120%, while 850,000 of 1,000,000 gives
            // 85% and falls to the 80% branch. Below 80% nothing is logged.
            if (percent >= 100m)
            {
                _logger.LogWarning(
                    "[PromotionBudgetAlertJob] ⛔ Chương trình {ProgramId} '{ProgramName}' đã HẾT ngân sách ({Used:N0}/{Total:N0}đ)",
                    program.Id, program.Name, program.BudgetUsed, program.BudgetTotal);
            }
            else if (percent >= 80m)
            {
                _logger.LogWarning(
                    "[PromotionBudgetAlertJob] ⚠️ Chương trình {ProgramId} '{ProgramName}' đã dùng {Percent:N1}% ngân sách ({Used:N0}/{Total:N0}đ)",
                    program.Id, program.Name, percent, program.BudgetUsed, program.BudgetTotal);
            }
        }

        // Counts every program loaded, not only those that triggered a warning.
        _logger.LogInformation("[PromotionBudgetAlertJob] Hoàn tất. Kiểm tra {Count} chương trình", activePrograms.Count);
    }
}
