using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// Outcome of a local sign-in attempt. <see cref="LockedOut"/> is distinct from a
/// plain wrong password so the page can tell the operator to wait.
/// </summary>
public enum LocalLoginOutcome
{
    Success,
    LockedOut,
    Invalid,
}

/// <summary>
/// Outcome of a local second-factor (TOTP or passkey) check. Same lockout
/// semantics as the password path: lock is shared with the password counter
/// so the cumulative attempt budget is the same regardless of factor.
/// </summary>
public enum MfaVerifyOutcome
{
    Success,
    LockedOut,
    InvalidCode,
}

/// <summary>Local console accounts: sign-in, lockout, MFA and bootstrap seeding.</summary>
public sealed class LocalAccountService
{
    private readonly AutologonDbContext _db;
    private readonly ILogger<LocalAccountService> _log;

    public LocalAccountService(AutologonDbContext db, ILogger<LocalAccountService> log)
    { _db = db; _log = log; }

    /// <summary>
    /// Checks a candidate password against the active policy. Returns null when
    /// acceptable, otherwise a single human-readable reason. Kept static and
    /// stateless.
    /// </summary>
    public static string? ValidatePassword(string? password, SecuritySettings policy)
    {
        var min = Math.Max(8, policy.PasswordMinLength);
        if (string.IsNullOrEmpty(password) || password.Length < min)
            return $"Password must be at least {min} characters.";

        var hasLetter = password.Any(char.IsLetter);
        var hasNonLetter = password.Any(c => !char.IsLetter(c));
        if (!hasLetter || !hasNonLetter)
            return "Password must contain letters and at least one number or symbol.";

        if (policy.PasswordRequireUpperAndLower)
        {
            if (!password.Any(char.IsUpper) || !password.Any(char.IsLower))
                return "Password must contain both uppercase and lowercase letters.";
        }

        if (policy.PasswordRequireDigit && !password.Any(char.IsDigit))
            return "Password must contain at least one digit.";

        if (policy.PasswordRequireSymbol && !password.Any(c => !char.IsLetterOrDigit(c)))
            return "Password must contain at least one symbol.";

        return null;
    }

    private static string NormUpn(string? s) => (s ?? "").Trim().ToLowerInvariant();

    /// <summary>Returns the singleton security settings row, or a default if none seeded yet.</summary>
    private async Task<SecuritySettings> GetPasswordPolicyAsync(CancellationToken ct) =>
        await _db.SecuritySettings.AsNoTracking().FirstOrDefaultAsync(ct)
        ?? new SecuritySettings();

    /// <summary>
    /// Validates a username/password against a local account's stored hash.
    /// </summary>
    public async Task<AdminUser?> VerifyLocalAsync(string username, string password, CancellationToken ct = default)
        => (await VerifyLocalDetailedAsync(username, password, ct)).User;

    /// <summary>
    /// Validates a username/password and reports lockout state so the page can
    /// distinguish "wrong password" from "locked — try again later". A successful
    /// match clears any outstanding failed-attempt counter on the account.
    /// </summary>
    public async Task<LocalLoginResult> VerifyLocalDetailedAsync(string username, string password, CancellationToken ct = default)
    {
        var upn = NormUpn(username);
        var user = await _db.AdminUsers.FirstOrDefaultAsync(u => u.Upn == upn, ct);
        if (user is null || !user.IsLocal || string.IsNullOrEmpty(user.PasswordHash)) return LocalLoginResult.Invalid;
        if (!user.IsActive) return LocalLoginResult.Invalid;

        var policy = await GetPasswordPolicyAsync(ct);
        var now = DateTimeOffset.UtcNow;

        // Already locked out — refuse without touching the password hash so a hot
        // attacker can't keep us busy, and never advance the clock.
        if (policy.LockoutEnabled && user.LockoutEndUtc is { } lockedUntil && lockedUntil > now)
        {
            _log.LogWarning("Local login blocked for {Upn}: locked until {Until:u}", upn, lockedUntil);
            return new LocalLoginResult(LocalLoginOutcome.LockedOut, null, lockedUntil);
        }

        if (!Syvanex.Autologon.Server.Auth.PasswordHasher.Verify(password, user.PasswordHash))
        {
            if (policy.LockoutEnabled)
            {
                var maxAttempts = Math.Max(1, policy.MaxFailedAttempts);
                user.FailedLoginCount += 1;
                if (user.FailedLoginCount >= maxAttempts)
                {
                    var lockUntil = now.AddMinutes(Math.Max(1, policy.LockoutDurationMinutes));
                    user.LockoutEndUtc = lockUntil;
                    // Reset the streak so the next attempt after the lock window
                    // expires starts a fresh count rather than re-locking instantly.
                    user.FailedLoginCount = 0;
                    await _db.SaveChangesAsync(ct);
                    _log.LogWarning("Local account {Upn} locked out until {Until:u} after {Max} failed attempts",
                        upn, lockUntil, maxAttempts);
                    return new LocalLoginResult(LocalLoginOutcome.LockedOut, null, lockUntil);
                }
                await _db.SaveChangesAsync(ct);
                _log.LogWarning("Local login failed for {Upn}: bad password ({N}/{Max})", upn, user.FailedLoginCount, maxAttempts);
            }
            else
            {
                _log.LogWarning("Local login failed for {Upn}: bad password", upn);
            }
            return LocalLoginResult.Invalid;
        }

        // Success — clear any residual lockout state so the account is usable
        // immediately rather than waiting out a stale window.
        if (user.FailedLoginCount > 0 || user.LockoutEndUtc is not null)
        {
            user.FailedLoginCount = 0;
            user.LockoutEndUtc = null;
        }
        user.LastLoginAt = now;
        await _db.SaveChangesAsync(ct);
        return new LocalLoginResult(LocalLoginOutcome.Success, user);
    }

    /// <summary>
    /// Creates a new local account. Password must satisfy the active password
    /// policy from SecuritySettings. Returns false with a message if validation
    /// fails or the UPN is already taken.
    /// </summary>
    public async Task<(bool ok, string? error)> CreateLocalAsync(string username, string email, string displayName,
        AdminRole role, string password, bool mustChange, CancellationToken ct = default)
    {
        var upn = NormUpn(username);
        if (string.IsNullOrWhiteSpace(upn))
            return (false, "Username (UPN) is required.");
        if (await _db.AdminUsers.AnyAsync(u => u.Upn == upn, ct))
            return (false, $"An account with UPN '{upn}' already exists.");
        if (ValidatePassword(password, await GetPasswordPolicyAsync(ct)) is { } err)
            return (false, err);

        _db.AdminUsers.Add(new AdminUser
        {
            Id = Guid.NewGuid(),
            Subject = "local:" + upn,
            Upn = upn,
            Email = string.IsNullOrWhiteSpace(email) ? upn : email.Trim(),
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? username.Trim() : displayName.Trim(),
            Role = role,
            IsLocal = true,
            IsActive = true,
            PasswordHash = Autologon.Server.Auth.PasswordHasher.Hash(password),
            MustChangePassword = mustChange,
            PasswordUpdatedAt = DateTimeOffset.UtcNow,
            CreatedAt = DateTimeOffset.UtcNow,
        });
        await _db.SaveChangesAsync(ct);
        _log.LogInformation("Local account created: {Upn} role={Role}", upn, role);
        return (true, null);
    }

    /// <summary>
    /// Admin-initiated password reset. Sets a new password, forces the user to
    /// rotate it on next sign-in, and clears any cached first-run credential
    /// (the old bootstrap display value should not survive a reset).
    /// </summary>
    public async Task<(bool ok, string? error)> ResetPasswordAsync(Guid id, string newPassword, CancellationToken ct = default)
    {
        var user = await _db.AdminUsers.FirstOrDefaultAsync(u => u.Id == id, ct);
        if (user is null || !user.IsLocal) return (false, "Local account not found.");
        if (ValidatePassword(newPassword, await GetPasswordPolicyAsync(ct)) is { } err)
            return (false, err);
        user.PasswordHash = Autologon.Server.Auth.PasswordHasher.Hash(newPassword);
        user.MustChangePassword = true;
        user.PasswordUpdatedAt = DateTimeOffset.UtcNow;
        user.BootstrapPasswordProtected = null;
        await _db.SaveChangesAsync(ct);
        _log.LogInformation("Local account password reset: {Upn}", user.Upn);
        return (true, null);
    }

    /// <summary>
    /// User-initiated change-your-own-password. Requires the current password
    /// to defend against a stolen session being converted directly into a
    /// password lock-out. Clears the must-change flag and any cached first-run
    /// credential.
    /// </summary>
    public async Task<(bool ok, string? error)> ChangeOwnPasswordAsync(Guid id, string current, string newPassword,
        CancellationToken ct = default)
    {
        var user = await _db.AdminUsers.FirstOrDefaultAsync(u => u.Id == id, ct);
        if (user is null || !user.IsLocal || string.IsNullOrEmpty(user.PasswordHash))
            return (false, "Local account not found.");
        if (!Autologon.Server.Auth.PasswordHasher.Verify(current, user.PasswordHash))
            return (false, "Current password is incorrect.");
        if (ValidatePassword(newPassword, await GetPasswordPolicyAsync(ct)) is { } err)
            return (false, err);
        if (Autologon.Server.Auth.PasswordHasher.Verify(newPassword, user.PasswordHash))
            return (false, "New password must differ from the current one.");
        user.PasswordHash = Autologon.Server.Auth.PasswordHasher.Hash(newPassword);
        user.MustChangePassword = false;
        user.PasswordUpdatedAt = DateTimeOffset.UtcNow;
        user.BootstrapPasswordProtected = null;
        await _db.SaveChangesAsync(ct);
        _log.LogInformation("Local account changed own password: {Upn}", user.Upn);
        return (true, null);
    }

    /// <summary>
    /// Self-service profile update for the signed-in user. Display name and
    /// email only; role/active/UPN remain admin-controlled. Both fields are
    /// optional — null/blank leaves the existing value unchanged.
    /// </summary>
    public async Task<(bool ok, string? error)> UpdateProfileAsync(Guid id, string? displayName, string? email,
        CancellationToken ct = default)
    {
        var user = await _db.AdminUsers.FirstOrDefaultAsync(u => u.Id == id, ct);
        if (user is null) return (false, "Account not found.");
        if (!user.IsLocal) return (false, "Profile is managed by your identity provider.");

        user.DisplayName = string.IsNullOrWhiteSpace(displayName) ? user.DisplayName : displayName.Trim();
        user.Email = string.IsNullOrWhiteSpace(email) ? user.Email : email.Trim();
        await _db.SaveChangesAsync(ct);
        return (true, null);
    }

    /// <summary>
    /// Disables/enables an account. Disabling a local account also drops it from
    /// active sign-in (the browser password check requires IsActive), so this is
    /// how an operator freezes credential-based access without deleting rights.
    /// </summary>
    public async Task SetActiveAsync(Guid id, bool active, CancellationToken ct = default)
    {
        var user = await _db.AdminUsers.FirstOrDefaultAsync(u => u.Id == id, ct);
        if (user is null) return;
        user.IsActive = active;
        user.DisabledAtUtc = active ? null : user.DisabledAtUtc ?? DateTimeOffset.UtcNow;
        user.DisabledReason = active ? null : "Disabled by an administrator";
        await _db.SaveChangesAsync(ct);
        _log.LogInformation("Account {Upn} {State}", user.Upn, active ? "enabled" : "disabled");
    }

    public async Task SetRoleAsync(Guid id, AdminRole role, CancellationToken ct = default)
    {
        var user = await _db.AdminUsers.FirstOrDefaultAsync(u => u.Id == id, ct);
        if (user is null) return;
        user.Role = role;
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var user = await _db.AdminUsers.FirstOrDefaultAsync(u => u.Id == id, ct);
        if (user is null) return;
        _db.AdminUsers.Remove(user);
        await _db.SaveChangesAsync(ct);
        _log.LogInformation("Account deleted: {Upn}", user.Upn);
    }

    // ----- TOTP MFA enrolment / verification (local accounts) -----

    /// <summary>
    /// Begin TOTP enrolment: generate a fresh secret (kept unconfirmed, encrypted at
    /// rest), return it plus the otpauth:// URI for the QR code. The secret is NOT
    /// active until <see cref="ConfirmTotpAsync"/> succeeds with a valid code — so a
    /// stranded half-enrolment can't lock the account out.
    /// </summary>
    public async Task<(string secret, string otpauth)?> BeginTotpEnrollmentAsync(Guid id, string issuer, CancellationToken ct = default)
    {
        var user = await _db.AdminUsers.Include(u => u.WebAuthnCredentials).FirstOrDefaultAsync(u => u.Id == id, ct);
        if (user is null || !user.IsLocal) return null;
        var secret = Syvanex.Autologon.Server.Auth.Totp.GenerateSecret(20);
        user.TotpSecretProtected = AgentConfigService.EncryptPassword(secret);
        user.TotpConfirmed = false;
        // Don't flip MfaEnabled until confirmed; while unconfirmed it stays false so
        // sign-in keeps requiring just the password (or a still-active passkey).
        user.MfaEnabled = user.WebAuthnCredentials.Count > 0; // keep passkey state honest
        await _db.SaveChangesAsync(ct);
        return (secret, Syvanex.Autologon.Server.Auth.Totp.BuildUri(issuer, user.Upn ?? user.Email, secret));
    }

    /// <summary>Confirm enrolment by matching one valid TOTP code against the pending secret.</summary>
    public async Task<bool> ConfirmTotpAsync(Guid id, string code, CancellationToken ct = default)
    {
        var user = await _db.AdminUsers.FirstOrDefaultAsync(u => u.Id == id, ct);
        if (user?.TotpSecretProtected is not { Length: > 0 }) return false;
        var secret = AgentConfigService.DecryptPassword(user.TotpSecretProtected);
        if (!Syvanex.Autologon.Server.Auth.Totp.Verify(secret, code, DateTimeOffset.UtcNow, 1)) return false;
        user.TotpConfirmed = true;
        user.MfaEnabled = true;
        await _db.SaveChangesAsync(ct);
        _log.LogInformation("TOTP MFA enrolled for {Upn}", user.Upn);
        return true;
    }

    /// <summary>
    /// Sign-in step verification for Totp users. Resolves the result of the check
    /// (pass / wrong code / locked out) and bumps the shared failed-attempts counter
    /// on the AdminUser row so the password and TOTP factors share a single budget.
    /// </summary>
    public async Task<MfaVerifyOutcome> VerifyTotpAsync(AdminUser user, string code, CancellationToken ct = default)
    {
        if (!user.TotpConfirmed || user.TotpSecretProtected is not { Length: > 0 })
            return MfaVerifyOutcome.InvalidCode;

        var policy = await _db.SecuritySettings.AsNoTracking().FirstOrDefaultAsync(ct) ?? new SecuritySettings();
        var now = DateTimeOffset.UtcNow;

        if (policy.LockoutEnabled && user.LockoutEndUtc is { } lockedUntil && lockedUntil > now)
        {
            _log.LogWarning("TOTP step blocked for {Upn}: locked until {Until:u}", user.Upn, lockedUntil);
            return MfaVerifyOutcome.LockedOut;
        }

        var secret = AgentConfigService.DecryptPassword(user.TotpSecretProtected);
        var matched = Syvanex.Autologon.Server.Auth.Totp.TryVerify(secret, code, now, out var step, 1);

        // RFC 6238 §5.2: a code (and its window) must be rejected if its step index is
        // <= the most recently accepted step. This stops an attacker who captured a
        // valid code during the network round-trip from replaying it within the
        // remaining window.
        if (matched && user.TotpLastUsedStep is { } lastStep && step <= lastStep)
        {
            _log.LogWarning("TOTP replay refused for {Upn}: code for step {Step} was already used (last accepted {Last})",
                user.Upn, step, lastStep);
            matched = false;
        }

        if (!matched)
        {
            if (policy.LockoutEnabled)
            {
                // Same counter/lockout as the password path — one shared budget across
                // factors makes the cumulative attempt budget per account stable.
                var maxAttempts = Math.Max(1, policy.MaxFailedAttempts);
                user.FailedLoginCount += 1;
                if (user.FailedLoginCount >= maxAttempts)
                {
                    var lockUntil = now.AddMinutes(Math.Max(1, policy.LockoutDurationMinutes));
                    user.LockoutEndUtc = lockUntil;
                    user.FailedLoginCount = 0;
                    await _db.SaveChangesAsync(ct);
                    _log.LogWarning("Local account {Upn} locked out until {Until:u} after {Max} failed MFA attempts",
                        user.Upn, lockUntil, maxAttempts);
                    return MfaVerifyOutcome.LockedOut;
                }
                await _db.SaveChangesAsync(ct);
                _log.LogWarning("MFA failed for {Upn}: bad code ({N}/{Max})", user.Upn, user.FailedLoginCount, maxAttempts);
            }
            else
            {
                _log.LogWarning("MFA failed for {Upn}: bad code", user.Upn);
            }
            return MfaVerifyOutcome.InvalidCode;
        }

        // Persist the consumed step BEFORE letting the user through, so a replay
        // attempt that arrives a millisecond later already sees the new high-water
        // mark and gets rejected. Also clears any prior lockout streak.
        user.TotpLastUsedStep = step;
        user.FailedLoginCount = 0;
        user.LockoutEndUtc = null;
        await _db.SaveChangesAsync(ct);
        return MfaVerifyOutcome.Success;
    }

    /// <summary>Disable TOTP for an account and clear the secret.</summary>
    public async Task DisableTotpAsync(Guid id, CancellationToken ct = default)
    {
        var user = await _db.AdminUsers.Include(u => u.WebAuthnCredentials).FirstOrDefaultAsync(u => u.Id == id, ct);
        if (user is null) return;
        user.TotpSecretProtected = null;
        user.TotpConfirmed = false;
        user.MfaEnabled = user.WebAuthnCredentials.Count > 0; // passkeys may keep it on
        await _db.SaveChangesAsync(ct);
        _log.LogInformation("TOTP disabled for {Upn}", user.Upn);
    }

    // ----- Passkey (WebAuthn) credential persistence -----

    public Task<List<WebAuthnCredential>> ListPasskeysAsync(Guid userId, CancellationToken ct = default)
        => _db.WebAuthnCredentials.AsNoTracking().Where(c => c.AdminUserId == userId)
              .OrderBy(c => c.CreatedAt).ToListAsync(ct);

    public Task<bool> IsPasskeyCredentialIdInUseAsync(byte[] credentialId, CancellationToken ct = default)
        => _db.WebAuthnCredentials.AsNoTracking().AnyAsync(c => c.CredentialId == credentialId, ct);

    public Task<WebAuthnCredential?> GetPasskeyByCredentialIdAsync(byte[] credentialId, CancellationToken ct = default)
        => _db.WebAuthnCredentials.Include(c => c.AdminUser)
              .FirstOrDefaultAsync(c => c.CredentialId == credentialId, ct);

    public async Task RecordPasskeyUseAsync(Guid id, uint signCount, CancellationToken ct = default)
    {
        var c = await _db.WebAuthnCredentials.FirstOrDefaultAsync(c => c.Id == id, ct);
        if (c is null) return;
        c.SignCount = signCount;
        c.LastUsedAt = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(ct);
    }

    public async Task AddPasskeyAsync(Guid userId, byte[] credentialId, byte[] publicKey, uint signCount,
        Guid? aaGuid, string? nickname, string[]? transports, CancellationToken ct = default)
    {
        var user = await _db.AdminUsers.FirstOrDefaultAsync(u => u.Id == userId, ct);
        if (user is null) return;
        _db.WebAuthnCredentials.Add(new WebAuthnCredential
        {
            Id = Guid.NewGuid(),
            AdminUserId = userId,
            CredentialId = credentialId,
            PublicKey = publicKey,
            SignCount = signCount,
            AaGuid = aaGuid,
            Nickname = nickname,
            Transports = transports,
            CreatedAt = DateTimeOffset.UtcNow,
        });
        user.MfaEnabled = true;
        await _db.SaveChangesAsync(ct);
        _log.LogInformation("Passkey enrolled for {Upn}", user.Upn);
    }

    public async Task DeletePasskeyAsync(Guid userId, Guid rowId, CancellationToken ct = default)
    {
        // Account-scoped delete prevents one admin from removing another's credential
        // by guessing row ids.
        var user = await _db.AdminUsers.Include(u => u.WebAuthnCredentials)
                                       .FirstOrDefaultAsync(u => u.Id == userId, ct);
        var c = user?.WebAuthnCredentials.FirstOrDefault(c => c.Id == rowId);
        if (user is null || c is null) return;
        _db.WebAuthnCredentials.Remove(c);
        var anyTotp = user.TotpConfirmed;
        var anyPasskeyRemaining = user.WebAuthnCredentials.Any(x => x.Id != rowId);
        user.MfaEnabled = anyTotp || anyPasskeyRemaining;
        await _db.SaveChangesAsync(ct);
        _log.LogInformation("Passkey removed for {Upn}", user.Upn);
    }

    /// <summary>Operator override when a user is locked out of their MFA.</summary>
    public async Task<(bool ok, string? error)> AdminResetMfaAsync(Guid id, CancellationToken ct = default)
    {
        var user = await _db.AdminUsers.Include(u => u.WebAuthnCredentials).FirstOrDefaultAsync(u => u.Id == id, ct);
        if (user is null) return (false, "Account not found.");
        user.MfaEnabled = false;
        user.TotpSecretProtected = null;
        user.TotpConfirmed = false;
        _db.WebAuthnCredentials.RemoveRange(user.WebAuthnCredentials);
        await _db.SaveChangesAsync(ct);
        _log.LogWarning("MFA reset (admin action) for {Upn}", user.Upn);
        return (true, null);
    }

    public async Task<List<AdminUser>> ListAsync(CancellationToken ct = default)
        => await _db.AdminUsers.AsNoTracking()
            .OrderByDescending(u => u.IsLocal).ThenBy(u => u.DisplayName).ToListAsync(ct);

    public Task<AdminUser?> GetAsync(Guid id, CancellationToken ct = default)
        => _db.AdminUsers.FirstOrDefaultAsync(u => u.Id == id, ct);

    /// <summary>
    /// Seeds the configured bootstrap admins as local accounts (idempotent). When
    /// <c>Authentication:LocalBootstrapPassword</c> is set it is used as their password.
    /// Otherwise a random password is generated and stored encrypted for one-time
    /// viewing. Either way the password must be changed at first sign-in.
    /// </summary>
    public async Task EnsureBootstrapAdminsAsync(Microsoft.Extensions.Configuration.IConfiguration config, CancellationToken ct = default)
    {
        if (!config.GetValue("Authentication:EnableLocalLogin", false)) return;
        var admins = config.GetSection("Authentication:BootstrapAdmins").Get<string[]>() ?? [];

        // First-run password handling: if the operator left the legacy
        // Authentication:LocalBootstrapPassword config set, honour it. Otherwise
        // we generate a random initial password, force a change at first
        // sign-in, and keep it available once for the login page to show the
        // operator.
        var configuredPw = config["Authentication:LocalBootstrapPassword"];
        var operatorSupplied = !string.IsNullOrWhiteSpace(configuredPw);

        foreach (var raw in admins)
        {
            var upn = NormUpn(raw); if (upn == "") continue;
            var seedPw = operatorSupplied ? configuredPw! : new PasswordGenerator().Generate(PasswordGenerator.DefaultLength);
            var display = operatorSupplied ? null : AgentConfigService.EncryptPassword(seedPw);

            var existing = await _db.AdminUsers.FirstOrDefaultAsync(u => u.Upn == upn, ct);
            if (existing is null)
            {
                _db.AdminUsers.Add(new AdminUser
                {
                    Id = Guid.NewGuid(),
                    Subject = "local:" + upn,
                    Upn = upn,
                    Email = upn,
                    DisplayName = upn,
                    Role = AdminRole.Admin,
                    IsLocal = true,
                    IsActive = true,
                    PasswordHash = Autologon.Server.Auth.PasswordHasher.Hash(seedPw),
                    MustChangePassword = true,
                    BootstrapPasswordProtected = display,
                    PasswordUpdatedAt = DateTimeOffset.UtcNow,
                    CreatedAt = DateTimeOffset.UtcNow,
                });
                if (operatorSupplied)
                    _log.LogWarning("Seeded local bootstrap admin '{Upn}' with the configured password (must change at first sign-in)", upn);
                else
                    _log.LogWarning("========================================================\n" +
                                    " FIRST-RUN CONSOLE LOGIN (shown until you change it):\n" +
                                    "   username: {Upn}\n" +
                                    "   password: {Password}\n" +
                                    "========================================================", upn, seedPw);
            }
            else if (string.IsNullOrEmpty(existing.PasswordHash))
            {
                existing.IsLocal = true; existing.Role = AdminRole.Admin;
                existing.PasswordHash = Autologon.Server.Auth.PasswordHasher.Hash(seedPw);
                existing.MustChangePassword = true;
                existing.BootstrapPasswordProtected = display;
                existing.PasswordUpdatedAt = DateTimeOffset.UtcNow;
                _log.LogWarning("Granted local password to bootstrap admin '{Upn}' (must change at first sign-in)", upn);
            }
        }
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Break-glass account recovery.
    ///
    /// The UPN must be in <c>Authentication:BootstrapAdmins</c>, and only those
    /// accounts can be reset this way. If <paramref name="newPassword"/> is null
    /// or blank a password is generated and returned to the caller. The new
    /// password must be changed at first sign-in.
    ///
    /// On success the target account is made local, activated and unlocked, and
    /// every passkey and any TOTP secret is cleared. An account that doesn't
    /// exist is reported as an error.
    /// </summary>
    public async Task<(bool ok, string? error, string? generatedPassword)> BreakGlassResetAsync(
        string upn, string[] bootstrapAdminUpns, string? newPassword, CancellationToken ct = default)
    {
        var norm = NormUpn(upn);
        if (!bootstrapAdminUpns.Select(NormUpn).Contains(norm))
            return (false,
                $"'{upn}' is not configured as a bootstrap admin (Authentication:BootstrapAdmins).",
                null);

        var user = await _db.AdminUsers.Include(u => u.WebAuthnCredentials)
                                       .FirstOrDefaultAsync(u => u.Upn == norm, ct);
        if (user is null)
            return (false, $"No account found for '{upn}'.", null);

        string? generated = null;
        if (string.IsNullOrWhiteSpace(newPassword))
        {
            generated = new PasswordGenerator().Generate(PasswordGenerator.DefaultLength);
            newPassword = generated;
        }
        else if (ValidatePassword(newPassword, await GetPasswordPolicyAsync(ct)) is { } err)
        {
            return (false, err, null);
        }

        // Promote to local account if the row was IdP-seeded — break-glass
        // inherently bypasses upstream identity so the local password is the
        // only way back in. The required-change flag forces an immediate
        // rotation on the operator's next visit.
        user.IsLocal = true;
        user.IsActive = true;
        user.PasswordHash = Syvanex.Autologon.Server.Auth.PasswordHasher.Hash(newPassword);
        user.MustChangePassword = true;
        user.BootstrapPasswordProtected = null; // deliberate — display only at first-run
        user.PasswordUpdatedAt = DateTimeOffset.UtcNow;
        user.FailedLoginCount = 0;
        user.LockoutEndUtc = null;

        user.MfaEnabled = false;
        user.TotpSecretProtected = null;
        user.TotpConfirmed = false;
        _db.WebAuthnCredentials.RemoveRange(user.WebAuthnCredentials);

        await _db.SaveChangesAsync(ct);
        _log.LogWarning("BREAK-GLASS: password and MFA reset for bootstrap admin '{Upn}' via local CLI recovery", norm);
        return (true, null, generated);
    }

    /// <summary>
    /// Returns the first-run bootstrap credential (UPN + plaintext password) for
    /// the login page to display, or null when none is stored or it can't be
    /// decrypted. Chooses the earliest-seeded bootstrap admin as the headline
    /// credential — that's almost always what an operator wants to see on a
    /// fresh install.
    /// </summary>
    public async Task<(string upn, string password)?> GetFirstRunCredentialAsync(CancellationToken ct = default)
    {
        var u = await _db.AdminUsers.AsNoTracking()
            .Where(u => u.IsLocal && u.IsActive && u.MustChangePassword && u.BootstrapPasswordProtected != null)
            .OrderBy(u => u.CreatedAt)
            .FirstOrDefaultAsync(ct);
        if (u?.BootstrapPasswordProtected is null or { Length: 0 }) return null;
        try { return (u.Upn ?? u.Email, AgentConfigService.DecryptPassword(u.BootstrapPasswordProtected)); }
        catch (Exception e) { _log.LogWarning(e, "Could not decrypt the first-run bootstrap password for '{Upn}'", u.Upn); return null; }
    }
}
