using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Lada.Framework.Data.Mappings.DbContexts.LadaDbContext))]
    [Migration("20260511070207_StandaloneLesson_NullableSectionId_CourseId_GlobalOrder")]
    public partial class StandaloneLesson_NullableSectionId_CourseId_GlobalOrder : Migration
    {
    }
}
