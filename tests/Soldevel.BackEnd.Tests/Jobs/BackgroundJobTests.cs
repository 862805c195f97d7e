/*
 * Checks the program's background work. The promotion and truck maintenance services must be
 * registered as hosted services and their jobs must resolve from a scope. A VAT invoice sync that
 * fails inside must throw and log each direction as failed. A Hangfire job triggered through the
 * API must leave the queue and report sensible times.
 */
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Soldevel.BackEnd.Infrastructures.Jobs;
using Soldevel.BackEnd.Infrastructures.Services.Promotions;
using Soldevel.BackEnd.Infrastructures.Services.Trucks;
using Soldevel.BackEnd.Tests.Startup;

namespace Soldevel.BackEnd.Tests.Jobs;

/// <summary>The jobs the program runs by itself, and what a Hangfire run of a failing sync reports.</summary>
[Collection(ProgramCollection.Name)]
public class BackgroundJobTests(ProgramHost host) : IClassFixture<ProgramHost>
{
    [Fact]
    public void The_promotion_and_truck_maintenance_services_run_with_the_program_and_their_jobs_resolve()
    {
        var hosted = host.Services.GetServices<IHostedService>().Select(s => s.GetType()).ToList();
        Assert.Contains(typeof(PromotionBackgroundService), hosted);
        Assert.Contains(typeof(TruckMaintenanceBackgroundService), hosted);

        // A scope is created so that jobs with scoped dependencies can resolve.
        using var scope = host.Services.CreateScope();
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<PromotionExpirationJob>());
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<PromotionBudgetAlertJob>());
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<PromotionCashbackJob>());
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<TruckMaintenanceScanJob>());
    }

    [Fact]
    public async Task A_vat_invoice_sync_that_fails_inside_fails_the_job_run()
    {
        // Without a tax code the e-invoice provider can't be asked, so each direction fails inside.
        await using var noTaxCode = host.WithWebHostBuilder(b => b.UseSetting("MisaInvoice:TaxCode", ""));
        using var scope = noTaxCode.Services.CreateScope();
        // The job is built from the overridden host's scope, so it sees the empty tax code.
        var job = ActivatorUtilities.CreateInstance<VatInvoiceSyncJob>(scope.ServiceProvider);

        await Assert.ThrowsAsync<InvalidOperationException>(job.Execute);

        var db = scope.ServiceProvider.GetRequiredService<LadaDbContext>();
        // Only automatic runs are read. One log is expected for each of directions 1 and 2, and
        // both must be marked Failed.
        var logs = await db.Set<VatInvoiceSyncLog>().AsNoTracking().Where(l => l.SyncType == "Auto").ToListAsync();
        Assert.Equal(new[] { 1, 2 }, logs.Select(l => l.InvoiceDirection).OrderBy(d => d).ToArray());
        Assert.All(logs, l => Assert.Equal("Failed", l.Status));
    }

    /// <summary>A job run from HangfireJob leaves Hangfire's queue, and its times and duration read as they were.</summary>
    [Fact]
    public async Task A_job_that_ran_leaves_the_queue_and_shows_its_own_times()
    {
        var client = (await HostedFounder.LogInAsync(host, "jobs_queue")).Client;
        // Taken before the trigger, so the job's creation time can be checked against it.
        var started = DateTimeOffset.Now;
        await HostedFounder.ReadAsync(await client.PostAsync("/api/HangfireJob/Recurring/Trigger?id=notification-cleanup", null));
        // The recurring entry's LastJobId names the job that the trigger just enqueued.
        var jobId = (string)(await HostedFounder.ReadAsync(await client.GetAsync("/api/HangfireJob/Recurring"))).Single(r => (string?)r["Id"] == "notification-cleanup")["LastJobId"]!;
        JToken overview;
        JToken? succeeded;
        var waited = 0;
        // Polls every 500 ms, at most 40 times (about 20 seconds), until the job is among the last
        // 50 succeeded jobs and no queue still holds a fetched job.
        do
        {
            await Task.Delay(500);
            overview = await HostedFounder.ReadAsync(await client.GetAsync("/api/HangfireJob/Overview"));
            succeeded = (await HostedFounder.ReadAsync(await client.GetAsync("/api/HangfireJob/Jobs?state=Succeeded&count=50")))["Items"]!.SingleOrDefault(j => (string?)j["Id"] == jobId);
        } while ((succeeded == null || overview["QueueList"]!.Sum(q => (int)q["Fetched"]!) > 0) && ++waited < 40);
        Assert.NotNull(succeeded);
        Assert.Equal(0, overview["QueueList"]!.Sum(q => (int)q["Fetched"]!));
        Assert.InRange((long)succeeded["DurationMs"]!, 0, 60_000);
        var now = DateTimeOffset.Now;
        // The creation time must fall between five seconds before the trigger and now. A shift in
        // time zone or offset would put it outside that window.
        Assert.InRange((DateTimeOffset)(await HostedFounder.ReadAsync(await client.GetAsync($"/api/HangfireJob/Jobs/Detail?id={jobId}")))["CreatedAt"]!, started.AddSeconds(-5), now);
        // At least one server must have a heartbeat within the last minute and not in the future.
        Assert.Contains(overview["ServerList"]!, s => (DateTimeOffset)s["Heartbeat"]! > now.AddMinutes(-1) && (DateTimeOffset)s["Heartbeat"]! <= now);
    }
}
