using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Soldevel.BackEnd.Migrations;

/// <summary>
/// 帳號補「出勤打卡碼」欄位。
/// </summary>
[DbContext(typeof(LadaDbContext))]
[Migration("20260715145641_AddUserAttendanceCode")]
public partial class AddUserAttendanceCode : Migration {
}
