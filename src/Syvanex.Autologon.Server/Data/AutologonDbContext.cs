/*
 * Entity Framework Core context that exposes one DbSet per model and sets indexes and
 * relationships in OnModelCreating. Each DbSet property calls Set<T>() when it is read instead of
 * holding a field. The model configuration adds uniqueness rules, filtered indexes on agents, two
 * one-to-one links (Agent to AgentConfig, AgentConfig to Credential), and composite indexes that
 * pair a parent key with Id.
 */
using Microsoft.EntityFrameworkCore;

using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Data;

public class AutologonDbContext(DbContextOptions<AutologonDbContext> options) : DbContext(options)
{
    public DbSet<Agent> Agents => Set<Agent>();

    public DbSet<Group> Groups => Set<Group>();

    public DbSet<AgentConfig> AgentConfigs => Set<AgentConfig>();

    public DbSet<Credential> Credentials => Set<Credential>();

    public DbSet<EnrollmentToken> EnrollmentTokens => Set<EnrollmentToken>();

    public DbSet<Command> Commands => Set<Command>();

    public DbSet<AdminUser> AdminUsers => Set<AdminUser>();

    public DbSet<GroupRoleMapping> GroupRoleMappings => Set<GroupRoleMapping>();

    public DbSet<License> Licenses => Set<License>();

    public DbSet<LicenseState> LicenseStates => Set<LicenseState>();
    public DbSet<AgentLog> AgentLogs => Set<AgentLog>();

    public DbSet<SsoSettings> SsoSettings => Set<SsoSettings>();

    public DbSet<SsoProviderConfig> SsoProviderConfigs => Set<SsoProviderConfig>();

    public DbSet<SecuritySettings> SecuritySettings => Set<SecuritySettings>();

    public DbSet<GeneralSettings> GeneralSettings => Set<GeneralSettings>();

    public DbSet<AdDomainConfig> AdDomainConfigs => Set<AdDomainConfig>();

    public DbSet<CredentialAudit> CredentialAudits => Set<CredentialAudit>();

    public DbSet<AdminApiToken> AdminApiTokens => Set<AdminApiToken>();

    public DbSet<ConsoleCertSettings> ConsoleCertSettings => Set<ConsoleCertSettings>();

    public DbSet<AcmeSettings> AcmeSettings => Set<AcmeSettings>();

    public DbSet<PushDeploymentJob> PushDeploymentJobs => Set<PushDeploymentJob>();

    public DbSet<PushDeploymentTarget> PushDeploymentTargets => Set<PushDeploymentTarget>();

    public DbSet<WebAuthnCredential> WebAuthnCredentials => Set<WebAuthnCredential>();

    public DbSet<ServerLogEntry> ServerLogEntries => Set<ServerLogEntry>();

    public DbSet<ServerSettings> ServerSettings => Set<ServerSettings>();

    public DbSet<BrandingSettings> BrandingSettings => Set<BrandingSettings>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Agent>(e =>
        {
            // Two agents cannot share a certificate thumbprint, so inserting a duplicate fails at
            // SaveChanges.
            e.HasIndex(a => a.CertThumbprint).IsUnique();

            // Filtered indexes: PendingCertThumbprint is indexed among non-null values;
            // MachineSid is unique among non-null values of agents not in enrollment state 2.
            e.HasIndex(a => a.PendingCertThumbprint)
                .HasFilter("\"PendingCertThumbprint\" IS NOT NULL");
            // The filter is raw SQL with PostgreSQL-quoted column names, and it compares the enum
            // as its stored integer. Renaming these properties or renumbering the enum means this
            // string must change too. An agent in state 2 no longer counts toward uniqueness, so
            // another agent can then take the same SID.
            e.HasIndex(a => a.MachineSid)
                .IsUnique()
                .HasFilter("\"MachineSid\" IS NOT NULL AND \"EnrollmentState\" <> 2");

            // AgentConfig holds the foreign key. Its AgentId is a non-nullable Guid, so every
            // config row needs an agent, while Agent.Config can still be null.
            e.HasOne(a => a.Config)
                .WithOne(c => c.Agent)
                .HasForeignKey<AgentConfig>(c => c.AgentId);

            e.HasMany(a => a.Commands)
                .WithOne(c => c.Agent)
                .HasForeignKey(c => c.AgentId);
        });

        modelBuilder.Entity<Group>(e =>
        {
            e.HasIndex(g => g.Name).IsUnique();

            e.HasMany(g => g.Agents)
                .WithOne(a => a.Group)
                .HasForeignKey(a => a.GroupId);

            e.HasMany(g => g.EnrollmentTokens)
                .WithOne(t => t.TargetGroup)
                .HasForeignKey(t => t.TargetGroupId);
        });

        modelBuilder.Entity<AgentConfig>(e =>
        {
            // The optional one-to-one lets a config have no credential. EF also puts a unique
            // index on CredentialId, so a credential can back at most one config.
            e.HasOne(c => c.Credential)
                .WithOne(cred => cred.AgentConfig)
                .HasForeignKey<AgentConfig>(c => c.CredentialId)
                .IsRequired(false);
        });

        modelBuilder.Entity<EnrollmentToken>(e =>
        {
            e.HasIndex(t => t.TokenHash).IsUnique();
        });

        modelBuilder.Entity<AdminUser>(e =>
        {
            e.HasIndex(u => u.Subject).IsUnique();
            e.HasIndex(u => u.Email);
            // Upn is nullable, and a PostgreSQL unique index allows many NULLs, so accounts
            // without a UPN do not conflict.
            e.HasIndex(u => u.Upn).IsUnique();
        });

        modelBuilder.Entity<GroupRoleMapping>(e =>
        {
            // Each provider can map an IdP group name only once, but different providers can reuse
            // the same name.
            e.HasIndex(m => new { m.ProviderId, m.IdpGroup }).IsUnique();
        });

        modelBuilder.Entity<AgentLog>(e =>
        {
            // With AgentId first, per-agent queries can filter and then order or page by Id from
            // this one index.
            e.HasIndex(l => new { l.AgentId, l.Id });
        });

        modelBuilder.Entity<AdDomainConfig>(e =>
        {
            e.HasIndex(d => d.Domain).IsUnique();
        });

        modelBuilder.Entity<CredentialAudit>(e =>
        {
            e.HasIndex(a => new { a.AgentId, a.Id });
        });

        modelBuilder.Entity<WebAuthnCredential>(e =>
        {
            e.HasIndex(c => c.CredentialId).IsUnique();
            // Deleting an AdminUser also deletes its passkeys. The unique CredentialId above
            // rejects registering the same authenticator credential twice.
            e.HasOne(c => c.AdminUser)
                .WithMany(u => u.WebAuthnCredentials)
                .HasForeignKey(c => c.AdminUserId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ServerLogEntry>(e =>
        {
            // Category plus Id serves per-category reads in Id order, and the TimestampUtc index
            // serves time-range queries.
            e.HasIndex(l => new { l.Category, l.Id });
            e.HasIndex(l => l.TimestampUtc);
        });
    }
}
