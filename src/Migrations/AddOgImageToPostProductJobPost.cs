using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    public partial class AddOgImageToPostProductJobPost : Migration
    {
    }
}
