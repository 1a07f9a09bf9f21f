using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BrameRix.Data;

#nullable disable

namespace BrameRix.Migrations
{
    [DbContext(typeof(BrameRixContext))]
    [Migration("20251215183448_InitialCreateV3.0.0")]
    /// <inheritdoc />
    public partial class InitialCreateV300 : Migration
    {
    }
}
