using BrameRix.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BrameRix.Migrations
{
  [DbContext(typeof(BrameRixContext))]
  [Migration("20240601154324_InitialCreateV2.7.0")]
  public partial class InitialCreateV270 : Migration
  {

  }
}
