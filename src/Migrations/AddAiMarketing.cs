/*
 * Reverts the AddAiMarketing schema change by dropping the MarketingContent table, then removing
 * four columns from PromptTemplate and seven from AiCallLog.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    /// <inheritdoc />
    public partial class AddAiMarketing : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes every row it holds, so running this rollback loses all
            // stored marketing content.
            migrationBuilder.DropTable(
                name: "MarketingContent");

            // Each DropColumn discards that column's values for all existing PromptTemplate rows,
            // while the rows themselves and their other columns stay.
            migrationBuilder.DropColumn(
                name: "Category",
                table: "PromptTemplate");

            migrationBuilder.DropColumn(
                name: "Description",
                table: "PromptTemplate");

            migrationBuilder.DropColumn(
                name: "IsActive",
                table: "PromptTemplate");

            migrationBuilder.DropColumn(
                name: "Variables",
                table: "PromptTemplate");

            // The AiCallLog drops follow, so the agent, model, token, cost and timing details are
            // lost but the log rows remain.
            migrationBuilder.DropColumn(
                name: "AgentName",
                table: "AiCallLog");

            migrationBuilder.DropColumn(
                name: "DurationMs",
                table: "AiCallLog");

            migrationBuilder.DropColumn(
                name: "EstimatedCost",
                table: "AiCallLog");

            migrationBuilder.DropColumn(
                name: "ModelName",
                table: "AiCallLog");

            migrationBuilder.DropColumn(
                name: "ParentCallId",
                table: "AiCallLog");

            migrationBuilder.DropColumn(
                name: "TokensUsed",
                table: "AiCallLog");

            // This is the last of the eleven column drops, and nothing here copies their values
            // anywhere before removal.
            migrationBuilder.DropColumn(
                name: "ToolName",
                table: "AiCallLog");
        }
    }
}
