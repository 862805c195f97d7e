/*
 * Entity Framework Core migration for LadaDbContext that adds a nullable int column to Expense and
 * a nullable Guid column to Income, and removes both columns again on rollback.
 */
using System;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    [DbContext(typeof(LadaDbContext))]
    [Migration("20260808015330_AddDepositUserIdToExpense")]
    public partial class AddDepositUserIdToExpense : Migration
    {
        /// <summary>
        /// Both columns are nullable, so rows that already exist receive NULL and the migration
        /// needs no default value.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<int>(
                name: "DepositUserId",
                table: "Expense",
                type: "int",
                nullable: true);
            
            migrationBuilder.AddColumn<Guid>(
                name: "MediaId",
                table: "Income",
                type: "uniqueidentifier",
                nullable: true);
        }

        /// <summary>
        /// Down undoes Up by dropping the same two columns, which discards any values stored in
        /// them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "DepositUserId",
                table: "Expense");
            
            migrationBuilder.DropColumn(
                name: "MediaId",
                table: "Income");
        }
    }
}
