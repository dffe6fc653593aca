#nullable disable
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Syvanex.Autologon.Server.Data;

namespace Syvanex.Autologon.Server.Data.Migrations;

public partial class InitialCreate : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Down reverses the initial schema, so after it runs no application tables remain; only
        // the migrations history table is left to record the rollback.
        migrationBuilder.DropTable(
            name: "AdDomainConfigs");

        migrationBuilder.DropTable(
            name: "AdminUsers");

        migrationBuilder.DropTable(
            name: "AgentConfigs");

        migrationBuilder.DropTable(
            name: "AgentLogs");

        migrationBuilder.DropTable(
            name: "Commands");

        migrationBuilder.DropTable(
            name: "CredentialAudits");

        migrationBuilder.DropTable(
            name: "EnrollmentTokens");

        migrationBuilder.DropTable(
            name: "GeneralSettings");

        migrationBuilder.DropTable(
            name: "GroupRoleMappings");

        migrationBuilder.DropTable(
            name: "Licenses");

        migrationBuilder.DropTable(
            name: "LicenseStates");

        migrationBuilder.DropTable(
            name: "SecuritySettings");

        migrationBuilder.DropTable(
            name: "SsoProviderConfigs");

        migrationBuilder.DropTable(
            name: "SsoSettings");

        // Credentials, Agents and Groups are dropped last because the tables above may hold
        // foreign keys to them; dropping a referenced table first would fail while dependent rows'
        // constraints still exist.
        migrationBuilder.DropTable(
            name: "Credentials");

        migrationBuilder.DropTable(
            name: "Agents");

        // Groups goes after Agents and Credentials, which may reference it.
        migrationBuilder.DropTable(
            name: "Groups");
    }
}
