using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BrameRix.Data;

#nullable disable

namespace BrameRix.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreateV300 : Migration
    {
    }
}
