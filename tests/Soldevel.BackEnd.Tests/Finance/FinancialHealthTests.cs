/*
 * Checks the financial health overview endpoint against rows inserted straight into the database:
 * one delivered order with its fee, one paid expense and one active vehicle loan, all dated within
 * the last few days. A founder client logs in and the rows are saved through a scoped context. The
 * four ratios read back are then compared with values worked out by hand from those amounts.
 */
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.Extensions.DependencyInjection;
using Soldevel.BackEnd.Tests.Startup;

namespace Soldevel.BackEnd.Tests.Finance;

/// <summary>The financial health overview on a database of its own, so only this month's rows made here count.</summary>
[Collection(ProgramCollection.Name)]
public class FinancialHealthTests : IClassFixture<ProgramHost>
{
    private readonly ProgramHost _host;

    public FinancialHealthTests(ProgramHost host) => _host = host;

    [Fact]
    public async Task The_health_overview_is_computed_from_the_months_fees_costs_and_loans()
    {
        var (client, _) = await HostedFounder.LogInAsync(_host, "fin_health");
        var now = DateTimeOffset.UtcNow;
        using (var scope = _host.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<LadaDbContext>();
            // The order is created three days ago and its fee collected one day ago, so the
            // expected average collection time is 3 - 1 = 2 days.
            db.Add(FinanceJobsTests.NewOrder(FinanceJobsTests.NewCustomer("Khách Sức Khỏe"), "FH-1", OrderStatus.Delivered, f =>
            {
                f.Fee = 1_000_000; f.CreatedTime = now.AddDays(-3); f.SourceFeeCollectedTime = now.AddDays(-1);
            }));
            db.Add(new Expense { Id = Guid.NewGuid(), Amount = 200_000, Status = ExpenseStatus.Paid, PaymentsDate = now.AddDays(-2),
                ExpenseCategory = new ExpenseCategory { Name = "Phí cầu đường FH", CreatedTime = now }, CreatedTime = now });
            db.Add(new VehicleLoan { ContractNumber = "FH-LOAN", BankName = "Ngân hàng FH", LoanAmount = 600_000, CurrentPrincipalBalance = 400_000,
                Status = VehicleLoanStatus.Active, StartDate = now.AddMonths(-6), CreatedTime = now });
            await db.SaveChangesAsync();
        }

        // The expected debt coverage multiple is 400,000 of debt / 800,000 of EBITDA = 0.5.
        var overview = await HostedFounder.ReadAsync(await client.GetAsync("/api/FinanceDashboard/FinancialHealthOverview"));
        // EBITDA 1,000,000 - 200,000; debt 400,000; a day's cash out 200,000 / 30.
        Assert.Equal(0.5, (double)overview["debtCoverageMultiple"]!);
        // The expected 1.0 matches the whole 1,000,000 fee having been collected.
        Assert.Equal(1.0, (double)overview["cashConversionRatio"]!);
        // 800,000 / (200,000 / 30 ≈ 6,666.67 a day) = 120 days of buffer.
        Assert.Equal(120, (int)overview["cashReserveBufferDays"]!);
        // The fee was collected two days after the order was created.
        Assert.Equal(2.0, (double)overview["averageCollectionDays"]!);
    }
}
