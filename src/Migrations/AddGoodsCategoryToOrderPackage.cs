/*
 * Adds two nullable integer columns, one to OrderPackage and one to OrderGoodsAttributes, and
 * indexes the second; Down reverses these steps in dependency order to restore the previous
 * schema.
 */
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LadaDbContext))]
    [Migration("20260808035741_AddGoodsCategoryToOrderPackage")]
    public partial class AddGoodsCategoryToOrderPackage : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing OrderPackage rows get NULL here and no default value is
            // needed.
            migrationBuilder.AddColumn<int>(
                name: "GoodsCategoryId",
                table: "OrderPackage",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "OrderPackageId",
                table: "OrderGoodsAttributes",
                type: "int",
                nullable: true);

            // Indexes the new column so attribute rows can be found by package without scanning
            // the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_OrderGoodsAttributes_OrderPackageId",
                table: "OrderGoodsAttributes",
                column: "OrderPackageId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped first because it covers OrderPackageId, and that column is only
            // removed at the end of Down.
            migrationBuilder.DropIndex(
                name: "IX_OrderGoodsAttributes_OrderPackageId",
                table: "OrderGoodsAttributes");

            migrationBuilder.DropColumn(
                name: "GoodsCategoryId",
                table: "OrderPackage");

            migrationBuilder.DropColumn(
                name: "OrderPackageId",
                table: "OrderGoodsAttributes");
        }
    }
}
