using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lada.Framework.Data.Mappings.DbContexts;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    [DbContext(typeof(LadaDbContext))]
    [Migration("20260808035741_AddGoodsCategoryToOrderPackage")]
    public partial class AddGoodsCategoryToOrderPackage : Migration
    {
    }
}
