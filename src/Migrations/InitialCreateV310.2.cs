using Microsoft.EntityFrameworkCore.Migrations;

namespace BrameRix.Migrations
{
    /// <inheritdoc/>
    public partial class InitialCreateV310 : Migration { }
}
