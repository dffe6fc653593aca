/*
 * Builds the server's PostgreSQL schema through EF Core. Up creates each table with its columns,
 * primary key and foreign keys, and creates referenced tables such as Groups, AdminUsers, Agents,
 * Credentials and PushDeploymentJobs before the tables that point at them. Once every table
 * exists, Up adds the indexes, some unique and some filtered. Integer and bigint keys are identity
 * columns, while uuid keys get no database default, so their values must arrive with each insert.
 * Down drops tables in an order where each dropped table that holds a foreign key goes before the
 * table it references. The directive below switches off nullable reference annotations and
 * warnings for this file only.
 */
#nullable disable
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Syvanex.Autologon.Server.Data;

namespace Syvanex.Autologon.Server.Data.Migrations;

public partial class InitialCreate : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Id is created as GENERATED BY DEFAULT AS IDENTITY, so PostgreSQL picks the next value
        // when an insert leaves Id out but still accepts an explicit one; every later int or
        // bigint key with this annotation behaves the same way. Domains, Email and both bytea
        // columns are NOT NULL, so every row must carry them, although an empty byte array
        // satisfies NOT NULL. The provider-specific Cf, Aws and Az columns are all nullable.
        // ChallengeType and Provider are plain integers with no check constraint, so the database
        // accepts any int value.
        migrationBuilder.CreateTable(
            name: "AcmeSettings",
            columns: table => new
            {
                Id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Domains = table.Column<string>(type: "text", nullable: false),
                Email = table.Column<string>(type: "text", nullable: false),
                UseStaging = table.Column<bool>(type: "boolean", nullable: false),
                ChallengeType = table.Column<int>(type: "integer", nullable: false),
                Provider = table.Column<int>(type: "integer", nullable: false),
                CfZoneId = table.Column<string>(type: "text", nullable: true),
                AwsAccessKeyId = table.Column<string>(type: "text", nullable: true),
                AwsRegion = table.Column<string>(type: "text", nullable: true),
                AwsHostedZoneId = table.Column<string>(type: "text", nullable: true),
                AzTenantId = table.Column<string>(type: "text", nullable: true),
                AzClientId = table.Column<string>(type: "text", nullable: true),
                AzSubscriptionId = table.Column<string>(type: "text", nullable: true),
                AzResourceGroup = table.Column<string>(type: "text", nullable: true),
                AzZoneName = table.Column<string>(type: "text", nullable: true),
                SecretProtected = table.Column<byte[]>(type: "bytea", nullable: false),
                AccountKeyProtected = table.Column<byte[]>(type: "bytea", nullable: false),
                LastIssuedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                CertNotAfterUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                LastError = table.Column<string>(type: "text", nullable: true),
                UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                UpdatedBy = table.Column<string>(type: "text", nullable: true)
            },
            constraints: table =>
            {
                // The primary key is this table's only constraint, and no index is added for it
                // below, so lookups by any other column scan the table.
                table.PrimaryKey("PK_AcmeSettings", x => x.Id);
            });

        // The uuid Id has no default, so the inserting code has to supply it. LdapsPort is an
        // unchecked integer, so zero, negative and out-of-range port numbers are all stored as
        // given. Domain is made unique by an index created after all tables.
        migrationBuilder.CreateTable(
            name: "AdDomainConfigs",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Domain = table.Column<string>(type: "text", nullable: false),
                LdapsHost = table.Column<string>(type: "text", nullable: false),
                LdapsPort = table.Column<int>(type: "integer", nullable: false),
                NetbiosName = table.Column<string>(type: "text", nullable: true),
                BindUsername = table.Column<string>(type: "text", nullable: false),
                BindSecretProtected = table.Column<byte[]>(type: "bytea", nullable: false),
                UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                UpdatedBy = table.Column<string>(type: "text", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_AdDomainConfigs", x => x.Id);
            });

        // Only TokenProtected and CreatedAt are required. A freshly inserted row can leave
        // RotatedAt and RotatedBy null until a rotation fills them in.
        migrationBuilder.CreateTable(
            name: "AdminApiTokens",
            columns: table => new
            {
                Id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                TokenProtected = table.Column<byte[]>(type: "bytea", nullable: false),
                CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                RotatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                RotatedBy = table.Column<string>(type: "text", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_AdminApiTokens", x => x.Id);
            });

        // Subject and Upn each get a unique index further down, and Email gets a non-unique one.
        // Counters and flags such as FailedLoginCount, MfaEnabled and TotpConfirmed are NOT NULL
        // with no database default, so every insert must give them a value. TotpLastUsedStep is a
        // nullable bigint, so null means no step has been recorded. WebAuthnCredentials references
        // this table and is therefore created after it.
        migrationBuilder.CreateTable(
            name: "AdminUsers",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Subject = table.Column<string>(type: "text", nullable: false),
                Upn = table.Column<string>(type: "text", nullable: true),
                Email = table.Column<string>(type: "text", nullable: false),
                DisplayName = table.Column<string>(type: "text", nullable: false),
                Role = table.Column<int>(type: "integer", nullable: false),
                IsLocal = table.Column<bool>(type: "boolean", nullable: false),
                PasswordHash = table.Column<string>(type: "text", nullable: true),
                MustChangePassword = table.Column<bool>(type: "boolean", nullable: false),
                BootstrapPasswordProtected = table.Column<byte[]>(type: "bytea", nullable: true),
                PasswordUpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                MfaEnabled = table.Column<bool>(type: "boolean", nullable: false),
                TotpSecretProtected = table.Column<byte[]>(type: "bytea", nullable: true),
                TotpConfirmed = table.Column<bool>(type: "boolean", nullable: false),
                TotpLastUsedStep = table.Column<long>(type: "bigint", nullable: true),
                FailedLoginCount = table.Column<int>(type: "integer", nullable: false),
                LockoutEndUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                ProviderId = table.Column<Guid>(type: "uuid", nullable: true),
                DisabledAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                DisabledReason = table.Column<string>(type: "text", nullable: true),
                IsActive = table.Column<bool>(type: "boolean", nullable: false),
                CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                LastLoginAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                // WebAuthnCredentials builds its foreign key on this primary key, with a cascading
                // delete.
                table.PrimaryKey("PK_AdminUsers", x => x.Id);
            });

        // AgentId has no foreign key in this migration, so the database neither checks that the
        // agent exists nor removes these rows when an agent is deleted. TimestampUtc and
        // ReceivedAtUtc are separate required columns. A timestamp with time zone column stores an
        // absolute instant, so the offset of a DateTimeOffset is not kept.
        migrationBuilder.CreateTable(
            name: "AgentLogs",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                AgentId = table.Column<Guid>(type: "uuid", nullable: false),
                TimestampUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                Source = table.Column<string>(type: "text", nullable: false),
                Text = table.Column<string>(type: "text", nullable: false),
                ReceivedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                // The bigint identity Id grows with each generated insert, and the composite index
                // added later pairs it with AgentId.
                table.PrimaryKey("PK_AgentLogs", x => x.Id);
            });

        // Every column except the key is nullable, so a row can exist with no logo hash and no
        // update metadata.
        migrationBuilder.CreateTable(
            name: "BrandingSettings",
            columns: table => new
            {
                Id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                LogoHash = table.Column<string>(type: "text", nullable: true),
                UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                UpdatedBy = table.Column<string>(type: "text", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_BrandingSettings", x => x.Id);
            });

        // Mode is free text and NOT NULL. No check constraint limits which strings it may hold.
        migrationBuilder.CreateTable(
            name: "ConsoleCertSettings",
            columns: table => new
            {
                Id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Mode = table.Column<string>(type: "text", nullable: false),
                UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                UpdatedBy = table.Column<string>(type: "text", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ConsoleCertSettings", x => x.Id);
            });

        // No foreign key is declared on AgentId, so audit rows survive the deletion of the agent
        // they describe. Hostname and Username are copied into this row rather than looked up.
        // Action is an unchecked integer, and Success is required on every entry.
        migrationBuilder.CreateTable(
            name: "CredentialAudits",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                TimestampUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                AgentId = table.Column<Guid>(type: "uuid", nullable: false),
                Hostname = table.Column<string>(type: "text", nullable: false),
                Username = table.Column<string>(type: "text", nullable: false),
                Domain = table.Column<string>(type: "text", nullable: true),
                Action = table.Column<int>(type: "integer", nullable: false),
                Success = table.Column<bool>(type: "boolean", nullable: false),
                Actor = table.Column<string>(type: "text", nullable: false),
                Detail = table.Column<string>(type: "text", nullable: true)
            },
            constraints: table =>
            {
                // The bigint identity key is the second column of the (AgentId, Id) index created
                // below.
                table.PrimaryKey("PK_CredentialAudits", x => x.Id);
            });

        // This table must exist before AgentConfigs, whose CredentialId points here.
        // EncryptedPassword is a required bytea. Type is an unchecked integer. LastRotatedAt stays
        // null until it is set.
        migrationBuilder.CreateTable(
            name: "Credentials",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Type = table.Column<int>(type: "integer", nullable: false),
                Username = table.Column<string>(type: "text", nullable: false),
                Domain = table.Column<string>(type: "text", nullable: true),
                EncryptedPassword = table.Column<byte[]>(type: "bytea", nullable: false),
                CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                LastRotatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Credentials", x => x.Id);
            });

        // The retention periods are plain integers with no range check, so PostgreSQL stores zero
        // or negative day counts unchanged. The uuid key has no default, and TimeZoneId,
        // DateFormat, TimeFormat and LogLevel are required text with no format check.
        migrationBuilder.CreateTable(
            name: "GeneralSettings",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                TimeZoneId = table.Column<string>(type: "text", nullable: false),
                DateFormat = table.Column<string>(type: "text", nullable: false),
                TimeFormat = table.Column<string>(type: "text", nullable: false),
                LogLevel = table.Column<string>(type: "text", nullable: false),
                ServerLogRetentionDays = table.Column<int>(type: "integer", nullable: false),
                CommandAuditRetentionDays = table.Column<int>(type: "integer", nullable: false),
                UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                UpdatedBy = table.Column<string>(type: "text", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_GeneralSettings", x => x.Id);
            });

        // ProviderId is nullable and has no foreign key. The unique index on (ProviderId,
        // IdpGroup) created later treats nulls as distinct, so rows whose ProviderId is null are
        // not checked against each other.
        migrationBuilder.CreateTable(
            name: "GroupRoleMappings",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                IdpGroup = table.Column<string>(type: "text", nullable: false),
                ProviderId = table.Column<Guid>(type: "uuid", nullable: true),
                Role = table.Column<int>(type: "integer", nullable: false),
                CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_GroupRoleMappings", x => x.Id);
            });

        // Groups is created before Agents, EnrollmentTokens and PushDeploymentJobs because each of
        // them declares a foreign key to Groups.Id. Most setting columns are NOT NULL.
        // CloseProgramsBeforeLogoff, SuppressNativeAutoLogon and the three schedule text columns
        // are nullable. Name gets a unique index below.
        migrationBuilder.CreateTable(
            name: "Groups",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Name = table.Column<string>(type: "text", nullable: false),
                IsDefault = table.Column<bool>(type: "boolean", nullable: false),
                PollIntervalSeconds = table.Column<int>(type: "integer", nullable: false),
                AutoLogon = table.Column<bool>(type: "boolean", nullable: false),
                AutoUnlock = table.Column<bool>(type: "boolean", nullable: false),
                ScheduledLogon = table.Column<bool>(type: "boolean", nullable: false),
                LogonSchedule = table.Column<string>(type: "text", nullable: true),
                AutoRelogon = table.Column<bool>(type: "boolean", nullable: false),
                LockAfterLogon = table.Column<bool>(type: "boolean", nullable: false),
                HandleLegalNotice = table.Column<bool>(type: "boolean", nullable: false),
                HandleCtrlAltDel = table.Column<bool>(type: "boolean", nullable: false),
                RotationEnabled = table.Column<bool>(type: "boolean", nullable: false),
                CloseProgramsBeforeLogoff = table.Column<bool>(type: "boolean", nullable: true),
                SuppressNativeAutoLogon = table.Column<bool>(type: "boolean", nullable: true),
                RotationSchedule = table.Column<string>(type: "text", nullable: true),
                ScheduleJson = table.Column<string>(type: "text", nullable: true),
                Diagnostics = table.Column<bool>(type: "boolean", nullable: false),
                CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                // Three foreign keys reference this key, each with cascading deletes. Deleting a
                // group therefore removes its agents, enrollment tokens and push deployment jobs,
                // and whatever cascades from those.
                table.PrimaryKey("PK_Groups", x => x.Id);
            });

        // TokenSha256 is required text but has no unique index. No constraint limits how many rows
        // have IsActive set, so the database itself does not enforce a single active license.
        // MaxAgents is an unchecked integer.
        migrationBuilder.CreateTable(
            name: "Licenses",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                LicenseId = table.Column<string>(type: "text", nullable: false),
                Customer = table.Column<string>(type: "text", nullable: false),
                MaxAgents = table.Column<int>(type: "integer", nullable: false),
                IssuedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                SubscriptionExpiryUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                UploadedBy = table.Column<string>(type: "text", nullable: false),
                UploadedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                TokenSha256 = table.Column<string>(type: "text", nullable: false),
                IsActive = table.Column<bool>(type: "boolean", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Licenses", x => x.Id);
            });

        // The two tick columns are bigint because a .NET tick is 100 nanoseconds. Present-day tick
        // counts are above 6×10^17, far beyond int's 2,147,483,647, while a long holds the whole
        // DateTime range. CallHomePending is required, and the blocked-reason text is optional.
        migrationBuilder.CreateTable(
            name: "LicenseStates",
            columns: table => new
            {
                Id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                InstallDateUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                MaxSeenUtcTicks = table.Column<long>(type: "bigint", nullable: false),
                SiteId = table.Column<Guid>(type: "uuid", nullable: false),
                ActivationId = table.Column<string>(type: "text", nullable: true),
                AuthorizationToken = table.Column<string>(type: "text", nullable: true),
                LastCallHomeUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                MaxServerIatUtcTicks = table.Column<long>(type: "bigint", nullable: false),
                CallHomePending = table.Column<bool>(type: "boolean", nullable: false),
                CallHomeBlockedReason = table.Column<string>(type: "text", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_LicenseStates", x => x.Id);
            });

        // Every limit here, such as MaxFailedAttempts, LockoutDurationMinutes, the rate-limit
        // window and PasswordMinLength, is an unchecked integer. TrustedProxyIps is a single NOT
        // NULL text column, so any list it holds is stored as one string with no format enforced.
        migrationBuilder.CreateTable(
            name: "SecuritySettings",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                MfaRequired = table.Column<bool>(type: "boolean", nullable: false),
                MfaLocalOnly = table.Column<bool>(type: "boolean", nullable: false),
                LockoutEnabled = table.Column<bool>(type: "boolean", nullable: false),
                MaxFailedAttempts = table.Column<int>(type: "integer", nullable: false),
                LockoutDurationMinutes = table.Column<int>(type: "integer", nullable: false),
                LoginRateLimitEnabled = table.Column<bool>(type: "boolean", nullable: false),
                LoginRateLimitMaxAttempts = table.Column<int>(type: "integer", nullable: false),
                LoginRateLimitWindowMinutes = table.Column<int>(type: "integer", nullable: false),
                TrustedProxyIps = table.Column<string>(type: "text", nullable: false),
                PasswordRequireUpperAndLower = table.Column<bool>(type: "boolean", nullable: false),
                PasswordRequireDigit = table.Column<bool>(type: "boolean", nullable: false),
                PasswordRequireSymbol = table.Column<bool>(type: "boolean", nullable: false),
                PasswordMinLength = table.Column<int>(type: "integer", nullable: false),
                AllowWorkgroupEnrollment = table.Column<bool>(type: "boolean", nullable: false),
                UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                UpdatedBy = table.Column<string>(type: "text", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_SecuritySettings", x => x.Id);
            });

        // AgentId and ProviderId are nullable and have no foreign keys, so an entry can refer to
        // neither, to ids that no longer exist, or to both. Two indexes are added later: one on
        // (Category, Id) and one on TimestampUtc.
        migrationBuilder.CreateTable(
            name: "ServerLogEntries",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                TimestampUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                Category = table.Column<int>(type: "integer", nullable: false),
                Message = table.Column<string>(type: "text", nullable: false),
                AgentId = table.Column<Guid>(type: "uuid", nullable: true),
                ProviderId = table.Column<Guid>(type: "uuid", nullable: true),
                Detail = table.Column<string>(type: "text", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ServerLogEntries", x => x.Id);
            });

        // HttpPort, HttpsPort and HstsMaxAgeDays are unchecked integers. Fqdn is required text, so
        // a row cannot be saved without some value, even if that value is an empty string.
        migrationBuilder.CreateTable(
            name: "ServerSettings",
            columns: table => new
            {
                Id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                PinToHostname = table.Column<bool>(type: "boolean", nullable: false),
                Fqdn = table.Column<string>(type: "text", nullable: false),
                HstsEnabled = table.Column<bool>(type: "boolean", nullable: false),
                HstsMaxAgeDays = table.Column<int>(type: "integer", nullable: false),
                HttpPort = table.Column<int>(type: "integer", nullable: false),
                HttpsPort = table.Column<int>(type: "integer", nullable: false),
                UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                UpdatedBy = table.Column<string>(type: "text", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ServerSettings", x => x.Id);
            });

        // ClientSecretProtected is required bytea. DefaultRole is a nullable integer, so a row can
        // carry no default role at all. The lifecycle day counts are NOT NULL integers with no
        // check constraint. The claim-name columns are optional text.
        migrationBuilder.CreateTable(
            name: "SsoProviderConfigs",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                DisplayName = table.Column<string>(type: "text", nullable: false),
                IsActive = table.Column<bool>(type: "boolean", nullable: false),
                Provider = table.Column<int>(type: "integer", nullable: false),
                Authority = table.Column<string>(type: "text", nullable: false),
                ClientId = table.Column<string>(type: "text", nullable: false),
                ClientSecretProtected = table.Column<byte[]>(type: "bytea", nullable: false),
                Scopes = table.Column<string>(type: "text", nullable: false),
                CallbackPath = table.Column<string>(type: "text", nullable: false),
                SignedOutCallbackPath = table.Column<string>(type: "text", nullable: false),
                MetadataAddress = table.Column<string>(type: "text", nullable: true),
                AcrValues = table.Column<string>(type: "text", nullable: true),
                RequireMfa = table.Column<bool>(type: "boolean", nullable: false),
                UserLifecycleEnabled = table.Column<bool>(type: "boolean", nullable: false),
                DisableAfterInactiveDays = table.Column<int>(type: "integer", nullable: false),
                DeleteAfterDisabledDays = table.Column<int>(type: "integer", nullable: false),
                UpnClaim = table.Column<string>(type: "text", nullable: true),
                EmailClaim = table.Column<string>(type: "text", nullable: true),
                DisplayNameClaim = table.Column<string>(type: "text", nullable: true),
                DefaultRole = table.Column<int>(type: "integer", nullable: true),
                GroupsClaim = table.Column<string>(type: "text", nullable: true),
                UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                UpdatedBy = table.Column<string>(type: "text", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_SsoProviderConfigs", x => x.Id);
            });

        // This table repeats the first SSO columns of SsoProviderConfigs and adds Enabled. No
        // foreign key or index links the two tables, so the database keeps their values
        // independent.
        migrationBuilder.CreateTable(
            name: "SsoSettings",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Enabled = table.Column<bool>(type: "boolean", nullable: false),
                Provider = table.Column<int>(type: "integer", nullable: false),
                DisplayName = table.Column<string>(type: "text", nullable: false),
                Authority = table.Column<string>(type: "text", nullable: false),
                ClientId = table.Column<string>(type: "text", nullable: false),
                ClientSecretProtected = table.Column<byte[]>(type: "bytea", nullable: false),
                Scopes = table.Column<string>(type: "text", nullable: false),
                CallbackPath = table.Column<string>(type: "text", nullable: false),
                SignedOutCallbackPath = table.Column<string>(type: "text", nullable: false),
                MetadataAddress = table.Column<string>(type: "text", nullable: true),
                AcrValues = table.Column<string>(type: "text", nullable: true),
                RequireMfa = table.Column<bool>(type: "boolean", nullable: false),
                UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                UpdatedBy = table.Column<string>(type: "text", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_SsoSettings", x => x.Id);
            });

        // This is created after AdminUsers because AdminUserId references it. SignCount is a
        // bigint. Transports uses Npgsql's mapping of string[] to a PostgreSQL text[] array
        // column, and it may be null.
        migrationBuilder.CreateTable(
            name: "WebAuthnCredentials",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                AdminUserId = table.Column<Guid>(type: "uuid", nullable: false),
                CredentialId = table.Column<byte[]>(type: "bytea", nullable: false),
                PublicKey = table.Column<byte[]>(type: "bytea", nullable: false),
                SignCount = table.Column<long>(type: "bigint", nullable: false),
                AaGuid = table.Column<Guid>(type: "uuid", nullable: true),
                Nickname = table.Column<string>(type: "text", nullable: true),
                Transports = table.Column<string[]>(type: "text[]", nullable: true),
                CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                LastUsedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_WebAuthnCredentials", x => x.Id);
                // Cascade means deleting an AdminUsers row deletes every WebAuthnCredentials row
                // whose AdminUserId matches it, in the same statement.
                table.ForeignKey(
                    name: "FK_WebAuthnCredentials_AdminUsers_AdminUserId",
                    column: x => x.AdminUserId,
                    principalTable: "AdminUsers",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // The current certificate columns are required, and the Pending* certificate columns are
        // nullable. CertThumbprint gets a unique index. MachineSid gets a unique index that
        // applies only to some rows, through the filter defined below. GroupId is NOT NULL, so
        // every agent must belong to an existing group. LastKnownConfigHash is required even on a
        // newly inserted row.
        migrationBuilder.CreateTable(
            name: "Agents",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                CertThumbprint = table.Column<string>(type: "text", nullable: false),
                CertSerialNumber = table.Column<string>(type: "text", nullable: false),
                CertExpiry = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                CertCaThumbprint = table.Column<string>(type: "text", nullable: true),
                PendingCertThumbprint = table.Column<string>(type: "text", nullable: true),
                PendingCertSerialNumber = table.Column<string>(type: "text", nullable: true),
                PendingCertExpiry = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                PendingCertCaThumbprint = table.Column<string>(type: "text", nullable: true),
                TrustedCaThumbprints = table.Column<string>(type: "text", nullable: true),
                GroupId = table.Column<Guid>(type: "uuid", nullable: false),
                IsAllowListed = table.Column<bool>(type: "boolean", nullable: false),
                EnrollmentState = table.Column<int>(type: "integer", nullable: false),
                EnrolledAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                LastSeenAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                Hostname = table.Column<string>(type: "text", nullable: true),
                IdentityClass = table.Column<int>(type: "integer", nullable: false),
                MachineSid = table.Column<string>(type: "text", nullable: true),
                MachineDomain = table.Column<string>(type: "text", nullable: true),
                MachineFingerprint = table.Column<string>(type: "text", nullable: true),
                CloneSuspectedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                CloneConflictFingerprint = table.Column<string>(type: "text", nullable: true),
                LastKnownConfigHash = table.Column<string>(type: "text", nullable: false),
                LastKnownConfigVersion = table.Column<long>(type: "bigint", nullable: false),
                AutoLogonFailedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                AutoLogonFailureReason = table.Column<string>(type: "text", nullable: true),
                CtrlAltDelRequired = table.Column<bool>(type: "boolean", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Agents", x => x.Id);
                // Cascading from Groups means deleting one group deletes all its agents. Each
                // agent deletion then cascades again to that agent's AgentConfigs and Commands
                // rows.
                table.ForeignKey(
                    name: "FK_Agents_Groups_GroupId",
                    column: x => x.GroupId,
                    principalTable: "Groups",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // TokenHash is required and made unique below, while TokenProtected is nullable.
        // EnrollmentCountCap and RemainingCount are unchecked integers, so the database lets
        // RemainingCount go negative or exceed the cap. TargetGroupId is required.
        migrationBuilder.CreateTable(
            name: "EnrollmentTokens",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                TokenProtected = table.Column<byte[]>(type: "bytea", nullable: true),
                TokenHash = table.Column<string>(type: "text", nullable: false),
                Description = table.Column<string>(type: "text", nullable: true),
                CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                Expiry = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                EnrollmentCountCap = table.Column<int>(type: "integer", nullable: false),
                RemainingCount = table.Column<int>(type: "integer", nullable: false),
                IsRevoked = table.Column<bool>(type: "boolean", nullable: false),
                RequireAdminApproval = table.Column<bool>(type: "boolean", nullable: false),
                TargetGroupId = table.Column<Guid>(type: "uuid", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_EnrollmentTokens", x => x.Id);
                // Deleting the target group deletes the group's enrollment tokens as well.
                table.ForeignKey(
                    name: "FK_EnrollmentTokens_Groups_TargetGroupId",
                    column: x => x.TargetGroupId,
                    principalTable: "Groups",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // EnrollmentTokenId has no foreign key, so the database does not check that it names an
        // existing token and does not react when that token is deleted. FinishedAt stays null
        // while it is unset.
        migrationBuilder.CreateTable(
            name: "PushDeploymentJobs",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                TargetGroupId = table.Column<Guid>(type: "uuid", nullable: false),
                EnrollmentTokenId = table.Column<Guid>(type: "uuid", nullable: false),
                CredentialUsername = table.Column<string>(type: "text", nullable: false),
                StartedBy = table.Column<string>(type: "text", nullable: false),
                StartedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                FinishedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PushDeploymentJobs", x => x.Id);
                // Deleting the target group deletes its jobs, and each job deletion cascades on to
                // that job's PushDeploymentTargets rows.
                table.ForeignKey(
                    name: "FK_PushDeploymentJobs_Groups_TargetGroupId",
                    column: x => x.TargetGroupId,
                    principalTable: "Groups",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // This table is created after both Agents and Credentials because it references both.
        // Every setting column is nullable, unlike most of the same-named columns in Groups, so a
        // row can leave any setting unset. The unique index on AgentId allows at most one row per
        // agent. ConfigVersion and ConfigHash are required.
        migrationBuilder.CreateTable(
            name: "AgentConfigs",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                AgentId = table.Column<Guid>(type: "uuid", nullable: false),
                CredentialId = table.Column<Guid>(type: "uuid", nullable: true),
                ConfigVersion = table.Column<long>(type: "bigint", nullable: false),
                AutoLogon = table.Column<bool>(type: "boolean", nullable: true),
                AutoUnlock = table.Column<bool>(type: "boolean", nullable: true),
                ScheduledLogon = table.Column<bool>(type: "boolean", nullable: true),
                LogonSchedule = table.Column<string>(type: "text", nullable: true),
                AutoRelogon = table.Column<bool>(type: "boolean", nullable: true),
                LockAfterLogon = table.Column<bool>(type: "boolean", nullable: true),
                HandleLegalNotice = table.Column<bool>(type: "boolean", nullable: true),
                HandleCtrlAltDel = table.Column<bool>(type: "boolean", nullable: true),
                RotationEnabled = table.Column<bool>(type: "boolean", nullable: true),
                CloseProgramsBeforeLogoff = table.Column<bool>(type: "boolean", nullable: true),
                SuppressNativeAutoLogon = table.Column<bool>(type: "boolean", nullable: true),
                RotationSchedule = table.Column<string>(type: "text", nullable: true),
                ScheduleJson = table.Column<string>(type: "text", nullable: true),
                PollIntervalSeconds = table.Column<int>(type: "integer", nullable: true),
                Diagnostics = table.Column<bool>(type: "boolean", nullable: true),
                ConfigHash = table.Column<string>(type: "text", nullable: false),
                UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_AgentConfigs", x => x.Id);
                // Deleting an agent deletes its configuration row.
                table.ForeignKey(
                    name: "FK_AgentConfigs_Agents_AgentId",
                    column: x => x.AgentId,
                    principalTable: "Agents",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // No onDelete is given, so the constraint uses PostgreSQL's default NO ACTION.
                // Deleting a Credentials row that an AgentConfigs row still points at fails with a
                // foreign key violation until the reference is cleared or the config is removed.
                // Setting CredentialId to null is allowed.
                table.ForeignKey(
                    name: "FK_AgentConfigs_Credentials_CredentialId",
                    column: x => x.CredentialId,
                    principalTable: "Credentials",
                    principalColumn: "Id");
            });

        // Many commands can exist per agent, because the AgentId index created below is not
        // unique. Type is free text, and State is an unchecked integer. ResultSuccess is nullable,
        // so a command can carry no outcome. DeliveredAt and AcknowledgedAt are null until set.
        migrationBuilder.CreateTable(
            name: "Commands",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                AgentId = table.Column<Guid>(type: "uuid", nullable: false),
                Type = table.Column<string>(type: "text", nullable: false),
                ParamsJson = table.Column<string>(type: "text", nullable: true),
                State = table.Column<int>(type: "integer", nullable: false),
                ResultSuccess = table.Column<bool>(type: "boolean", nullable: true),
                ResultDetail = table.Column<string>(type: "text", nullable: true),
                CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                DeliveredAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                AcknowledgedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                IssuedBy = table.Column<string>(type: "text", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Commands", x => x.Id);
                // Deleting an agent deletes all of its commands.
                table.ForeignKey(
                    name: "FK_Commands_Agents_AgentId",
                    column: x => x.AgentId,
                    principalTable: "Agents",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // This is created last because it depends on PushDeploymentJobs, which in turn depends on
        // Groups. Host and State are required. OS caption, detail, version and both timestamps are
        // optional.
        migrationBuilder.CreateTable(
            name: "PushDeploymentTargets",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                JobId = table.Column<Guid>(type: "uuid", nullable: false),
                Host = table.Column<string>(type: "text", nullable: false),
                OsCaption = table.Column<string>(type: "text", nullable: true),
                State = table.Column<int>(type: "integer", nullable: false),
                Detail = table.Column<string>(type: "text", nullable: true),
                AgentVersionBefore = table.Column<string>(type: "text", nullable: true),
                StartedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                FinishedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PushDeploymentTargets", x => x.Id);
                // Deleting a job deletes all of its target rows.
                table.ForeignKey(
                    name: "FK_PushDeploymentTargets_PushDeploymentJobs_JobId",
                    column: x => x.JobId,
                    principalTable: "PushDeploymentJobs",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Indexes are created only after every table exists. With PostgreSQL's default
        // deterministic collation, text comparison is case-sensitive, so domains "Alpha" and
        // "alpha" do not clash under this unique index.
        migrationBuilder.CreateIndex(
            name: "IX_AdDomainConfigs_Domain",
            table: "AdDomainConfigs",
            column: "Domain",
            unique: true);

        // Email is indexed without uniqueness, so several admin users may share one address while
        // lookups by email still avoid a full scan.
        migrationBuilder.CreateIndex(
            name: "IX_AdminUsers_Email",
            table: "AdminUsers",
            column: "Email");

        // Subject must be distinct across all admin users, so inserting a second row with an
        // existing Subject fails.
        migrationBuilder.CreateIndex(
            name: "IX_AdminUsers_Subject",
            table: "AdminUsers",
            column: "Subject",
            unique: true);

        // Upn is nullable, and PostgreSQL treats nulls as distinct in a unique index. Any number
        // of users can have no Upn, but two users with the same non-null Upn are rejected.
        migrationBuilder.CreateIndex(
            name: "IX_AdminUsers_Upn",
            table: "AdminUsers",
            column: "Upn",
            unique: true);

        // Uniqueness on AgentId makes the Agents-to-AgentConfigs relation one-to-one at the
        // database level. A second config row for the same agent is refused.
        migrationBuilder.CreateIndex(
            name: "IX_AgentConfigs_AgentId",
            table: "AgentConfigs",
            column: "AgentId",
            unique: true);

        // A non-null CredentialId can appear in only one AgentConfigs row, so one credential
        // cannot be attached to two agents' configs. Any number of rows may leave it null.
        migrationBuilder.CreateIndex(
            name: "IX_AgentConfigs_CredentialId",
            table: "AgentConfigs",
            column: "CredentialId",
            unique: true);

        // Ordering by AgentId first and then Id lets PostgreSQL read one agent's log rows in Id
        // order straight from the index. For example, a query for agent A with Id greater than 500
        // becomes a single range scan.
        migrationBuilder.CreateIndex(
            name: "IX_AgentLogs_AgentId_Id",
            table: "AgentLogs",
            columns: new[] { "AgentId", "Id" });

        // Each certificate thumbprint identifies at most one agent row, so two agents cannot be
        // enrolled with the same current certificate.
        migrationBuilder.CreateIndex(
            name: "IX_Agents_CertThumbprint",
            table: "Agents",
            column: "CertThumbprint",
            unique: true);

        // PostgreSQL does not index foreign key columns on its own. This index supports lookups of
        // a group's agents and the row search that a cascading group delete performs.
        migrationBuilder.CreateIndex(
            name: "IX_Agents_GroupId",
            table: "Agents",
            column: "GroupId");

        // Uniqueness applies only to rows whose MachineSid is not null and whose EnrollmentState
        // differs from 2. Two agents sharing a SID are allowed if either has state 2 or a null
        // SID, and rejected if both are non-null with any other state.
        migrationBuilder.CreateIndex(
            name: "IX_Agents_MachineSid",
            table: "Agents",
            column: "MachineSid",
            unique: true,
            filter: "\"MachineSid\" IS NOT NULL AND \"EnrollmentState\" <> 2");

        // This partial index is not unique and holds only rows that have a pending thumbprint.
        // Agents without a pending certificate add no entries to it.
        migrationBuilder.CreateIndex(
            name: "IX_Agents_PendingCertThumbprint",
            table: "Agents",
            column: "PendingCertThumbprint",
            filter: "\"PendingCertThumbprint\" IS NOT NULL");

        // This serves lookups of an agent's commands and the search that a cascading agent delete
        // runs on Commands.
        migrationBuilder.CreateIndex(
            name: "IX_Commands_AgentId",
            table: "Commands",
            column: "AgentId");

        // This mirrors the AgentLogs index, so one agent's audit trail can be read in Id order
        // from a single range of the index.
        migrationBuilder.CreateIndex(
            name: "IX_CredentialAudits_AgentId_Id",
            table: "CredentialAudits",
            columns: new[] { "AgentId", "Id" });

        // This indexes the foreign key, so finding or cascade-deleting a group's tokens does not
        // need a full table scan.
        migrationBuilder.CreateIndex(
            name: "IX_EnrollmentTokens_TargetGroupId",
            table: "EnrollmentTokens",
            column: "TargetGroupId");

        // A given hash can match at most one token row, so a lookup by hash returns zero or one
        // token, and inserting a duplicate hash fails.
        migrationBuilder.CreateIndex(
            name: "IX_EnrollmentTokens_TokenHash",
            table: "EnrollmentTokens",
            column: "TokenHash",
            unique: true);

        // The pair must be unique only when ProviderId is non-null. Two rows (P, "Admins") are
        // rejected, but two rows (null, "Admins") are both accepted because nulls compare as
        // distinct.
        migrationBuilder.CreateIndex(
            name: "IX_GroupRoleMappings_ProviderId_IdpGroup",
            table: "GroupRoleMappings",
            columns: new[] { "ProviderId", "IdpGroup" },
            unique: true);

        // Group names must be unique, compared case-sensitively as text.
        migrationBuilder.CreateIndex(
            name: "IX_Groups_Name",
            table: "Groups",
            column: "Name",
            unique: true);

        // This supports finding a group's jobs and the cascade from a Groups delete.
        migrationBuilder.CreateIndex(
            name: "IX_PushDeploymentJobs_TargetGroupId",
            table: "PushDeploymentJobs",
            column: "TargetGroupId");

        // This supports finding a job's targets and the cascade from a PushDeploymentJobs delete.
        migrationBuilder.CreateIndex(
            name: "IX_PushDeploymentTargets_JobId",
            table: "PushDeploymentTargets",
            column: "JobId");

        // The Category-then-Id order lets a category filter return its entries in Id order from
        // the index.
        migrationBuilder.CreateIndex(
            name: "IX_ServerLogEntries_Category_Id",
            table: "ServerLogEntries",
            columns: new[] { "Category", "Id" });

        // This enables range scans by time, such as selecting every entry older than a cutoff.
        migrationBuilder.CreateIndex(
            name: "IX_ServerLogEntries_TimestampUtc",
            table: "ServerLogEntries",
            column: "TimestampUtc");

        // This supports finding a user's credentials and the cascade from an AdminUsers delete.
        migrationBuilder.CreateIndex(
            name: "IX_WebAuthnCredentials_AdminUserId",
            table: "WebAuthnCredentials",
            column: "AdminUserId");

        // The unique index compares bytea values byte by byte, so the same credential id cannot be
        // registered twice, even under different admin users.
        migrationBuilder.CreateIndex(
            name: "IX_WebAuthnCredentials_CredentialId",
            table: "WebAuthnCredentials",
            column: "CredentialId",
            unique: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping a table also removes its indexes, so the unique Domain index goes with it. No
        // table that Up creates references this one, so its position in the sequence does not
        // matter.
        migrationBuilder.DropTable(
            name: "AdDomainConfigs");

        // The Email, Subject and Upn indexes are removed together with the table.
        migrationBuilder.DropTable(
            name: "AdminUsers");

        // AgentConfigs is dropped before Credentials and Agents because PostgreSQL refuses to drop
        // a table that a remaining foreign key still references, unless CASCADE is used.
        migrationBuilder.DropTable(
            name: "AgentConfigs");

        // AgentLogs has no foreign keys in Up, so it can be dropped at any point in the sequence.
        migrationBuilder.DropTable(
            name: "AgentLogs");

        // Commands references Agents, so it has to be gone before Agents is dropped further down.
        migrationBuilder.DropTable(
            name: "Commands");

        // CredentialAudits has no foreign keys in Up, so its place in the order is free.
        migrationBuilder.DropTable(
            name: "CredentialAudits");

        // EnrollmentTokens references Groups, so dropping it here clears one of the references
        // that would otherwise block dropping Groups at the end.
        migrationBuilder.DropTable(
            name: "EnrollmentTokens");

        // GeneralSettings and the settings and license tables that follow have no foreign keys in
        // either direction in Up, so their drop order is free.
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

        // SsoProviderConfigs has no declared relation to SsoSettings or AdminUsers, so dropping it
        // needs no particular order.
        migrationBuilder.DropTable(
            name: "SsoProviderConfigs");

        migrationBuilder.DropTable(
            name: "SsoSettings");

        // Credentials is dropped only after AgentConfigs, whose foreign key pointed at it, has
        // already been removed above.
        migrationBuilder.DropTable(
            name: "Credentials");

        // Agents comes after AgentConfigs and Commands, which referenced it, and before Groups,
        // which it references.
        migrationBuilder.DropTable(
            name: "Agents");

        // Groups goes last because Agents and EnrollmentTokens, both dropped above, held foreign
        // keys to it.
        migrationBuilder.DropTable(
            name: "Groups");
    }
}
