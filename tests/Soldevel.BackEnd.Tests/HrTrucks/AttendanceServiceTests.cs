/*
 * Tests the attendance service directly against PostgreSQL. It is built over repositories that
 * share one context, plus a raw Npgsql connection to the same database. Each test creates a fresh
 * user, so its shifts never mix with those of other tests sharing the database. The first test
 * checks that two punches open and then close one shift and record both odometer readings. The
 * second checks that a manual shift overlapping an existing one is turned back with a warning,
 * while a shift starting exactly when the other ends is saved.
 */
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.Services.Hr;

namespace Soldevel.BackEnd.Tests.HrTrucks;

/// <summary>Punching toggles a shift open and closed; manual shifts may not overlap another shift of the same person.</summary>
[Collection(PostgresCollection.Name)]
public class AttendanceServiceTests(PostgresDatabase database)
{
    /// <summary>
    /// The raw connection uses the same connection string as the context, so the repositories and
    /// the connection see one database.
    /// </summary>
    private static AttendanceService Service(LadaDbContext context, PostgresDatabase database) => new(
        new Repository<Attendance>(context),
        new Repository<AttendanceMedia>(context),
        new Repository<Media>(context),
        null!,
        new Repository<Truck>(context),
        new UserRepository<User>(context),
        new Repository<OrderOps>(context),
        new Repository<OrderTimeTrack>(context),
        new NpgsqlConnection(database.ConnectionString));

    private static async Task<int> NewUserAsync(LadaDbContext context)
    {
        // Twelve hex characters of a new Guid keep the user name unique across runs. The
        // normalized name is set by hand because the user is saved straight through the context.
        var name = "driver" + Guid.NewGuid().ToString("N")[..12];
        var user = new User { UserName = name, NormalizedUserName = name.ToUpperInvariant(), FullName = "Tài xế thử" };
        context.Users.Add(user);
        await context.SaveChangesAsync();
        return user.Id;
    }

    [Fact]
    public async Task A_second_punch_closes_the_shift_the_first_opened()
    {
        using var context = database.CreateContext();
        var userId = await NewUserAsync(context);
        var service = Service(context, database);

        var checkIn = await service.PunchAsync(new CheckInOutModel { UserId = userId, Odo = 1000, UpdatedBy = userId, UpdatedByUserName = "driver" });
        Assert.Equal(Result.Success, checkIn.Result);
        Assert.True(checkIn.IsCheckIn);
        Assert.Equal(userId, checkIn.Item!.UserId);

        var checkOut = await service.PunchAsync(new CheckInOutModel { UserId = userId, Odo = 1080, UpdatedBy = userId, UpdatedByUserName = "driver" });
        Assert.Equal(Result.Success, checkOut.Result);
        Assert.False(checkOut.IsCheckIn);

        // A second context reads what was stored, not the instance the first context still tracks.
        using var fresh = database.CreateContext();
        var shift = await fresh.Set<Attendance>().SingleAsync(a => a.UserId == userId);
        Assert.NotNull(shift.CheckOutTime);
        Assert.Equal(1000, shift.CheckInOdo);
        Assert.Equal(1080, shift.CheckOutOdo);
    }

    [Fact]
    public async Task A_manual_shift_overlapping_another_is_refused_and_one_that_only_touches_it_is_kept()
    {
        using var context = database.CreateContext();
        var userId = await NewUserAsync(context);
        var service = Service(context, database);
        // Times are built at +07:00, and the warning message below prints the day as dd/MM/yyyy.
        var day = new DateTimeOffset(2026, 3, 2, 0, 0, 0, TimeSpan.FromHours(7));

        var first = await service.CreateOrUpdateManualAsync(new ManualAttendanceModel
        {
            UserId = userId, CheckInTime = day.AddHours(8), CheckOutTime = day.AddHours(17), UpdatedBy = 1, UpdatedByUserName = "hr"
        });
        Assert.Equal(Result.Success, first.Result);

        // 16:00 to 20:00 overlaps the 08:00 to 17:00 shift by one hour, so it gets a Warning and
        // is not saved, as the final count confirms.
        var overlapping = await service.CreateOrUpdateManualAsync(new ManualAttendanceModel
        {
            UserId = userId, CheckInTime = day.AddHours(16), CheckOutTime = day.AddHours(20), UpdatedBy = 1, UpdatedByUserName = "hr"
        });
        Assert.Equal(Result.Warning, overlapping.Result);
        Assert.Equal("Nhân viên đã có chấm công ngày 02/03/2026", overlapping.Message);

        // 17:00 is exactly where the first shift ends; its acceptance shows that touching ends do
        // not count as an overlap.
        var touching = await service.CreateOrUpdateManualAsync(new ManualAttendanceModel
        {
            UserId = userId, CheckInTime = day.AddHours(17), CheckOutTime = day.AddHours(21), UpdatedBy = 1, UpdatedByUserName = "hr"
        });
        Assert.Equal(Result.Success, touching.Result);

        using var fresh = database.CreateContext();
        // Two rows: the first shift and the touching one.
        Assert.Equal(2, await fresh.Set<Attendance>().CountAsync(a => a.UserId == userId));
    }
}
