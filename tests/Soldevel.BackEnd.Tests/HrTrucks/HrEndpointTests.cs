/*
 * Drives the HR endpoints of the hosted program through HTTP clients and checks what each one
 * computes, reading results back either as JSON from the API or straight from LadaDbContext. Every
 * test signs in a fresh user through the shared HostedFounder helpers. Where the endpoints need
 * it, a test seeds prerequisites in the database (users, permission groups, roles, categories and
 * AppConfig keys) inside a short-lived DI scope before calling them. The class shares one program
 * host with its collection, so data from other tests stays around. For that reason each test uses
 * its own user names and phone numbers and its own month or year, and it picks its rows out of
 * shared lists by user id or name rather than by position.
 */
using System.Net;
using System.Net.Http.Json;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.SearchEngines;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Data.Enums;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Tests.Startup;
using static Soldevel.BackEnd.Tests.Startup.HostedFounder;

namespace Soldevel.BackEnd.Tests.HrTrucks;

/// <summary>The HR screens through the real program: what each computes from the input it is given.</summary>
[Collection(Soldevel.BackEnd.Tests.Startup.ProgramCollection.Name)]
public class HrEndpointTests(ProgramHost host) : IClassFixture<ProgramHost>
{
    /// <summary>
    /// Picks the one element of a JSON array whose field equals the value. Both sides are compared
    /// through ToString, so an int id from C# matches a numeric or string JSON field. Single throws
    /// if no row matches or if more than one does, which is what turns a missing or duplicated row
    /// into a test failure. A row without the field throws on the null-forgiving access.
    /// </summary>
    private static JToken Row(JToken items, string key, object value)
        => items.Single(i => i[key]!.ToString() == value.ToString());

    /// <summary>An employee who signs in with the given password, put in the seeded group of that name.</summary>
    private async Task<(int UserId, int GroupId)> EmployeeInGroupAsync(string userName, string phone, string password, string groupName, string? fullName = null)
    {
        // The scope exists only to resolve the scoped UserManager and permission service, and it
        // is disposed when the method returns. The ids that come back stay valid after that.
        using var scope = host.Services.CreateScope();
        var user = new User { UserName = userName, FullName = fullName, Email = userName + "@example.com", PhoneNumber = phone, UserType = UserType.Employee, CreatedTime = DateTimeOffset.Now };
        // Creation must succeed for the password to be usable in a later SignInAsync. A rejected
        // password or a duplicate user name fails the test here instead of at sign-in.
        Assert.True((await scope.ServiceProvider.GetRequiredService<UserManager<User>>().CreateAsync(user, password)).Succeeded);
        var permissions = scope.ServiceProvider.GetRequiredService<IPermissionService>();
        // The group is looked up by name among all existing permission groups. First throws if no
        // seeded group carries that name.
        var group = (await permissions.GetAllPermissionsAsync()).First(p => p.Name == groupName);
        await permissions.AssignPermissionToUserAsync(user.Id, group.Id);
        return (user.Id, group.Id);
    }

    /// <summary>
    /// The score is the sum over three days of 9 points on a criterion worth 10, so 27 of 30, which
    /// is 90 percent. That falls in the 50 to 100 band of the level-7 scale. Completing the
    /// evaluation then writes a driver salary config whose base salary is that level's probation
    /// salary.
    /// </summary>
    [Fact]
    public async Task A_completed_evaluation_sets_a_driver_salary_from_the_scale_its_score_falls_in()
    {
        var (client, userId) = await LogInAsync(host, "hr.eval");
        await ReadAsync(await client.PostAsJsonAsync("/api/DriverSalaryScale", new
        { Level = 7, LevelName = "Bậc 7", MinScore = 50, MaxScore = 100, ProbationSalary = 7_500_000, OfficialSalary = 9_000_000, SortOrder = 7 }));
        // The scale just posted is read back and its probation salary is checked before it is
        // relied on below.
        Assert.Equal(7_500_000m, (decimal)Row(await ReadAsync(await client.GetAsync("/api/DriverSalaryScale")), "LevelName", "Bậc 7")["ProbationSalary"]!);

        await ReadAsync(await client.PostAsJsonAsync("/api/EvaluationCriteria/Groups", new { Name = "Kỹ năng lái", SortOrder = 1 }));
        // Ids come back from list endpoints rather than from the create calls, so each new row is
        // found by its unique name.
        var groupId = (string?)Row(await ReadAsync(await client.GetAsync("/api/EvaluationCriteria/Groups")), "Name", "Kỹ năng lái")["Id"];
        await ReadAsync(await client.PostAsJsonAsync("/api/EvaluationCriteria", new { GroupId = groupId, Name = "Đúng giờ", MaxScore = 10, SortOrder = 1 }));
        var criteriaId = (string?)Row(await ReadAsync(await client.GetAsync($"/api/EvaluationCriteria/ByGroup/{groupId}")), "Name", "Đúng giờ")["Id"];

        // Days 1 to 3 each score 9, which is the 27 points behind the 90 percent asserted below.
        var details = Enumerable.Range(1, 3).Select(day => new { CriteriaId = criteriaId, Day = day, AchievedScore = 9 });
        await ReadAsync(await client.PostAsJsonAsync("/api/DriverEvaluation", new { UserId = userId, EvaluationType = 1, Note = "Thử việc", Details = details }));
        // Exactly one evaluation exists for this freshly created user, and the list already
        // carries the user name next to the computed percentage.
        var evaluation = Assert.Single(await ReadAsync(await client.GetAsync($"/api/DriverEvaluation/ByUser/{userId}")));
        Assert.Equal(90m, (decimal)evaluation["TotalScorePercent"]!);
        Assert.Equal("hr.eval", (string?)evaluation["UserName"]);
        // A Result of 1 means completion was accepted. Only after that is the salary config below
        // expected to exist.
        Assert.Equal(1, (int)(await ReadAsync(await client.PostAsync($"/api/DriverEvaluation/Complete/{evaluation["Id"]}", null)))["Result"]!);

        // The current config is the one produced by completion. SalaryMode 1 is the driver mode,
        // and EvaluationScore carries the 90 percent forward.
        var config = await ReadAsync(await client.GetAsync($"/api/EmployeeSalaryConfig/Current/{userId}"));
        Assert.Equal(1, (int)config["SalaryMode"]!); // SalaryMode.Driver
        // The evaluation type 1 in this test leads to the probation salary of 7,500,000, not the
        // official salary of 9,000,000.
        Assert.Equal(7_500_000m, (decimal)config["BaseSalary"]!);
        Assert.Equal(90m, (decimal)config["EvaluationScore"]!);
    }

    /// <summary>
    /// A job post is listed with its creator and a day-month-year start date, and its tag comes
    /// back lower-cased. A candidate tied to the post is listed with its creator and a status
    /// label. Approving the post queues a search-engine notice for its public address.
    /// </summary>
    [Fact]
    public async Task A_job_post_and_its_candidate_are_listed()
    {
        var (client, _) = await LogInAsync(host, "hr.jobs");
        // The site base URL is set first, because the approval notice at the end of the test
        // builds its address from this key.
        await ReadAsync(await client.PostAsJsonAsync("/api/AppConfig/CreateOrUpdate", new { Key = "SEO.BaseUrl", Value = "https://tuyendung.example.vn/", Description = "Website" }));
        var job = await ReadAsync(await client.PostAsJsonAsync("/api/Job/CreateOrUpdate", new
        {
            Title = "Tài xế xe tải Bắc Ninh", AgencyId = 1, Position = "Tài xế", MinSalary = 9_000_000, MaxSalary = 12_000_000,
            StartDate = "2026-12-01T00:00:00+07:00", EndDate = "2099-01-31T00:00:00+07:00", Tags = new[] { new { Name = "Lái xe" } }
        }));
        // The keyword search finds exactly this post, so no other test in the collection may
        // create a title containing that place name.
        var listed = Assert.Single((await ReadAsync(await client.PostAsJsonAsync("/api/Job/Search", Search(new { Keyword = "Bắc Ninh" }))))["Items"]!);
        Assert.Equal("hr.jobs", (string?)listed["CreatedBy"]);
        Assert.Equal("01/12/2026", (string?)listed["StartDate"]);
        // The tag was posted with a capital letter and reads back lower-cased.
        Assert.Equal(["lái xe"], (await ReadAsync(await client.GetAsync($"/api/Job/GetById?id={job["Id"]}")))["Tags"]!.Select(t => (string?)t["Name"]));

        // The candidate goes in as multipart form fields rather than JSON. The job id travels as
        // text.
        var form = new MultipartFormDataContent
        {
            { new StringContent("Phạm Văn Bình"), "FullName" }, { new StringContent("0912000111"), "PhoneNumber" },
            { new StringContent("Bắc Ninh"), "Address" }, { new StringContent(job["Id"]!.ToString()), "JobId" }
        };
        await ReadAsync(await client.PostAsync("/api/Candidate/Create", form));
        var candidate = Assert.Single((await ReadAsync(await client.PostAsJsonAsync("/api/Candidate/Search", Search(new { Keyword = "Phạm Văn Bình" }))))["Items"]!);
        Assert.Equal("Mới ứng tuyển", (string?)candidate["StatusStr"]);
        Assert.Equal("hr.jobs", (string?)candidate["CreatedBy"]);

        // Approved, the post is announced to search engines at its address on the site.
        await ReadAsync(await client.PutAsJsonAsync("/api/Job/Approve", new { Id = (int)job["Id"]! }));
        using var scope = host.Services.CreateScope();
        // SingleAsync assumes that this approval is the only notification in the shared database.
        var notice = await scope.ServiceProvider.GetRequiredService<LadaDbContext>().Set<SearchUrlNotification>().SingleAsync();
        // The path segment is the title lower-cased, stripped of diacritics and joined with
        // hyphens, appended to the configured base URL.
        Assert.Equal("https://tuyendung.example.vn/tuyen-dung/tai-xe-xe-tai-bac-ninh", notice.Url);
    }

    /// <summary>
    /// A fixed-salary office config (mode 2) and one 200,000 penalty for November 2026 are entered.
    /// A payroll created for that month then reports the period as month/year and totals the
    /// penalty.
    /// </summary>
    [Fact]
    public async Task A_payroll_takes_the_salary_config_and_the_penalties_of_its_month()
    {
        var (client, userId) = await LogInAsync(host, "hr.payroll");
        await ReadAsync(await client.PostAsJsonAsync("/api/EmployeeSalaryConfig", new
        { UserId = userId, SalaryMode = 2, BaseSalary = 10_000_000, EffectiveFrom = "2026-01-01", StandardShiftHours = 8 }));
        Assert.Equal("Văn phòng (lương cố định)", (string?)Assert.Single(await ReadAsync(await client.GetAsync($"/api/EmployeeSalaryConfig/History/{userId}")))["SalaryModeStr"]);

        await ReadAsync(await client.PostAsJsonAsync("/api/PayrollAdjustment", new
        { UserId = userId, AppliesToMonth = 11, AppliesToYear = 2026, Amount = 200_000, IsPenalty = true, Reason = "Đi muộn" }));
        // The by-period list is shared with other tests, so the adjustment is picked by user id.
        var adjustment = Row(await ReadAsync(await client.GetAsync("/api/PayrollAdjustment/ByPeriod?month=11&year=2026")), "UserId", userId);
        Assert.Equal("Phạt", (string?)adjustment["TypeStr"]);

        // The payroll is created for a list of user ids and a period. The config and the
        // adjustment above are what it draws on.
        await ReadAsync(await client.PostAsJsonAsync("/api/Payroll/Create", new { UserIds = new[] { userId }, Month = 11, Year = 2026 }));
        var payroll = Row(await ReadAsync(await client.GetAsync("/api/Payroll/ByPeriod?month=11&year=2026")), "UserId", userId);
        Assert.Equal("11/2026", (string?)payroll["Period"]);
        Assert.Equal(200_000m, (decimal)payroll["TotalPenalties"]!);
        Assert.Equal("hr.payroll", (string?)payroll["UserName"]);
    }

    /// <summary>
    /// A clerk whose permission group holds only the PayrollAdjustment.Create role sends
    /// CreateOrUpdate with the id of an existing penalty. The clerk is refused with 403, and the
    /// stored amount stays at 300,000 instead of becoming 1,000.
    /// </summary>
    [Fact]
    public async Task A_penalty_is_not_changed_by_someone_who_may_only_create_one()
    {
        var (client, userId) = await LogInAsync(host, "hr.penalty");
        await ReadAsync(await client.PostAsJsonAsync("/api/PayrollAdjustment", new
        { UserId = userId, AppliesToMonth = 10, AppliesToYear = 2026, Amount = 300_000, IsPenalty = true, Reason = "Đi muộn" }));
        var adjustment = Row(await ReadAsync(await client.GetAsync("/api/PayrollAdjustment/ByPeriod?month=10&year=2026")), "UserId", userId);
        using (var scope = host.Services.CreateScope())
        {
            var clerk = new User { UserName = "clerk.penalty", Email = "clerk.penalty@example.com", PhoneNumber = "0900000098", UserType = UserType.Employee, CreatedTime = DateTimeOffset.Now };
            Assert.True((await scope.ServiceProvider.GetRequiredService<UserManager<User>>().CreateAsync(clerk, "Clerk-Test-9x")).Succeeded);
            // The existing role is looked up by name, and a new group is built around only that
            // role, so the clerk holds no update right.
            var create = await scope.ServiceProvider.GetRequiredService<RoleManager<Role>>().FindByNameAsync("PayrollAdjustment.Create");
            var permissions = scope.ServiceProvider.GetRequiredService<IPermissionService>();
            var group = await permissions.CreatePermissionAsync("Penalty clerk", "Chỉ tạo thưởng/phạt", [create!.Id]);
            await permissions.AssignPermissionToUserAsync(clerk.Id, group.Id);
        }
        var clerkClient = await SignInAsync(host, "clerk.penalty", "Clerk-Test-9x");

        // Sending the existing Id makes this an update of the penalty, not a new one.
        Assert.Equal(HttpStatusCode.Forbidden, (await clerkClient.PostAsJsonAsync("/api/PayrollAdjustment/CreateOrUpdate", new
        { Id = (string?)adjustment["Id"], UserId = userId, AppliesToMonth = 10, AppliesToYear = 2026, Amount = 1_000, IsPenalty = true, Reason = "Đi muộn" })).StatusCode);
        // The amount is read back by the first user, who is allowed to read it, to show the
        // refused call changed nothing.
        Assert.Equal(300_000m, (decimal)Row(await ReadAsync(await client.GetAsync("/api/PayrollAdjustment/ByPeriod?month=10&year=2026")), "UserId", userId)["Amount"]!);
    }

    /// <summary>
    /// The bank account belongs to a second user. Confirming this user's payroll with it is still
    /// accepted with Result 1, but the expense recorded for the payroll carries no bank account
    /// number.
    /// </summary>
    [Fact]
    public async Task A_payroll_confirmed_with_another_users_bank_account_is_not_paid_into_it()
    {
        var (client, userId) = await LogInAsync(host, "hr.bank");
        var (_, otherId) = await LogInAsync(host, "hr.bank.other");
        await ReadAsync(await client.PostAsJsonAsync("/api/EmployeeSalaryConfig", new
        { UserId = userId, SalaryMode = 2, BaseSalary = 10_000_000, EffectiveFrom = "2026-01-01", StandardShiftHours = 8 }));
        // The account id is captured inside the scope because the entity is not used after the
        // context is disposed.
        int accountId;
        using (var scope = host.Services.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<LadaDbContext>();
            var category = new ExpenseCategory { Code = "LVP", Name = "Lương văn phòng" };
            var account = new UserBankAccount { UserId = otherId, Bank = new Bank { BankCode = "VCB", BrandName = "Vietcombank", FullName = "Ngân hàng Ngoại thương" }, AccountNumber = "0011999888", AccountHolderName = "NGUOI KHAC" };
            // The category must be saved before its generated id can be written into the AppConfig
            // value, hence the two SaveChangesAsync calls.
            context.AddRange(category, account);
            await context.SaveChangesAsync();
            // The office-salary expense category is read from this key. The test needs it so that
            // confirming a payroll records an expense.
            context.Add(new AppConfig { Key = "Expense.OfficeSalaryCategoryId", Value = category.Id.ToString() });
            await context.SaveChangesAsync();
            accountId = account.Id;
        }
        await ReadAsync(await client.PostAsJsonAsync("/api/Payroll/Create", new { UserIds = new[] { userId }, Month = 10, Year = 2026 }));
        var payrollId = (string?)Row(await ReadAsync(await client.GetAsync("/api/Payroll/ByPeriod?month=10&year=2026")), "UserId", userId)["Id"];
        // The payroll is sent for confirmation before it is confirmed, following the order the
        // endpoints take.
        await ReadAsync(await client.PostAsync($"/api/Payroll/SendForConfirmation/{payrollId}", null));
        Assert.Equal(1, (int)(await ReadAsync(await client.PostAsJsonAsync("/api/Payroll/Confirm", new { PayrollId = payrollId, IsConfirmed = true, UserBankAccountId = accountId })))["Result"]!);

        // The projection reads through the payroll record to its expense. The stored account
        // number is null because the account is not the payroll owner's.
        using (var scope = host.Services.CreateScope())
            Assert.Null(await scope.ServiceProvider.GetRequiredService<LadaDbContext>().Set<EmployeePayrollRecord>()
                .Where(p => p.UserId == userId && p.Month == 10).Select(p => p.Expense!.BankAccountNumber).SingleAsync());
    }

    /// <summary>
    /// Saving a mapping from a permission to employee category 2 lists it back with the category
    /// name and a non-empty permission name.
    /// </summary>
    [Fact]
    public async Task An_HR_permission_mapping_is_saved_and_listed_with_its_names()
    {
        var (client, _) = await LogInAsync(host, "hr.mapping");
        int permissionId;
        using (var scope = host.Services.CreateScope())
            permissionId = await scope.ServiceProvider.GetRequiredService<LadaDbContext>().Set<Permission>().Select(p => p.Id).FirstAsync();
        await ReadAsync(await client.PostAsJsonAsync("/api/hr/permission-mapping", new { Mappings = new[] { new { PermissionId = permissionId, EmployeeCategory = 2 } } }));
        var mapping = Row(await ReadAsync(await client.GetAsync("/api/hr/permission-mapping")), "PermissionId", permissionId);
        Assert.Equal("Văn phòng", (string?)mapping["EmployeeCategoryName"]);
        Assert.False(string.IsNullOrEmpty((string?)mapping["PermissionName"]));
    }

    /// <summary>
    /// A user in the driver group posting to the mapping endpoint is refused with 403. The category
    /// of 1 set by the first user stays in place.
    /// </summary>
    [Fact]
    public async Task A_driver_does_not_change_the_HR_permission_mapping()
    {
        var (client, _) = await LogInAsync(host, "hr.mapping.kept");
        // The driver group's own id is used as the mapped permission, so the refused call would
        // have targeted the very row it is checked against.
        var (_, driverGroupId) = await EmployeeInGroupAsync("driver.mapping", "0900000094", "Driver-Test-9x", "Driver Permission");
        var driverClient = await SignInAsync(host, "driver.mapping", "Driver-Test-9x");
        await ReadAsync(await client.PostAsJsonAsync("/api/hr/permission-mapping", new { Mappings = new[] { new { PermissionId = driverGroupId, EmployeeCategory = 1 } } }));

        Assert.Equal(HttpStatusCode.Forbidden, (await driverClient.PostAsJsonAsync("/api/hr/permission-mapping", new { Mappings = new[] { new { PermissionId = driverGroupId, EmployeeCategory = 2 } } })).StatusCode);
        Assert.Equal(1, (int)Row(await ReadAsync(await client.GetAsync("/api/hr/permission-mapping")), "PermissionId", driverGroupId)["EmployeeCategory"]!);
    }

    /// <summary>
    /// Times are sent and read in the UTC+07:00 business zone: 08:00 there is shown as 08:00 and
    /// stored as 01:00 UTC. The hour exported, the day searched, the month counted and the hours
    /// imported from a sheet are all worked out in that zone too.
    /// </summary>
    [Fact]
    public async Task Attendance_is_listed_exported_and_imported_in_the_business_time_zone()
    {
        var (client, userId) = await LogInAsync(host, "hr.attendance");
        await ReadAsync(await client.PostAsJsonAsync("/api/Attendance/CreateOrUpdateManual", new
        { UserId = userId, CheckInTime = "2026-11-03T08:00:00+07:00", CheckOutTime = "2026-11-03T17:00:00+07:00", CheckInOdo = 100, CheckOutOdo = 160 }));
        // An empty search returns this user's shift already formatted as day/month/year
        // hour:minute in the business zone.
        var shift = Row((await ReadAsync(await client.PostAsJsonAsync("/api/Attendance/search", Search(new { }))))["Items"]!, "UserId", userId);
        Assert.Equal("03/11/2026 08:00", (string?)shift["CheckInTime"]);
        // 06:00 on 1 December at +07:00 is 23:00 on 30 November in UTC. A one-day count for
        // December below proves that the month is taken in the business zone.
        await ReadAsync(await client.PostAsJsonAsync("/api/Attendance/CreateOrUpdateManual", new
        { UserId = userId, CheckInTime = "2026-12-01T06:00:00+07:00", CheckOutTime = "2026-12-01T12:00:00+07:00", CheckInOdo = 200, CheckOutOdo = 230 }));
        // Days are the business zone's on any host: the day searched, the month counted, the hour exported.
        var day = (await ReadAsync(await client.PostAsJsonAsync("/api/Attendance/search", Search(new Dictionary<string, object>
            { ["UserId"] = userId, ["CheckInStart"] = "2026-11-03T00:00:00+07:00", ["CheckInEnd"] = "2026-11-03T00:00:00+07:00" }))))["Items"]!;
        // Start and end on the same date cover that whole day, so the 08:00 shift is found.
        Assert.Equal(["03/11/2026 08:00"], day.Select(i => (string?)i["CheckInTime"]));
        Assert.Equal(1, (int)Row(await ReadAsync(await client.GetAsync("/api/Attendance/GetMonthlySummary?month=12&year=2026")), "UserId", userId)["TotalDays"]!);

        var export = await ReadAsync(await client.PostAsJsonAsync("/api/Attendance/ExportToExcel", Search(new { })));
        // The export returns a web-relative URL. Trimming the leading slash lets it be joined to
        // the web root to open the saved file.
        var file = Path.Combine(host.Services.GetRequiredService<IWebHostEnvironment>().WebRootPath, ((string)export["Url"]!).TrimStart('/'));
        // Rows 2 to 11 are searched because the header takes row 1 and other tests' shifts may
        // come first. Column 2 holds the user name and column 4 the check-in time.
        using (var package = new ExcelPackage(new FileInfo(file)))
            Assert.Contains(Enumerable.Range(2, 10), row => package.Workbook.Worksheets[0].Cells[row, 2].Text == "hr.attendance"
                && package.Workbook.Worksheets[0].Cells[row, 4].Text == "03/11/2026 08:00");

        // The import matches sheet rows to users by AttendanceCode, so the code is set directly on
        // the user beforehand.
        using (var scope = host.Services.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<LadaDbContext>();
            (await context.Users.SingleAsync(u => u.Id == userId)).AttendanceCode = "NV-IMPORT-1";
            await context.SaveChangesAsync();
        }
        using var sheet = new ExcelPackage();
        var cells = sheet.Workbook.Worksheets.Add("Chấm công").Cells;
        // Row 1 holds the headers. The data row has the date in column 1, the attendance code in
        // column 4 and the in and out times in columns 5 and 6.
        cells[1, 1].Value = "Ngày"; cells[1, 4].Value = "Mã chấm công"; cells[1, 5].Value = "Giờ vào"; cells[1, 6].Value = "Giờ ra";
        cells[2, 1].Value = "04/11/2026"; cells[2, 4].Value = "NV-IMPORT-1"; cells[2, 5].Value = "08:00"; cells[2, 6].Value = "17:00";
        var upload = new MultipartFormDataContent { { new ByteArrayContent(sheet.GetAsByteArray()), "file", "cham-cong.xlsx" } };
        // ProcessedRows of 1 counts the single data row under the header.
        Assert.Equal(1, (int)(await ReadAsync(await client.PostAsync("/api/Attendance/ImportExcel", upload)))["ProcessedRows"]!);

        using (var scope = host.Services.CreateScope())
        {
            var imported = await scope.ServiceProvider.GetRequiredService<LadaDbContext>().Set<Attendance>()
                .SingleAsync(a => a.UserId == userId && a.CheckOutTime != null && a.CheckInOdo == 0);
            // 08:00 and 17:00 on 4 November in the sheet are read as +07:00, which gives 01:00 and
            // 10:00 UTC.
            Assert.Equal(new DateTime(2026, 11, 4, 1, 0, 0), imported.CheckInTime.UtcDateTime);
            Assert.Equal(new DateTime(2026, 11, 4, 10, 0, 0), imported.CheckOutTime!.Value.UtcDateTime);
        }
    }

    /// <summary>
    /// One closed shift on 2 March and one shift on 5 March with no check-out give two detail
    /// entries. The closed one reads 1 and the open one reads 0, so the open shift adds nothing to
    /// the month.
    /// </summary>
    [Fact]
    public async Task A_shift_still_open_adds_no_hours_to_the_attendance_detail_of_its_month()
    {
        var (client, userId) = await LogInAsync(host, "hr.openshift");
        await ReadAsync(await client.PostAsJsonAsync("/api/Attendance/CreateOrUpdateManual", new
        { UserId = userId, CheckInTime = "2027-03-02T06:00:00+07:00", CheckOutTime = "2027-03-02T20:00:00+07:00" }));
        await ReadAsync(await client.PostAsJsonAsync("/api/Attendance/CreateOrUpdateManual", new { UserId = userId, CheckInTime = "2027-03-05T08:00:00+07:00" }));
        var detail = await ReadAsync(await client.GetAsync($"/api/Attendance/GetUserAttendanceDetail?month=3&year=2027&userId={userId}"));
        // The order of the expected values follows the two shifts by date.
        Assert.Equal([1m, 0m], detail.Select(d => (decimal)d["Hours"]!));
    }

    /// <summary>
    /// A holiday is listed by year. A two-day request against a 12-day leave balance leaves 2
    /// pending and 10 remaining. A salary advance is recorded as an expense, and deposit tracking
    /// reports the limit, the pending deposits and the agency scope of the viewer.
    /// </summary>
    [Fact]
    public async Task Holidays_leave_and_deposits_follow_what_was_entered()
    {
        var (client, userId) = await LogInAsync(host, "hr.leave");
        await ReadAsync(await client.PostAsJsonAsync("/api/Holiday/CreateOrUpdate", new { Name = "Tết Dương lịch", Date = "2031-01-01", Year = 2031 }));
        Assert.Equal("Tết Dương lịch", (string?)Assert.Single(await ReadAsync(await client.GetAsync("/api/Holiday/GetByYear?year=2031")))["Name"]);

        await ReadAsync(await client.PostAsJsonAsync("/api/LeaveConfig/LeaveType/CreateOrUpdate", new { Name = "Nghỉ phép năm", Code = "PN", IsPaidLeave = true, DefaultDaysPerYear = 12 }));
        var leaveTypeId = (string?)Row(await ReadAsync(await client.GetAsync("/api/LeaveConfig/LeaveType/Active")), "Code", "PN")["Id"];
        // The balance year 2026 matches the December 2026 request below, so the request is counted
        // against it.
        await ReadAsync(await client.PostAsJsonAsync("/api/LeaveConfig/Balance/CreateOrUpdate", new { UserId = userId, LeaveTypeId = leaveTypeId, Year = 2026, TotalAllocatedDays = 12 }));
        // 21 and 22 December are two days, so 2 pending and 12 minus 2, that is 10, remaining.
        await ReadAsync(await client.PostAsJsonAsync("/api/LeaveRequest/Create", new { LeaveTypeId = leaveTypeId, FromDate = "2026-12-21", ToDate = "2026-12-22", Reason = "Việc gia đình" }));
        var balance = Row(await ReadAsync(await client.GetAsync("/api/LeaveRequest/MyBalances?year=2026")), "LeaveTypeId", leaveTypeId!);
        Assert.Equal(2m, (decimal)balance["PendingDays"]!);
        Assert.Equal(10m, (decimal)balance["RemainingDays"]!);

        var (driverId, driverGroupId) = await EmployeeInGroupAsync("driver.deposit", "0900000099", "Driver-Test-9x", "Driver Permission", "Tài xế Cọc");
        using (var scope = host.Services.CreateScope())
        {
            // The deposit screens take drivers as the users whose group holds a role named "Driver".
            var context = scope.ServiceProvider.GetRequiredService<LadaDbContext>();
            var driverRole = new Role { Name = "Driver", NormalizedName = "DRIVER" };
            context.Add(driverRole);
            // The role is saved first so that its generated id can be used in the PermissionRole
            // link.
            await context.SaveChangesAsync();
            context.Add(new PermissionRole { PermissionId = driverGroupId, RoleId = driverRole.Id });
            var category = new ExpenseCategory { Code = "TU", Name = "Tạm ứng lương" };
            context.Add(category);
            await context.SaveChangesAsync();
            // The advance is booked under the category this key points to, which is why the
            // category is created and saved before the key is written.
            context.Add(new AppConfig { Key = "Expense.SalaryAdvanceCategoryId", Value = category.Id.ToString() });
            // A preference row is created only if the driver has none, then given a 5,000,000
            // limit with 2,000,000 already paid.
            var preference = await context.Set<UserPreference>().SingleOrDefaultAsync(p => p.UserId == driverId);
            if (preference == null) context.Add(preference = new UserPreference { UserId = driverId });
            (preference.ResponsibilityDepositLimit, preference.ResponsibilityDepositPaid) = (5_000_000, 2_000_000);
            await context.SaveChangesAsync();
        }
        // A Result of 1 accepts the 1,500,000 advance, and the expense asserted next carries that
        // same amount and the driver's id.
        Assert.Equal(1, (int)(await ReadAsync(await client.PostAsJsonAsync("/api/Deposit/CreateAdvance", new { UserId = driverId, Amount = 1_500_000, Note = "Tạm ứng" })))["Result"]!);
        using (var scope = host.Services.CreateScope())
            Assert.Equal(1_500_000m, (await scope.ServiceProvider.GetRequiredService<LadaDbContext>().Set<Expense>().SingleAsync(e => e.DepositUserId == driverId)).Amount);
        var tracked = Row((await ReadAsync(await client.PostAsJsonAsync("/api/DepositTracking/Search", Search(new { }))))["Items"]!, "UserId", driverId);
        // The tracking row shows the limit seeded directly in the preference.
        Assert.Equal(5_000_000m, (decimal)tracked["DepositLimit"]!);

        // A driver who has paid nothing but has a deposit awaiting approval is partly paid, in his
        // row and in the status filters alike.
        var (pendingId, _) = await EmployeeInGroupAsync("driver.pending", "0900000096", "Driver-Test-9x", "Driver Permission", "Tài xế Chờ");
        int depositCategoryId;
        using (var scope = host.Services.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<LadaDbContext>();
            var depositCategory = new IncomeCategory { Name = "Nộp cọc", ApprovedBy = userId };
            context.Add(depositCategory);
            await context.SaveChangesAsync();
            depositCategoryId = depositCategory.Id;
        }
        // The deposit submission below is booked under the income category this key names, so the
        // key is set before submitting.
        await ReadAsync(await client.PostAsJsonAsync("/api/AppConfig/CreateOrUpdate", new { Key = "Income.DriverDepositCategoryId", Value = depositCategoryId.ToString(), Description = "Cọc" }));
        // The deposit goes in as URL-encoded form fields, and it stays pending because no one
        // approves it in this test.
        await ReadAsync(await client.PostAsync("/api/Income/SubmitDeposit", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["UserId"] = pendingId.ToString(), ["Amount"] = "1000000", ["TransferDate"] = "2026-12-01", ["Note"] = "Nộp cọc" })));
        // Status filter values are passed as they stand. The pending driver must not appear under
        // the ChuaNop filter.
        var unpaid = (await ReadAsync(await client.PostAsJsonAsync("/api/DepositTracking/Search", Search(new Dictionary<string, object> { ["Status"] = "ChuaNop" }))))["Items"]!;
        Assert.DoesNotContain(unpaid, i => (int)i["UserId"]! == pendingId);
        var partial = (await ReadAsync(await client.PostAsJsonAsync("/api/DepositTracking/Search", Search(new Dictionary<string, object> { ["Status"] = "Thieu" }))))["Items"]!;
        // Under the Thieu filter the same driver's row shows the status label and 1,000,000
        // pending.
        Assert.Equal(("Thiếu", 1_000_000m), ((string?)Row(partial, "UserId", pendingId)["Status"], (decimal)Row(partial, "UserId", pendingId)["DepositPending"]!));

        // An HR clerk of no agency has no agency in scope, so no driver in his list or summary.
        await EmployeeInGroupAsync("hr.noagency", "0900000095", "Clerk-Test-9x", "HR Permission", "Nhân sự");
        // The clerk is in the HR group but is given no agency, which is the case the empty list
        // and the zero count check.
        var clerkClient = await SignInAsync(host, "hr.noagency", "Clerk-Test-9x");
        Assert.Empty((await ReadAsync(await clerkClient.PostAsJsonAsync("/api/DepositTracking/Search", Search(new { }))))["Items"]!);
        Assert.Equal(0, (int)(await ReadAsync(await clerkClient.GetAsync("/api/DepositTracking/Summary")))["TotalCount"]!);
    }

    /// <summary>
    /// The driver reads deposit history and user tracking for his own id but gets 403 for another
    /// user's id, on history, on balance and on tracking alike. The HR user reads the driver's
    /// balance and tracking.
    /// </summary>
    [Fact]
    public async Task A_driver_reads_his_own_deposits_but_not_another_employees()
    {
        var (client, founderId) = await LogInAsync(host, "hr.deposits");
        var (driverId, _) = await EmployeeInGroupAsync("driver.own", "0900000097", "Driver-Test-9x", "Driver Permission", "Tài xế Riêng");
        var driverClient = await SignInAsync(host, "driver.own", "Driver-Test-9x");

        // ReadAsync is used for the calls expected to succeed, and the status code is checked
        // directly for the refused ones.
        await ReadAsync(await driverClient.GetAsync($"/api/Deposit/History/{driverId}"));
        Assert.Equal(HttpStatusCode.Forbidden, (await driverClient.GetAsync($"/api/Deposit/History/{founderId}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await driverClient.GetAsync($"/api/Deposit/Balance/{founderId}")).StatusCode);
        await ReadAsync(await driverClient.GetAsync($"/api/UserTrack/{driverId}"));
        Assert.Equal(HttpStatusCode.Forbidden, (await driverClient.GetAsync($"/api/UserTrack/{founderId}")).StatusCode);
        // The HR user is allowed to read both of the driver's records that the driver was refused
        // for another user.
        await ReadAsync(await client.GetAsync($"/api/Deposit/Balance/{driverId}"));
        await ReadAsync(await client.GetAsync($"/api/UserTrack/{driverId}"));
    }
}
