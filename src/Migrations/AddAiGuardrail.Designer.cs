using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LadaDbContext))]
    [Migration("20260715112310_AddAiGuardrail")]
    public partial class AddAiGuardrail : Migration
    {
    }
}
