using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Lada.Framework.Data.Mappings.DbContexts;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    [DbContext(typeof(LadaDbContext))]
    [Migration("20260625112628_AddAiMarketing")]
    /// <inheritdoc />
    public partial class AddAiMarketing : Migration
    {
    }
}
