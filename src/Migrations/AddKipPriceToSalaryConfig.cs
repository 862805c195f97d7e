/*
 * Declares an Entity Framework Core migration class with a public parameterless constructor.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Soldevel.BackEnd.Migrations;

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

public partial class AddKipPriceToSalaryConfig : Migration {
    /// <summary>
    /// The body is empty, so construction runs only the base Migration constructor.
    /// </summary>
    public AddKipPriceToSalaryConfig() {
    }
}
