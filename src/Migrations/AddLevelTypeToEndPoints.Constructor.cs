/*
 * Gives the AddLevelTypeToEndPoints Entity Framework Core migration an explicit public
 * parameterless constructor that does nothing.
 */
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    public partial class AddLevelTypeToEndPoints : Migration
    {
        /// <summary>
        /// The empty body means construction only runs the base Migration constructor.
        /// </summary>
        public AddLevelTypeToEndPoints()
        {
        }
    }
}
