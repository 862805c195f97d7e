/*
 * EF Core migration that empties the sync log and outbox tables, then adds a non-null payload
 * version and a record-key column to outbox entries; Down drops both columns but does not bring
 * back the deleted rows.
 */
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Soldevel.BackEnd.Migrations;

/// <inheritdoc />
[DbContext(typeof(LadaDbContext))]
[Migration("20260720134110_AddSyncOutboxEnvelopeV1")]
public partial class AddSyncOutboxEnvelopeV1 : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("DELETE FROM [SyncLogs];");
        migrationBuilder.Sql("DELETE FROM [SyncOutboxEntries];");

        // On SQL Server the default of 1 becomes a column default, so later inserts that omit
        // PayloadVersion also get 1.
        migrationBuilder.AddColumn<int>(
            name: "PayloadVersion",
            table: "SyncOutboxEntries",
            type: "int",
            nullable: false,
            defaultValue: 1);

        // The empty-string default lets the NOT NULL column be added.
        migrationBuilder.AddColumn<string>(
            name: "RecordKeys",
            table: "SyncOutboxEntries",
            type: "nvarchar(1000)",
            maxLength: 1000,
            nullable: false,
            defaultValue: "");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "PayloadVersion",
            table: "SyncOutboxEntries");

        migrationBuilder.DropColumn(
            name: "RecordKeys",
            table: "SyncOutboxEntries");
    }
}
