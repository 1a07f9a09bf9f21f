using BrameRix.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BrameRix.Migrations
{
    [DbContext(typeof(BrameRixContext))]
    [Migration("20251215183448_InitialCreateV3.0.0")]
    public partial class InitialCreateV300 : Migration
    {
    }
}
