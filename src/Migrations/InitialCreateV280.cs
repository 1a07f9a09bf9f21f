using BrameRix.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using MySqlConnector;

#nullable disable

namespace BrameRix.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(BrameRixContext))]
    [Migration("20241128151942_InitialCreateV2.8.0")]
    public partial class InitialCreateV280 : Migration
    {
    }
}
