using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.Autologon.Server.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(AutologonDbContext))]
[Migration("20260710062235_InitialCreate")]
public partial class InitialCreate : Migration
{
}
