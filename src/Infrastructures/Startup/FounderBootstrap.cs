using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Microsoft.AspNetCore.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Identity;

namespace Soldevel.BackEnd.Infrastructures.Startup;

/// <summary>
/// Makes the first Founder of an empty database: the roles and permission groups of
/// RoleMigrationService, then the user through UserManager in the old "Founder" role, which the
/// migration's last step turns into the "Founder Permission" group; the user keeps the "Founder"
/// role beside the group's roles (the authorization handler's bypass reads it) and sees all data
/// (DataAccessScope.All, as the staff screens read it). Name and password come from
/// whoever runs it (`dotnet run -- create-founder ...`); none is kept in code or settings.
/// </summary>
public static class FounderBootstrap
{
    public const string Command = "create-founder";
    private const string FounderRole = "Founder";

    public static async Task<IdentityResult> CreateFounderAsync(IServiceProvider services,
        string userName, string email, string phoneNumber, string password)
    {
        using var scope = services.CreateScope();
        var migration = scope.ServiceProvider.GetRequiredService<IRoleMigrationService>();
        var userManager = scope.ServiceProvider.GetRequiredService<UserManager<User>>();
        var roleManager = scope.ServiceProvider.GetRequiredService<RoleManager<Role>>();

        if (!await migration.IsMigrationCompletedAsync())
        {
            var migrated = await migration.RunFullMigrationAsync();
            if (!migrated.Success)
            {
                return IdentityResult.Failed(new IdentityError { Description = migrated.Message });
            }
        }

        if (await roleManager.FindByNameAsync(FounderRole) == null)
        {
            var now = DateTimeOffset.Now;
            var roleResult = await roleManager.CreateAsync(new Role { Name = FounderRole, CreatedTime = now, UpdatedTime = now });
            if (!roleResult.Succeeded) return roleResult;
        }

        var created = DateTimeOffset.Now;
        var user = new User
        {
            UserName = userName,
            FullName = userName,
            Email = email,
            PhoneNumber = phoneNumber,
            UserType = UserType.MasterUser,
            EmailConfirmed = true,
            CreatedTime = created,
            UpdatedTime = created
        };
        var result = await userManager.CreateAsync(user, password);
        if (!result.Succeeded) return result;

        result = await userManager.AddToRoleAsync(user, FounderRole);
        if (!result.Succeeded) return result;

        await migration.MigrateUsersToPermissionGroupsAsync();
        if (!await userManager.IsInRoleAsync(user, FounderRole))
        {
            result = await userManager.AddToRoleAsync(user, FounderRole);
            if (!result.Succeeded) return result;
        }

        var preferences = scope.ServiceProvider.GetRequiredService<IRepository<UserPreference>>();
        await preferences.InsertAsync(new UserPreference { UserId = user.Id, DataAccessScope = DataAccessScope.All });
        return IdentityResult.Success;
    }

    /// <summary>
    /// `create-founder USERNAME EMAIL PHONE`: the password is read from the FOUNDER_PASSWORD
    /// environment variable, or else from standard input, so it never stands on the command line.
    /// </summary>
    public static async Task<int> RunCommandAsync(IServiceProvider services, string[] args)
    {
        if (args.Length < 4)
        {
            Console.Error.WriteLine($"Usage: {Command} USERNAME EMAIL PHONE  (password from FOUNDER_PASSWORD or standard input)");
            return 2;
        }

        var password = Environment.GetEnvironmentVariable("FOUNDER_PASSWORD");
        if (string.IsNullOrEmpty(password))
        {
            Console.Write("Password: ");
            password = Console.ReadLine();
        }

        var result = await CreateFounderAsync(services, args[1], args[2], args[3], password ?? "");
        foreach (var error in result.Errors)
        {
            Console.Error.WriteLine(error.Description);
        }
        Console.WriteLine(result.Succeeded ? $"Founder '{args[1]}' created." : "Founder not created.");
        return result.Succeeded ? 0 : 1;
    }
}
