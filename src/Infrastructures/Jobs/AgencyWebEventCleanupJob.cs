using Soldevel.BackEnd.Infrastructures.Services.Network;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Xoá dòng thô AgencyWebEvents cũ hơn mốc lưu giữ (AgencyWebEventQueries.RawCutoff) để bảng không phình to; bảng gộp AgencyWebEventDaily giữ nguyên.
/// Xoá bằng ExecuteDeleteAsync — một lệnh DELETE chạy thẳng trên SQL, không tải dòng lên ứng dụng.
/// </summary>
public class AgencyWebEventCleanupJob
{
    private readonly LadaDbContext _context;
    private readonly ILogger<AgencyWebEventCleanupJob> _logger;

    public AgencyWebEventCleanupJob(LadaDbContext context, ILogger<AgencyWebEventCleanupJob> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task Execute()
    {
        try
        {
            // RawCutoff decides the retention window. Only rows with CreatedAt strictly before it
            // are deleted.
            var cutoff = AgencyWebEventQueries.RawCutoff(DateTimeOffset.Now);
            var deleted = await _context.AgencyWebEvents
                .Where(e => e.CreatedAt < cutoff)
                .ExecuteDeleteAsync();
            // Logs only when something was removed, so empty runs stay quiet.
            if (deleted > 0)
            {
                _logger.LogInformation("AgencyWebEventCleanupJob: đã xoá {SoDong} sự kiện trang bưu cục trước {Moc:yyyy-MM-dd}",
                    deleted, cutoff);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AgencyWebEventCleanupJob: lỗi khi dọn sự kiện trang bưu cục cũ");
            throw;
        }
    }
}
