/*
 * Reads and writes one security-settings row through the injected context, and pushes its login
 * rate-limit and trusted-proxy values into static policy holders. GetAsync returns the stored row
 * untracked, or an unsaved default instance when none exists. Both save methods load the row
 * tracked, add one if it is missing, set fields and save. Only SaveAsync and ReloadAsync copy
 * values into the static policies; MFA checks read the database on each call.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Services;

public sealed class SecuritySettingsService
{
    private AutologonDbContext _db;

    public SecuritySettingsService(AutologonDbContext db)
    {
        _db = db;
    }

    public async Task<SecuritySettings> GetAsync(CancellationToken ct = default)
    {
        // AsNoTracking means edits to the returned object are not persisted by a later
        // SaveChangesAsync on this context.
        var row = await _db.SecuritySettings.AsNoTracking().FirstOrDefaultAsync(ct);
        if (row == null)
        {
            // Not seeded (fresh/old DB) — behave like defaults, but don't cache a phantom row:
            // create it lazily on the first save.
            row = new SecuritySettings { Id = SecuritySettings.SingletonId };
        }
        return row;
    }

    public async Task SaveAsync(
        bool lockoutEnabled, int maxFailedAttempts, int lockoutDurationMinutes, string? updatedBy, CancellationToken ct = default,
        bool loginRateLimitEnabled = true, int loginRateLimitMaxAttempts = 10, int loginRateLimitWindowMinutes = 5,
        int passwordMinLength = 10,
        bool passwordRequireUpperAndLower = false, bool passwordRequireDigit = false,
        bool passwordRequireSymbol = false,
        string trustedProxyIps = "", bool allowWorkgroupEnrollment = false)
    {
        // Tracked here, unlike GetAsync, so the assignments below are written by SaveChangesAsync.
        var row = await _db.SecuritySettings.FirstOrDefaultAsync(ct);
        if (row == null)
        {
            row = new SecuritySettings { Id = SecuritySettings.SingletonId };
            _db.SecuritySettings.Add(row);
        }

        row.LockoutEnabled = lockoutEnabled;
        // Values below 1 are raised to 1, e.g. 0 or -3 becomes 1, so a count or duration is never
        // zero.
        row.MaxFailedAttempts = Math.Max(1, maxFailedAttempts);
        row.LockoutDurationMinutes = Math.Max(1, lockoutDurationMinutes);
        row.LoginRateLimitEnabled = loginRateLimitEnabled;
        row.LoginRateLimitMaxAttempts = Math.Max(1, loginRateLimitMaxAttempts);
        row.LoginRateLimitWindowMinutes = Math.Max(1, loginRateLimitWindowMinutes);
        // Floor of 6: a requested length of 4 is stored as 6.
        row.PasswordMinLength = Math.Max(6, passwordMinLength);
        row.PasswordRequireUpperAndLower = passwordRequireUpperAndLower;
        row.PasswordRequireDigit = passwordRequireDigit;
        row.PasswordRequireSymbol = passwordRequireSymbol;
        // Null is turned into an empty string, and surrounding whitespace is dropped before
        // storage and parsing.
        row.TrustedProxyIps = (trustedProxyIps ?? "").Trim();
        row.AllowWorkgroupEnrollment = allowWorkgroupEnrollment;
        row.UpdatedAt = DateTimeOffset.UtcNow;
        row.UpdatedBy = updatedBy;
        await _db.SaveChangesAsync(ct);
        // Runs only after the write succeeds, so a failed save leaves the in-memory policies on
        // their old values.
        Apply(row);
    }

    public async Task SaveMfaAsync(bool mfaRequired, bool mfaLocalOnly, string? updatedBy, CancellationToken ct = default)
    {
        var row = await _db.SecuritySettings.FirstOrDefaultAsync(ct);
        if (row == null)
        {
            row = new SecuritySettings { Id = SecuritySettings.SingletonId };
            _db.SecuritySettings.Add(row);
        }

        row.MfaRequired = mfaRequired;
        row.MfaLocalOnly = mfaLocalOnly;
        row.UpdatedAt = DateTimeOffset.UtcNow;
        row.UpdatedBy = updatedBy;
        // No Apply call, because the MFA fields feed no static policy.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Whether password login must be followed by a TOTP challenge for this request origin.</summary>
    public async Task<bool> MfaRequiredForAsync(bool isLocal, CancellationToken ct = default)
    {
        var s = await GetAsync(ct);
        if (!s.MfaRequired)
        {
            return false;
        }

        // With MfaLocalOnly set, only local requests are challenged: isLocal false gives false.
        return s.MfaLocalOnly ? isLocal : true;
    }

    // ----- policy bridge -----

    /// <summary>Loads the policy from DB and applies it.</summary>
    public async Task ReloadAsync(CancellationToken ct = default)
    {
        var s = await GetAsync(ct);
        Apply(s);
    }

    private static void Apply(SecuritySettings s)
    {
        // These are process-wide static values, shared by every reader.
        LoginRateLimitPolicy.Enabled = s.LoginRateLimitEnabled;
        LoginRateLimitPolicy.MaxAttempts = s.LoginRateLimitMaxAttempts;
        LoginRateLimitPolicy.WindowMinutes = s.LoginRateLimitWindowMinutes;
        // The proxy list is parsed once here instead of on each request.
        TrustedProxyPolicy.TrustedProxies = TrustedProxyPolicy.Parse(s.TrustedProxyIps);
    }
}
