using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BrameRix.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreateV250 : Migration
    {
    }
}
