using Microsoft.EntityFrameworkCore.Migrations;

namespace BrameRix.Migrations
{
    public partial class InitialCreateV290 : Migration
    {
    }
}
