using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Syvanex.Autologon.Server.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(AutologonDbContext))]
[Migration("20260710062235_InitialCreate")]
public partial class InitialCreate : Migration
{
    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
        modelBuilder
            .HasAnnotation("ProductVersion", "10.0.15")
            .HasAnnotation("Relational:MaxIdentifierLength", 63);

        NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.AcmeSettings", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("integer");

                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                b.Property<byte[]>("AccountKeyProtected")
                    .IsRequired()
                    .HasColumnType("bytea");

                b.Property<string>("AwsAccessKeyId")
                    .HasColumnType("text");

                b.Property<string>("AwsHostedZoneId")
                    .HasColumnType("text");

                b.Property<string>("AwsRegion")
                    .HasColumnType("text");

                b.Property<string>("AzClientId")
                    .HasColumnType("text");

                b.Property<string>("AzResourceGroup")
                    .HasColumnType("text");

                b.Property<string>("AzSubscriptionId")
                    .HasColumnType("text");

                b.Property<string>("AzTenantId")
                    .HasColumnType("text");

                b.Property<string>("AzZoneName")
                    .HasColumnType("text");

                b.Property<DateTimeOffset?>("CertNotAfterUtc")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("CfZoneId")
                    .HasColumnType("text");

                b.Property<int>("ChallengeType")
                    .HasColumnType("integer");

                b.Property<string>("Domains")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("Email")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("LastError")
                    .HasColumnType("text");

                b.Property<DateTimeOffset?>("LastIssuedAtUtc")
                    .HasColumnType("timestamp with time zone");

                b.Property<int>("Provider")
                    .HasColumnType("integer");

                b.Property<byte[]>("SecretProtected")
                    .IsRequired()
                    .HasColumnType("bytea");

                b.Property<DateTimeOffset?>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("UpdatedBy")
                    .HasColumnType("text");

                b.Property<bool>("UseStaging")
                    .HasColumnType("boolean");

                b.HasKey("Id");

                b.ToTable("AcmeSettings");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.AdDomainConfig", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<byte[]>("BindSecretProtected")
                    .IsRequired()
                    .HasColumnType("bytea");

                b.Property<string>("BindUsername")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("Domain")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("LdapsHost")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<int>("LdapsPort")
                    .HasColumnType("integer");

                b.Property<string>("NetbiosName")
                    .HasColumnType("text");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("UpdatedBy")
                    .HasColumnType("text");

                b.HasKey("Id");

                b.HasIndex("Domain")
                    .IsUnique();

                b.ToTable("AdDomainConfigs");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.AdminApiToken", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("integer");

                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTimeOffset?>("RotatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("RotatedBy")
                    .HasColumnType("text");

                b.Property<byte[]>("TokenProtected")
                    .IsRequired()
                    .HasColumnType("bytea");

                b.HasKey("Id");

                b.ToTable("AdminApiTokens");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.AdminUser", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<byte[]>("BootstrapPasswordProtected")
                    .HasColumnType("bytea");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTimeOffset?>("DisabledAtUtc")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("DisabledReason")
                    .HasColumnType("text");

                b.Property<string>("DisplayName")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("Email")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<int>("FailedLoginCount")
                    .HasColumnType("integer");

                b.Property<bool>("IsActive")
                    .HasColumnType("boolean");

                b.Property<bool>("IsLocal")
                    .HasColumnType("boolean");

                b.Property<DateTimeOffset?>("LastLoginAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTimeOffset?>("LockoutEndUtc")
                    .HasColumnType("timestamp with time zone");

                b.Property<bool>("MfaEnabled")
                    .HasColumnType("boolean");

                b.Property<bool>("MustChangePassword")
                    .HasColumnType("boolean");

                b.Property<string>("PasswordHash")
                    .HasColumnType("text");

                b.Property<DateTimeOffset?>("PasswordUpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid?>("ProviderId")
                    .HasColumnType("uuid");

                b.Property<int>("Role")
                    .HasColumnType("integer");

                b.Property<string>("Subject")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<bool>("TotpConfirmed")
                    .HasColumnType("boolean");

                b.Property<long?>("TotpLastUsedStep")
                    .HasColumnType("bigint");

                b.Property<byte[]>("TotpSecretProtected")
                    .HasColumnType("bytea");

                b.Property<string>("Upn")
                    .HasColumnType("text");

                b.HasKey("Id");

                b.HasIndex("Email");

                b.HasIndex("Subject")
                    .IsUnique();

                b.HasIndex("Upn")
                    .IsUnique();

                b.ToTable("AdminUsers");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.Agent", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset?>("AutoLogonFailedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("AutoLogonFailureReason")
                    .HasColumnType("text");

                b.Property<string>("CertCaThumbprint")
                    .HasColumnType("text");

                b.Property<DateTimeOffset>("CertExpiry")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("CertSerialNumber")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("CertThumbprint")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("CloneConflictFingerprint")
                    .HasColumnType("text");

                b.Property<DateTimeOffset?>("CloneSuspectedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<bool?>("CtrlAltDelRequired")
                    .HasColumnType("boolean");

                b.Property<DateTimeOffset>("EnrolledAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<int>("EnrollmentState")
                    .HasColumnType("integer");

                b.Property<Guid>("GroupId")
                    .HasColumnType("uuid");

                b.Property<string>("Hostname")
                    .HasColumnType("text");

                b.Property<int>("IdentityClass")
                    .HasColumnType("integer");

                b.Property<bool>("IsAllowListed")
                    .HasColumnType("boolean");

                b.Property<string>("LastKnownConfigHash")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<long>("LastKnownConfigVersion")
                    .HasColumnType("bigint");

                b.Property<DateTimeOffset?>("LastSeenAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("MachineDomain")
                    .HasColumnType("text");

                b.Property<string>("MachineFingerprint")
                    .HasColumnType("text");

                b.Property<string>("MachineSid")
                    .HasColumnType("text");

                b.Property<string>("PendingCertCaThumbprint")
                    .HasColumnType("text");

                b.Property<DateTimeOffset?>("PendingCertExpiry")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("PendingCertSerialNumber")
                    .HasColumnType("text");

                b.Property<string>("PendingCertThumbprint")
                    .HasColumnType("text");

                b.Property<string>("TrustedCaThumbprints")
                    .HasColumnType("text");

                b.HasKey("Id");

                b.HasIndex("CertThumbprint")
                    .IsUnique();

                b.HasIndex("GroupId");

                b.HasIndex("MachineSid")
                    .IsUnique()
                    .HasFilter("\"MachineSid\" IS NOT NULL AND \"EnrollmentState\" <> 2");

                b.HasIndex("PendingCertThumbprint")
                    .HasFilter("\"PendingCertThumbprint\" IS NOT NULL");

                b.ToTable("Agents");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.AgentConfig", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("AgentId")
                    .HasColumnType("uuid");

                b.Property<bool?>("AutoLogon")
                    .HasColumnType("boolean");

                b.Property<bool?>("AutoRelogon")
                    .HasColumnType("boolean");

                b.Property<bool?>("AutoUnlock")
                    .HasColumnType("boolean");

                b.Property<bool?>("CloseProgramsBeforeLogoff")
                    .HasColumnType("boolean");

                b.Property<string>("ConfigHash")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<long>("ConfigVersion")
                    .HasColumnType("bigint");

                b.Property<Guid?>("CredentialId")
                    .HasColumnType("uuid");

                b.Property<bool?>("Diagnostics")
                    .HasColumnType("boolean");

                b.Property<bool?>("HandleCtrlAltDel")
                    .HasColumnType("boolean");

                b.Property<bool?>("HandleLegalNotice")
                    .HasColumnType("boolean");

                b.Property<bool?>("LockAfterLogon")
                    .HasColumnType("boolean");

                b.Property<string>("LogonSchedule")
                    .HasColumnType("text");

                b.Property<int?>("PollIntervalSeconds")
                    .HasColumnType("integer");

                b.Property<bool?>("RotationEnabled")
                    .HasColumnType("boolean");

                b.Property<string>("RotationSchedule")
                    .HasColumnType("text");

                b.Property<string>("ScheduleJson")
                    .HasColumnType("text");

                b.Property<bool?>("ScheduledLogon")
                    .HasColumnType("boolean");

                b.Property<bool?>("SuppressNativeAutoLogon")
                    .HasColumnType("boolean");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("AgentId")
                    .IsUnique();

                b.HasIndex("CredentialId")
                    .IsUnique();

                b.ToTable("AgentConfigs");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.AgentLog", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("bigint");

                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<Guid>("AgentId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("ReceivedAtUtc")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Source")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("Text")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<DateTimeOffset>("TimestampUtc")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("AgentId", "Id");

                b.ToTable("AgentLogs");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.BrandingSettings", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("integer");

                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                b.Property<string>("LogoHash")
                    .HasColumnType("text");

                b.Property<DateTimeOffset?>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("UpdatedBy")
                    .HasColumnType("text");

                b.HasKey("Id");

                b.ToTable("BrandingSettings");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.Command", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset?>("AcknowledgedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("AgentId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTimeOffset?>("DeliveredAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("IssuedBy")
                    .HasColumnType("text");

                b.Property<string>("ParamsJson")
                    .HasColumnType("text");

                b.Property<string>("ResultDetail")
                    .HasColumnType("text");

                b.Property<bool?>("ResultSuccess")
                    .HasColumnType("boolean");

                b.Property<int>("State")
                    .HasColumnType("integer");

                b.Property<string>("Type")
                    .IsRequired()
                    .HasColumnType("text");

                b.HasKey("Id");

                b.HasIndex("AgentId");

                b.ToTable("Commands");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.ConsoleCertSettings", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("integer");

                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                b.Property<string>("Mode")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<DateTimeOffset?>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("UpdatedBy")
                    .HasColumnType("text");

                b.HasKey("Id");

                b.ToTable("ConsoleCertSettings");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.Credential", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Domain")
                    .HasColumnType("text");

                b.Property<byte[]>("EncryptedPassword")
                    .IsRequired()
                    .HasColumnType("bytea");

                b.Property<DateTimeOffset?>("LastRotatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<int>("Type")
                    .HasColumnType("integer");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Username")
                    .IsRequired()
                    .HasColumnType("text");

                b.HasKey("Id");

                b.ToTable("Credentials");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.CredentialAudit", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("bigint");

                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<int>("Action")
                    .HasColumnType("integer");

                b.Property<string>("Actor")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<Guid>("AgentId")
                    .HasColumnType("uuid");

                b.Property<string>("Detail")
                    .HasColumnType("text");

                b.Property<string>("Domain")
                    .HasColumnType("text");

                b.Property<string>("Hostname")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<bool>("Success")
                    .HasColumnType("boolean");

                b.Property<DateTimeOffset>("TimestampUtc")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Username")
                    .IsRequired()
                    .HasColumnType("text");

                b.HasKey("Id");

                b.HasIndex("AgentId", "Id");

                b.ToTable("CredentialAudits");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.EnrollmentToken", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Description")
                    .HasColumnType("text");

                b.Property<int>("EnrollmentCountCap")
                    .HasColumnType("integer");

                b.Property<DateTimeOffset>("Expiry")
                    .HasColumnType("timestamp with time zone");

                b.Property<bool>("IsRevoked")
                    .HasColumnType("boolean");

                b.Property<int>("RemainingCount")
                    .HasColumnType("integer");

                b.Property<bool>("RequireAdminApproval")
                    .HasColumnType("boolean");

                b.Property<Guid>("TargetGroupId")
                    .HasColumnType("uuid");

                b.Property<string>("TokenHash")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<byte[]>("TokenProtected")
                    .HasColumnType("bytea");

                b.HasKey("Id");

                b.HasIndex("TargetGroupId");

                b.HasIndex("TokenHash")
                    .IsUnique();

                b.ToTable("EnrollmentTokens");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.GeneralSettings", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<int>("CommandAuditRetentionDays")
                    .HasColumnType("integer");

                b.Property<string>("DateFormat")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("LogLevel")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<int>("ServerLogRetentionDays")
                    .HasColumnType("integer");

                b.Property<string>("TimeFormat")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("TimeZoneId")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("UpdatedBy")
                    .HasColumnType("text");

                b.HasKey("Id");

                b.ToTable("GeneralSettings");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.Group", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<bool>("AutoLogon")
                    .HasColumnType("boolean");

                b.Property<bool>("AutoRelogon")
                    .HasColumnType("boolean");

                b.Property<bool>("AutoUnlock")
                    .HasColumnType("boolean");

                b.Property<bool?>("CloseProgramsBeforeLogoff")
                    .HasColumnType("boolean");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<bool>("Diagnostics")
                    .HasColumnType("boolean");

                b.Property<bool>("HandleCtrlAltDel")
                    .HasColumnType("boolean");

                b.Property<bool>("HandleLegalNotice")
                    .HasColumnType("boolean");

                b.Property<bool>("IsDefault")
                    .HasColumnType("boolean");

                b.Property<bool>("LockAfterLogon")
                    .HasColumnType("boolean");

                b.Property<string>("LogonSchedule")
                    .HasColumnType("text");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<int>("PollIntervalSeconds")
                    .HasColumnType("integer");

                b.Property<bool>("RotationEnabled")
                    .HasColumnType("boolean");

                b.Property<string>("RotationSchedule")
                    .HasColumnType("text");

                b.Property<string>("ScheduleJson")
                    .HasColumnType("text");

                b.Property<bool>("ScheduledLogon")
                    .HasColumnType("boolean");

                b.Property<bool?>("SuppressNativeAutoLogon")
                    .HasColumnType("boolean");

                b.HasKey("Id");

                b.HasIndex("Name")
                    .IsUnique();

                b.ToTable("Groups");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.GroupRoleMapping", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("IdpGroup")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<Guid?>("ProviderId")
                    .HasColumnType("uuid");

                b.Property<int>("Role")
                    .HasColumnType("integer");

                b.HasKey("Id");

                b.HasIndex("ProviderId", "IdpGroup")
                    .IsUnique();

                b.ToTable("GroupRoleMappings");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.License", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("Customer")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<bool>("IsActive")
                    .HasColumnType("boolean");

                b.Property<DateTimeOffset>("IssuedAtUtc")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("LicenseId")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<int>("MaxAgents")
                    .HasColumnType("integer");

                b.Property<DateTimeOffset>("SubscriptionExpiryUtc")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("TokenSha256")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<DateTimeOffset>("UploadedAtUtc")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("UploadedBy")
                    .IsRequired()
                    .HasColumnType("text");

                b.HasKey("Id");

                b.ToTable("Licenses");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.LicenseState", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("integer");

                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                b.Property<string>("ActivationId")
                    .HasColumnType("text");

                b.Property<string>("AuthorizationToken")
                    .HasColumnType("text");

                b.Property<string>("CallHomeBlockedReason")
                    .HasColumnType("text");

                b.Property<bool>("CallHomePending")
                    .HasColumnType("boolean");

                b.Property<DateTimeOffset>("InstallDateUtc")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTimeOffset?>("LastCallHomeUtc")
                    .HasColumnType("timestamp with time zone");

                b.Property<long>("MaxSeenUtcTicks")
                    .HasColumnType("bigint");

                b.Property<long>("MaxServerIatUtcTicks")
                    .HasColumnType("bigint");

                b.Property<Guid>("SiteId")
                    .HasColumnType("uuid");

                b.HasKey("Id");

                b.ToTable("LicenseStates");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.PushDeploymentJob", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("CredentialUsername")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<Guid>("EnrollmentTokenId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset?>("FinishedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTimeOffset>("StartedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("StartedBy")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<Guid>("TargetGroupId")
                    .HasColumnType("uuid");

                b.HasKey("Id");

                b.HasIndex("TargetGroupId");

                b.ToTable("PushDeploymentJobs");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.PushDeploymentTarget", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("AgentVersionBefore")
                    .HasColumnType("text");

                b.Property<string>("Detail")
                    .HasColumnType("text");

                b.Property<DateTimeOffset?>("FinishedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Host")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<Guid>("JobId")
                    .HasColumnType("uuid");

                b.Property<string>("OsCaption")
                    .HasColumnType("text");

                b.Property<DateTimeOffset?>("StartedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<int>("State")
                    .HasColumnType("integer");

                b.HasKey("Id");

                b.HasIndex("JobId");

                b.ToTable("PushDeploymentTargets");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.SecuritySettings", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<bool>("AllowWorkgroupEnrollment")
                    .HasColumnType("boolean");

                b.Property<int>("LockoutDurationMinutes")
                    .HasColumnType("integer");

                b.Property<bool>("LockoutEnabled")
                    .HasColumnType("boolean");

                b.Property<bool>("LoginRateLimitEnabled")
                    .HasColumnType("boolean");

                b.Property<int>("LoginRateLimitMaxAttempts")
                    .HasColumnType("integer");

                b.Property<int>("LoginRateLimitWindowMinutes")
                    .HasColumnType("integer");

                b.Property<int>("MaxFailedAttempts")
                    .HasColumnType("integer");

                b.Property<bool>("MfaLocalOnly")
                    .HasColumnType("boolean");

                b.Property<bool>("MfaRequired")
                    .HasColumnType("boolean");

                b.Property<int>("PasswordMinLength")
                    .HasColumnType("integer");

                b.Property<bool>("PasswordRequireDigit")
                    .HasColumnType("boolean");

                b.Property<bool>("PasswordRequireSymbol")
                    .HasColumnType("boolean");

                b.Property<bool>("PasswordRequireUpperAndLower")
                    .HasColumnType("boolean");

                b.Property<string>("TrustedProxyIps")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("UpdatedBy")
                    .HasColumnType("text");

                b.HasKey("Id");

                b.ToTable("SecuritySettings");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.ServerLogEntry", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("bigint");

                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<Guid?>("AgentId")
                    .HasColumnType("uuid");

                b.Property<int>("Category")
                    .HasColumnType("integer");

                b.Property<string>("Detail")
                    .HasColumnType("text");

                b.Property<string>("Message")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<Guid?>("ProviderId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("TimestampUtc")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("TimestampUtc");

                b.HasIndex("Category", "Id");

                b.ToTable("ServerLogEntries");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.ServerSettings", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("integer");

                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                b.Property<string>("Fqdn")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<bool>("HstsEnabled")
                    .HasColumnType("boolean");

                b.Property<int>("HstsMaxAgeDays")
                    .HasColumnType("integer");

                b.Property<int>("HttpPort")
                    .HasColumnType("integer");

                b.Property<int>("HttpsPort")
                    .HasColumnType("integer");

                b.Property<bool>("PinToHostname")
                    .HasColumnType("boolean");

                b.Property<DateTimeOffset?>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("UpdatedBy")
                    .HasColumnType("text");

                b.HasKey("Id");

                b.ToTable("ServerSettings");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.SsoProviderConfig", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("AcrValues")
                    .HasColumnType("text");

                b.Property<string>("Authority")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("CallbackPath")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("ClientId")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<byte[]>("ClientSecretProtected")
                    .IsRequired()
                    .HasColumnType("bytea");

                b.Property<int?>("DefaultRole")
                    .HasColumnType("integer");

                b.Property<int>("DeleteAfterDisabledDays")
                    .HasColumnType("integer");

                b.Property<int>("DisableAfterInactiveDays")
                    .HasColumnType("integer");

                b.Property<string>("DisplayName")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("DisplayNameClaim")
                    .HasColumnType("text");

                b.Property<string>("EmailClaim")
                    .HasColumnType("text");

                b.Property<string>("GroupsClaim")
                    .HasColumnType("text");

                b.Property<bool>("IsActive")
                    .HasColumnType("boolean");

                b.Property<string>("MetadataAddress")
                    .HasColumnType("text");

                b.Property<int>("Provider")
                    .HasColumnType("integer");

                b.Property<bool>("RequireMfa")
                    .HasColumnType("boolean");

                b.Property<string>("Scopes")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("SignedOutCallbackPath")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("UpdatedBy")
                    .HasColumnType("text");

                b.Property<string>("UpnClaim")
                    .HasColumnType("text");

                b.Property<bool>("UserLifecycleEnabled")
                    .HasColumnType("boolean");

                b.HasKey("Id");

                b.ToTable("SsoProviderConfigs");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.SsoSettings", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("AcrValues")
                    .HasColumnType("text");

                b.Property<string>("Authority")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("CallbackPath")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("ClientId")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<byte[]>("ClientSecretProtected")
                    .IsRequired()
                    .HasColumnType("bytea");

                b.Property<string>("DisplayName")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<bool>("Enabled")
                    .HasColumnType("boolean");

                b.Property<string>("MetadataAddress")
                    .HasColumnType("text");

                b.Property<int>("Provider")
                    .HasColumnType("integer");

                b.Property<bool>("RequireMfa")
                    .HasColumnType("boolean");

                b.Property<string>("Scopes")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("SignedOutCallbackPath")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("UpdatedBy")
                    .HasColumnType("text");

                b.HasKey("Id");

                b.ToTable("SsoSettings");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.WebAuthnCredential", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid?>("AaGuid")
                    .HasColumnType("uuid");

                b.Property<Guid>("AdminUserId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<byte[]>("CredentialId")
                    .IsRequired()
                    .HasColumnType("bytea");

                b.Property<DateTimeOffset?>("LastUsedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Nickname")
                    .HasColumnType("text");

                b.Property<byte[]>("PublicKey")
                    .IsRequired()
                    .HasColumnType("bytea");

                b.Property<long>("SignCount")
                    .HasColumnType("bigint");

                b.PrimitiveCollection<string[]>("Transports")
                    .HasColumnType("text[]");

                b.HasKey("Id");

                b.HasIndex("AdminUserId");

                b.HasIndex("CredentialId")
                    .IsUnique();

                b.ToTable("WebAuthnCredentials");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.Agent", b =>
            {
                b.HasOne("Syvanex.Autologon.Server.Data.Models.Group", "Group")
                    .WithMany("Agents")
                    .HasForeignKey("GroupId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Group");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.AgentConfig", b =>
            {
                b.HasOne("Syvanex.Autologon.Server.Data.Models.Agent", "Agent")
                    .WithOne("Config")
                    .HasForeignKey("Syvanex.Autologon.Server.Data.Models.AgentConfig", "AgentId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("Syvanex.Autologon.Server.Data.Models.Credential", "Credential")
                    .WithOne("AgentConfig")
                    .HasForeignKey("Syvanex.Autologon.Server.Data.Models.AgentConfig", "CredentialId");

                b.Navigation("Agent");

                b.Navigation("Credential");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.Command", b =>
            {
                b.HasOne("Syvanex.Autologon.Server.Data.Models.Agent", "Agent")
                    .WithMany("Commands")
                    .HasForeignKey("AgentId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Agent");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.EnrollmentToken", b =>
            {
                b.HasOne("Syvanex.Autologon.Server.Data.Models.Group", "TargetGroup")
                    .WithMany("EnrollmentTokens")
                    .HasForeignKey("TargetGroupId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("TargetGroup");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.PushDeploymentJob", b =>
            {
                b.HasOne("Syvanex.Autologon.Server.Data.Models.Group", "TargetGroup")
                    .WithMany()
                    .HasForeignKey("TargetGroupId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("TargetGroup");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.PushDeploymentTarget", b =>
            {
                b.HasOne("Syvanex.Autologon.Server.Data.Models.PushDeploymentJob", "Job")
                    .WithMany("Targets")
                    .HasForeignKey("JobId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Job");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.WebAuthnCredential", b =>
            {
                b.HasOne("Syvanex.Autologon.Server.Data.Models.AdminUser", "AdminUser")
                    .WithMany("WebAuthnCredentials")
                    .HasForeignKey("AdminUserId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("AdminUser");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.AdminUser", b =>
            {
                b.Navigation("WebAuthnCredentials");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.Agent", b =>
            {
                b.Navigation("Commands");

                b.Navigation("Config");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.Credential", b =>
            {
                b.Navigation("AgentConfig");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.Group", b =>
            {
                b.Navigation("Agents");

                b.Navigation("EnrollmentTokens");
            });

        modelBuilder.Entity("Syvanex.Autologon.Server.Data.Models.PushDeploymentJob", b =>
            {
                b.Navigation("Targets");
            });
#pragma warning restore 612, 618
    }
}
