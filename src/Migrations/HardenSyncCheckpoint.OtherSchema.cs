/*
 * Adds, for the LadaDbContext schema, a non-unique index over SourceSystemId then HostSourceType
 * on table 教育系统配置, and drops it on rollback.
 */
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LadaDbContext))]
    [Migration("20260720171045_HardenSyncCheckpoint")]
    public partial class HardenSyncCheckpoint : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // With no unique flag, duplicate (SourceSystemId, HostSourceType) pairs remain
            // allowed; SourceSystemId leads, so lookups on it alone can use the index.
            migrationBuilder.CreateIndex(
                name: "IX_教育系统配置_SourceSystemId_HostSourceType",
                table: "教育系统配置",
                columns: new[] { "SourceSystemId", "HostSourceType" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Name and table must match those in Up exactly, or rollback fails to find the index.
            migrationBuilder.DropIndex(
                name: "IX_教育系统配置_SourceSystemId_HostSourceType",
                table: "教育系统配置");
        }
    }
}
