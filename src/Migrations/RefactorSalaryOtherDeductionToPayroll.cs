/*
 * Moves the SalaryOtherDeduction table's foreign key from EmployeeSalaryConfig to
 * EmployeePayrollRecord, and adds non-nullable DeductionType and Value columns. Up drops the old
 * constraint, renames the column and its index in place, adds the columns, then creates the new
 * constraint. Down undoes these steps in reverse order, so each constraint exists only while its
 * column has the matching name.
 */
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LadaDbContext))]
    [Migration("20260620084401_RefactorSalaryOtherDeductionToPayroll")]
    public partial class RefactorSalaryOtherDeductionToPayroll : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old constraint has to be removed before its column is renamed and repointed at
            // another table.
            migrationBuilder.DropForeignKey(
                name: "FK_SalaryOtherDeduction_EmployeeSalaryConfig_SalaryConfigId",
                table: "SalaryOtherDeduction");

            // A rename keeps each row's stored id. Those values must also be valid
            // EmployeePayrollRecord ids when the new foreign key is added below.
            migrationBuilder.RenameColumn(
                name: "SalaryConfigId",
                table: "SalaryOtherDeduction",
                newName: "PayrollId");

            migrationBuilder.RenameIndex(
                name: "IX_SalaryOtherDeduction_SalaryConfigId",
                table: "SalaryOtherDeduction",
                newName: "IX_SalaryOtherDeduction_PayrollId");

            // Existing rows receive 0 because the column is non-nullable.
            migrationBuilder.AddColumn<int>(
                name: "DeductionType",
                table: "SalaryOtherDeduction",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // decimal(18,4) allows 14 integer digits and 4 decimal places, such as 12345.6789.
            // Existing rows receive 0.
            migrationBuilder.AddColumn<decimal>(
                name: "Value",
                table: "SalaryOtherDeduction",
                type: "decimal(18,4)",
                nullable: false,
                defaultValue: 0m);

            // Restrict prevents deleting a payroll record that still has deductions referencing
            // it.
            migrationBuilder.AddForeignKey(
                name: "FK_SalaryOtherDeduction_EmployeePayrollRecord_PayrollId",
                table: "SalaryOtherDeduction",
                column: "PayrollId",
                principalTable: "EmployeePayrollRecord",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The new constraint goes first so the column rename below is not bound to
            // EmployeePayrollRecord.
            migrationBuilder.DropForeignKey(
                name: "FK_SalaryOtherDeduction_EmployeePayrollRecord_PayrollId",
                table: "SalaryOtherDeduction");

            // Dropping these columns discards any deduction types and values stored since Up ran.
            migrationBuilder.DropColumn(
                name: "DeductionType",
                table: "SalaryOtherDeduction");

            migrationBuilder.DropColumn(
                name: "Value",
                table: "SalaryOtherDeduction");

            migrationBuilder.RenameColumn(
                name: "PayrollId",
                table: "SalaryOtherDeduction",
                newName: "SalaryConfigId");

            migrationBuilder.RenameIndex(
                name: "IX_SalaryOtherDeduction_PayrollId",
                table: "SalaryOtherDeduction",
                newName: "IX_SalaryOtherDeduction_SalaryConfigId");

            // The kept ids must again match EmployeeSalaryConfig Id values for this constraint.
            migrationBuilder.AddForeignKey(
                name: "FK_SalaryOtherDeduction_EmployeeSalaryConfig_SalaryConfigId",
                table: "SalaryOtherDeduction",
                column: "SalaryConfigId",
                principalTable: "EmployeeSalaryConfig",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }
    }
}
