/*
 * Rolls back the AI guardrail schema by dropping the guardrail log, guardrail rule and system
 * prompt tables. Each drop is queued as a migration operation in the order written.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    /// <inheritdoc />
    public partial class AddAiGuardrail : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "AiGuardrailLog");

            migrationBuilder.DropTable(
                name: "AiGuardrailRule");

            migrationBuilder.DropTable(
                name: "AiSystemPrompt");
        }
    }
}
