using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LadaDbContext))]
    [Migration("20260509055141_AddLoanSettlement")]
    public partial class AddLoanSettlement : Migration
    {
        /// <summary>
        /// Parameterless so the migrations tooling can create this step itself when applying or
        /// rolling back against LadaDbContext.
        /// </summary>
        public AddLoanSettlement()
        {
        }
    }
}
