#nullable disable
using Microsoft.EntityFrameworkCore.Migrations;

namespace Soldevel.BackEnd.Migrations
{
    public partial class AddDepositUserIdToExpense : Migration
    {
    }
}
