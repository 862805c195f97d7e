/*
 * Changes the SyncLogs table with EF Core on SQL Server column types. Up adds three columns and
 * rebuilds the index on OutboxEntryId and DestinationId as unique. Down removes those columns and
 * recreates the same index as non-unique. The index is dropped first in both directions so that it
 * can be recreated with the other uniqueness setting.
 */
using System;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    /// <inheritdoc />
    public partial class HardenSyncCheckpoint : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_SyncLogs_OutboxEntryId_DestinationId",
                table: "SyncLogs");

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "LastAttemptAt",
                table: "SyncLogs",
                type: "datetimeoffset",
                nullable: true);

            // The column is NOT NULL, so the empty-string default gives existing rows a value when
            // the column is added.
            migrationBuilder.AddColumn<string>(
                name: "LastErrorType",
                table: "SyncLogs",
                type: "nvarchar(30)",
                maxLength: 30,
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "ResolvedAt",
                table: "SyncLogs",
                type: "datetimeoffset",
                nullable: true);

            // Creating this unique index fails if rows already share the same OutboxEntryId and
            // DestinationId pair.
            migrationBuilder.CreateIndex(
                name: "IX_SyncLogs_OutboxEntryId_DestinationId",
                table: "SyncLogs",
                columns: new[] { "OutboxEntryId", "DestinationId" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_SyncLogs_OutboxEntryId_DestinationId",
                table: "SyncLogs");

            migrationBuilder.DropColumn(
                name: "LastAttemptAt",
                table: "SyncLogs");

            migrationBuilder.DropColumn(
                name: "LastErrorType",
                table: "SyncLogs");

            migrationBuilder.DropColumn(
                name: "ResolvedAt",
                table: "SyncLogs");

            // Without the unique flag, duplicate pairs are allowed again after a rollback.
            migrationBuilder.CreateIndex(
                name: "IX_SyncLogs_OutboxEntryId_DestinationId",
                table: "SyncLogs",
                columns: new[] { "OutboxEntryId", "DestinationId" });
        }
    }
}
