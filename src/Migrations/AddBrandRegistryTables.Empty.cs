using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    /// <inheritdoc />
    public partial class AddBrandRegistryTables : Migration
    {
    }
}
