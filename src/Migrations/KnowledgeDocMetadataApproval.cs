/*
 * Adds eight nullable metadata columns to the AiKnowledgeDocument table, then moves every row
 * whose Status is 'active' to 'approved' and stamps it with the database server's current time.
 * Down drops the same eight columns.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Soldevel.BackEnd.Migrations
{
    /// <inheritdoc />
    public partial class KnowledgeDocMetadataApproval : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every new column is nullable, so existing rows take NULL and need no default value.
            // The datetimeoffset type keeps each timestamp's UTC offset.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "ApprovedAt",
                table: "AiKnowledgeDocument",
                type: "datetimeoffset",
                nullable: true);

            // The maxLength value matches the nvarchar size, so a string longer than 150
            // characters cannot be stored in this column.
            migrationBuilder.AddColumn<string>(
                name: "ApprovedBy",
                table: "AiKnowledgeDocument",
                type: "nvarchar(150)",
                maxLength: 150,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Department",
                table: "AiKnowledgeDocument",
                type: "nvarchar(100)",
                maxLength: 100,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DocumentCode",
                table: "AiKnowledgeDocument",
                type: "nvarchar(100)",
                maxLength: 100,
                nullable: true);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "EffectiveDate",
                table: "AiKnowledgeDocument",
                type: "datetimeoffset",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "OwnerName",
                table: "AiKnowledgeDocument",
                type: "nvarchar(150)",
                maxLength: 150,
                nullable: true);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "ReviewDate",
                table: "AiKnowledgeDocument",
                type: "datetimeoffset",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceFileName",
                table: "AiKnowledgeDocument",
                type: "nvarchar(300)",
                maxLength: 300,
                nullable: true);

            // This must run after the AddColumn calls in the same Up, because it writes
            // ApprovedAt, which does not exist before them. SYSDATETIMEOFFSET() is SQL Server's
            // current date and time with offset. ApprovedBy stays NULL on the converted rows, and
            // rows with any other Status are left unchanged.
            migrationBuilder.Sql(
                "UPDATE AiKnowledgeDocument SET Status = 'approved', ApprovedAt = SYSDATETIMEOFFSET() WHERE Status = 'active';");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards its stored values, so approval times and metadata written
            // since Up ran are lost. Status values written by Up are not changed here.
            migrationBuilder.DropColumn(
                name: "ApprovedAt",
                table: "AiKnowledgeDocument");

            migrationBuilder.DropColumn(
                name: "ApprovedBy",
                table: "AiKnowledgeDocument");

            migrationBuilder.DropColumn(
                name: "Department",
                table: "AiKnowledgeDocument");

            migrationBuilder.DropColumn(
                name: "DocumentCode",
                table: "AiKnowledgeDocument");

            migrationBuilder.DropColumn(
                name: "EffectiveDate",
                table: "AiKnowledgeDocument");

            migrationBuilder.DropColumn(
                name: "OwnerName",
                table: "AiKnowledgeDocument");

            migrationBuilder.DropColumn(
                name: "ReviewDate",
                table: "AiKnowledgeDocument");

            migrationBuilder.DropColumn(
                name: "SourceFileName",
                table: "AiKnowledgeDocument");
        }
    }
}
