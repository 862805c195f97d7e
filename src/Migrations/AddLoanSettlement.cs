/*
 * Undoes the loan settlement schema change: Down drops the LoanSettlementFees and LoanSettlements
 * tables, returning the database to its state before this migration was applied.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Soldevel.BackEnd.Migrations {
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    
    /// <inheritdoc />
    public partial class AddLoanSettlement : Migration {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder) {
            // Fees are dropped first, so if they hold a key into LoanSettlements, that table is no
            // longer referenced when it is dropped.
            migrationBuilder.DropTable(
                name: "LoanSettlementFees");

            migrationBuilder.DropTable(
                name: "LoanSettlements");
        }
    }
}
#pragma warning restore CA1814 // Prefer jagged arrays over multidimensional
