using BrameRix.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BrameRix.Migrations;

/// <inheritdoc />
[DbContext(typeof(BrameRixContext))]
[Migration("20240429185743_InitialCreateV2.6.0")]
public partial class InitialCreateV260 : Migration
{
}
