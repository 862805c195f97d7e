/*
 * Adds a required boolean CanCollectCod column to the BankAccount table when the migration is
 * applied, and drops it when the migration is rolled back.
 */
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    [DbContext(typeof(LadaDbContext))]
    [Migration("20260708031720_AddCanCollectCodToBankAccount")]
    public partial class AddCanCollectCodToBankAccount : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable with a default of false, so rows already in BankAccount
            // get false instead of failing the NOT NULL rule.
            migrationBuilder.AddColumn<bool>("CanCollectCod", "BankAccount", "bit", default(bool?), default(int?), false, (string)null, false, false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes the column and any values stored in it.
            migrationBuilder.DropColumn("CanCollectCod", "BankAccount", null);
        }
    }
}
