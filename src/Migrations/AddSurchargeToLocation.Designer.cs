using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    [DbContext(typeof(LadaDbContext))]
    [Migration("20260512050346_AddSurchargeToLocation")]
    public partial class AddSurchargeToLocation : Migration
    {
    }
}
