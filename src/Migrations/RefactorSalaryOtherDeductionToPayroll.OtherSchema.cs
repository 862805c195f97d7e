/*
 * An EF Core migration: Up adds two columns to salary, copies rows from hr_adjustment_item into
 * hr_adjustment, then drops two tables if they exist. Down only removes the two salary columns.
 */
#nullable disable

using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Soldevel.BackEnd.Migrations
{
    /// <summary>
    /// 重构薪资扣费字段：adjustment_item 迁移到 adjustment 表，
    /// 为 salary 表加 other_deduction_value/other_deduction_payroll_id，
    /// 删除 hr_other_deduction_value 和 hr_other_payment_details。
    /// </summary>
    [DbContext(typeof(LadaDbContext))]
    [Migration("20260620084401_RefactorSalaryOtherDeductionToPayroll")]
    public partial class RefactorSalaryOtherDeductionToPayroll : Migration
    {
        /// <summary>
        /// Each adjustment item whose parent hr_adjustment has status 1 becomes a new hr_adjustment
        /// row; items under parents with any other status are not copied. The new rows set no
        /// status column. The drops check OBJECT_ID with type 'U', so a missing table is skipped
        /// instead of raising an error.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // 1. 为 salary 表添加新字段
            migrationBuilder.AddColumn<decimal>(
                name: "OtherDeductionValue",
                table: "salary",
                type: "decimal(15,2)",
                nullable: false,
                defaultValue: 0m,
                comment: "额外扣款金额（独立于当月其他扣费）");

            // This column is nullable with no default, so existing salary rows get NULL. No
            // foreign key to hr_other_payroll is created here.
            migrationBuilder.AddColumn<long>(
                name: "OtherDeductionPayrollId",
                table: "salary",
                type: "bigint",
                nullable: true,
                comment: "额外扣款记录ID（关联 hr_other_payroll）");

            // 2. 从 adjustment_item 迁移数据到 adjustment 表
            migrationBuilder.Sql(@"
                INSERT INTO [hr_adjustment] ([hr_adjustment_name], [hr_adjustment_type], [hr_adjustment_value], [hr_adjustment_date], [hr_username])
                SELECT ai.[hr_adjustment_item_name], ai.[hr_adjustment_item_type], ai.[hr_adjustment_item_value], ai.[hr_adjustment_item_date], ai.[hr_username]
                FROM [hr_adjustment_item] ai
                INNER JOIN [hr_adjustment] a ON ai.[hr_adjustment_id] = a.[hr_adjustment_id]
                WHERE a.[hr_adjustment_status] = 1;
            ");

            // 3. 删除 hr_other_deduction_value
            migrationBuilder.Sql(@"
                IF OBJECT_ID(N'hr_other_deduction_value', N'U') IS NOT NULL
                    DROP TABLE [hr_other_deduction_value];
            ");

            // 4. 删除 hr_other_payment_details
            migrationBuilder.Sql(@"
                IF OBJECT_ID(N'hr_other_payment_details', N'U') IS NOT NULL
                    DROP TABLE [hr_other_payment_details];
            ");
        }

        /// <summary>
        /// 回滚：不支持执行数据迁移回滚，手动删除新字段
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback drops only the columns. Copied hr_adjustment rows stay, and the dropped
            // tables are not recreated.
            migrationBuilder.DropColumn(
                name: "OtherDeductionValue",
                table: "salary");

            // Any payroll IDs stored in this column are lost when it is dropped.
            migrationBuilder.DropColumn(
                name: "OtherDeductionPayrollId",
                table: "salary");
        }
    }
}
