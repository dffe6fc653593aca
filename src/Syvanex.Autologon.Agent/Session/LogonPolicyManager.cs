using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Syvanex.Autologon.Agent.Store;

namespace Syvanex.Autologon.Agent.Session;

/// <summary>
/// Applies (and restores the originals of) machine-wide Windows policy the kiosk toggles
/// put under the service's control — <c>DisableCAD</c> ("Handle Ctrl-Alt-Del") and
/// <c>LegalNoticeCaption</c>/<c>LegalNoticeText</c> ("Handle legal notice") — and touches
/// the native-auto-logon fight when a credential is deployed.
/// <para>
/// <b>Policy model.</b> The first time a toggle forces a value, the machine's original is
/// backed up and the group is marked as managed. Toggle OFF restores the exact pre-agent
/// value only for a managed group; a value the agent never forced is left alone — the agent
/// only ever puts back what it took. The backup survives the process, so
/// <see cref="RestoreOriginals"/> can undo a half-switched kiosk later.
/// </para>
/// <para>
/// <b>Native auto-logon fight.</b> A working kiosk credential means this product now signs the
/// user in; Windows' own <c>AutoAdminLogon</c>/<c>DefaultUserName</c>/<c>DefaultPassword</c>
/// writer would race it at boot, and (more importantly) leaves plaintext creds on the box.
/// While a credential is deployed and suppression is on, the agent sets
/// <c>AutoAdminLogon</c> to <c>"0"</c> (backed up the same way) — and loudly warns about the
/// leftover plaintext <c>DefaultPassword</c> if one exists (that value is the SYSTEM admin's to
/// remove; this product does not delete credentials it did not create).
/// </para>
/// <para>
/// Elevation: every write here is HKLM policy/Winlogon — SYSTEM-only territory.
/// </para>
/// </summary>
public sealed class LogonPolicyManager
{
    public const string DefaultPolicyKeyPath =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
    public const string DefaultBackupKeyPath = @"SOFTWARE\Syvanex\AutologonManager\LogonPolicyBackup";
    public const string DefaultWinlogonKeyPath =
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";

    private const string DisableCad = "DisableCAD";
    private const string AutoAdminLogon = "AutoAdminLogon";
    private const string DefaultPassword = "DefaultPassword";
    private const string DefaultUserName = "DefaultUserName";
    private const string LegalNoticeCaption = "LegalNoticeCaption";
    private const string LegalNoticeText = "LegalNoticeText";

    private readonly ILogger _log;
    private readonly RegistryKey _root;
    private readonly string _policyKeyPath;
    private readonly string _backupKeyPath;
    private readonly string _winlogonKeyPath;

    /// <param name="root">Base key (HKLM in production; injectable so tests use HKCU).</param>
    public LogonPolicyManager(
        ILogger log, RegistryKey? root = null,
        string? policyKeyPath = null, string? backupKeyPath = null, string? winlogonKeyPath = null)
    {
        _log = log;
        _root = root ?? Registry.LocalMachine;
        _policyKeyPath = policyKeyPath ?? DefaultPolicyKeyPath;
        _backupKeyPath = backupKeyPath ?? DefaultBackupKeyPath;
        _winlogonKeyPath = winlogonKeyPath ?? DefaultWinlogonKeyPath;
    }

    /// <summary>Applies the stored toggles. A failure (locked-down machine, access denied) is
    /// logged and does not take the kiosk down.</summary>
    public void Apply(StoredConfig cfg)
    {
        if (cfg is null)
        {
            return;
        }
        try
        {
            // The three steps run in order inside one try, so a throw in the Ctrl-Alt-Del step
            // skips the legal-notice and auto-logon steps for this call.
            ApplyCtrlAltDel(cfg.HandleCtrlAltDel);
            ApplyLegalNotice(cfg.HandleLegalNotice);
            // The flag is true for any deployed credential, whether or not it ever signs in;
            // suppression keys only off its presence.
            ApplyNativeAutoLogonSuppression(cfg.SuppressNativeAutoLogon, cfg.Credential is not null);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to apply logon policy (DisableCAD / legal notice / native auto-logon)");
        }
    }

    /// <summary>
    /// Puts every agent-managed policy back to how the machine was, deletes the backup, and
    /// reports what was done. When there is no backup it returns a zero report without
    /// touching anything.
    /// </summary>
    public RestoreReport RestoreOriginals()
    {
        var actions = new List<string>();
        var restored = 0;
        var failed = 0;

        try
        {
            using RegistryKey? backup = _root.OpenSubKey(_backupKeyPath, writable: true);
            if (backup is null)
            {
                // No backup key means no toggle ever ran, so the report says the backup was not
                // removed even though none exists.
                return new RestoreReport(0, 0, false, actions); // never switched on: nothing to undo
            }

            // (marker, policy key path, [(prefix, name, kind)…]) per backed-up group.
            var groups = new (string Prefix, string KeyPath,
                        (string Prefix, string Name, RegistryValueKind Kind)[] Values)[]
            {
                ("Cad.Managed", _policyKeyPath,
                    new[] { (Prefix: "Cad", Name: DisableCad, Kind: RegistryValueKind.DWord) }),
                ("Legal.Managed", _policyKeyPath,
                    new[]
                    {
                        (Prefix: "Legal.Caption", Name: LegalNoticeCaption, Kind: RegistryValueKind.String),
                        (Prefix: "Legal.Text", Name: LegalNoticeText, Kind: RegistryValueKind.String),
                    }),
                ("NativeAutoLogon.Managed", _winlogonKeyPath,
                    new[] { (Prefix: "NativeAutoLogon", Name: AutoAdminLogon, Kind: RegistryValueKind.String) }),
            };

            foreach ((string marker, string policyPath, var values) in groups)
            {
                // Only a DWORD of exactly 1 counts as managed; a missing marker, a string "1" or
                // any other number leaves the group untouched.
                if (backup.GetValue(marker) is not int managed || managed != 1)
                {
                    continue; // this group was never forced by the agent: not ours to undo
                }
                try
                {
                    using RegistryKey policy = _root.CreateSubKey(policyPath)
                        ?? throw new InvalidOperationException($"Cannot open {policyPath}");
                    foreach ((string prefix, string name, RegistryValueKind kind) in values)
                    {
                        bool present = backup.GetValue(prefix + ".Present") is int p && p == 1;
                        object? original = backup.GetValue(prefix + ".Value");
                        // A backup value of the wrong registry type is treated as "not present",
                        // so the policy value is deleted rather than written with a mismatched
                        // kind.
                        bool typeMatches = kind is RegistryValueKind.DWord ? original is int : original is string;
                        if (present && typeMatches)
                        {
                            policy.SetValue(name, original!, kind);
                            actions.Add($"restored {name}");
                        }
                        else
                        {
                            policy.DeleteValue(name, throwOnMissingValue: false);
                            actions.Add($"removed {name} (not present originally)");
                        }
                    }
                    // Backup entries are cleared only after every value in the group was written,
                    // so a throw midway keeps the whole group's backup for a later retry.
                    foreach ((string prefix, _, _) in values)
                    {
                        backup.DeleteValue(prefix + ".Present", throwOnMissingValue: false);
                        backup.DeleteValue(prefix + ".Value", throwOnMissingValue: false);
                    }
                    // The marker goes last: if an earlier delete throws, the group still reads as
                    // managed and will be retried.
                    backup.DeleteValue(marker, throwOnMissingValue: false);
                    restored++;
                }
                catch (Exception ex)
                {
                    failed++;
                    actions.Add($"FAILED {marker}: {ex.Message}");
                    _log.LogWarning(ex, "Could not restore logon policy group {Group}; backup kept", marker);
                }
            }
        }
        catch (Exception ex)
        {
            // A failure opening or reading the backup key counts as one failure, so the backup key
            // is kept.
            failed++;
            actions.Add($"FAILED: {ex.Message}");
            _log.LogWarning(ex, "Could not read the logon policy backup");
        }

        bool backupRemoved = false;
        // The backup tree is removed only when no group failed; one failed group keeps every
        // remaining backup value in place.
        if (failed == 0)
        {
            try
            {
                _root.DeleteSubKeyTree(_backupKeyPath, throwOnMissingSubKey: false);
                backupRemoved = true;
                actions.Add("removed backup key");
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Could not delete the logon policy backup key");
            }
        }

        return new RestoreReport(restored, failed, backupRemoved, actions);
    }

    /// <param name="Restored">Policy groups put back to their original values and removed from the backup.</param>
    /// <param name="Failed">Groups/steps that could not be undone (backup key kept for retry).</param>
    /// <param name="BackupRemoved">The whole backup key was deleted (restore fully complete).</param>
    /// <param name="Actions">Human-readable trail of every step taken.</param>
    public sealed record RestoreReport(int Restored, int Failed, bool BackupRemoved, IReadOnlyList<string> Actions);

    /// <summary>
    /// AutoAdminLogon: while a credential is deployed and suppression is on, park
    /// Windows' own auto-logon at "0" (backing the original up once); when suppression turns
    /// off or no credential is deployed, put the backed-up value back. This is the whole
    /// point of the "Suppress native auto-logon" toggle — see the class remarks.
    /// </summary>
    private void ApplyNativeAutoLogonSuppression(bool suppress, bool credentialDeployed)
    {
        using RegistryKey winlogon = _root.CreateSubKey(_winlogonKeyPath)
            ?? throw new InvalidOperationException($"Cannot open {_winlogonKeyPath}");
        using RegistryKey backup = _root.CreateSubKey(_backupKeyPath)
            ?? throw new InvalidOperationException($"Cannot open {_backupKeyPath}");

        // Missing marker reads as null and compares false, so the first forcing call records the
        // original; a string marker also throws here on the cast.
        bool managed = (int?)backup.GetValue("NativeAutoLogon.Managed") == 1;

        if (suppress && credentialDeployed)
        {
            // The original is captured only once; later calls must not overwrite it with the "0"
            // the agent itself wrote.
            if (!managed)
            {
                // Only a string AutoAdminLogon is recorded as present; a DWORD or other kind is
                // backed up as absent and will be deleted on restore.
                BackupString(backup, "NativeAutoLogon", winlogon.GetValue(AutoAdminLogon));
                backup.SetValue("NativeAutoLogon.Managed", 1, RegistryValueKind.DWord);
            }
            string? current = winlogon.GetValue(AutoAdminLogon) as string;
            // Writing and warning only on change keeps repeated Apply calls from logging the same
            // warning every cycle.
            if (!string.Equals(current, "0", StringComparison.Ordinal))
            {
                winlogon.SetValue(AutoAdminLogon, "0", RegistryValueKind.String);
                _log.LogWarning("Disabled Windows' native auto-logon (AutoAdminLogon was '{Was}') because this machine now has a managed credential - the two would fight over who signs in at boot", current ?? "(unset)");
                // A plaintext DefaultPassword remaining is the loudest possible signal: the
                // admin believes the agent's sealed credential is the only one, but the old
                // Microsoft-AutoLogon password is still sitting in the registry (readable by anyone
                // with HKLM access). The agent never writes it and will not delete an admin's
                // credential, so this is non-actionable except to tell the operator.
                string? leftover = winlogon.GetValue(DefaultPassword) as string;
                // The leftover-password check runs only in the call that flips AutoAdminLogon to
                // "0", so it is reported once per change, not every Apply.
                if (!string.IsNullOrEmpty(leftover))
                {
                    string leftoverUser = winlogon.GetValue(DefaultUserName) as string ?? "(unknown)";
                    _log.LogWarning("A plaintext DefaultPassword remains under {Key} for '{User}'. Native auto-logon is now off so it is unused, but the value is still readable on this machine. Removing it (and reviewing that account) is a system administrator action - this product will not delete a credential it did not create", _winlogonKeyPath, leftoverUser);
                }
            }
            return;
        }

        // Reached when suppression is off or no credential is deployed; either one restores the
        // original while the group is managed.
        if (managed)
        {
            RestoreString(winlogon, backup, "NativeAutoLogon", AutoAdminLogon);
            backup.DeleteValue("NativeAutoLogon.Managed", throwOnMissingValue: false);
            _log.LogInformation("Native auto-logon suppression OFF: restored the original AutoAdminLogon");
        }
    }

    /// <summary>
    /// DisableCAD "Handle Ctrl-Alt-Del". ON → DisableCAD=1 (the classic kiosk switch: no
    /// "press Ctrl+Alt+Del to sign in" gate); OFF → the recorded original (restored, or
    /// removed when the value wasn't there).
    /// </summary>
    private void ApplyCtrlAltDel(bool suppressCad)
    {
        using RegistryKey policy = _root.CreateSubKey(_policyKeyPath)
            ?? throw new InvalidOperationException($"Cannot open {_policyKeyPath}");
        using RegistryKey backup = _root.CreateSubKey(_backupKeyPath)
            ?? throw new InvalidOperationException($"Cannot open {_backupKeyPath}");

        bool managed = (int?)backup.GetValue("Cad.Managed") == 1;

        if (suppressCad)
        {
            if (!managed)
            {
                // The original is read before the write below, so the backup holds the machine's
                // value, not the agent's.
                BackupDword(backup, "Cad", policy.GetValue(DisableCad));
                backup.SetValue("Cad.Managed", 1, RegistryValueKind.DWord);
            }
            // Any value other than DWORD 1, including a string "1", is rewritten as DWORD 1.
            if (policy.GetValue(DisableCad) is not 1)
            {
                policy.SetValue(DisableCad, 1, RegistryValueKind.DWord);
                _log.LogInformation("Handle Ctrl-Alt-Del ON: set DisableCAD=1 (no secure-attention prompt)");
            }
        }
        else if (managed)
        {
            // Restoring deletes DisableCAD when it was absent or not a DWORD originally, rather
            // than leaving the agent's 1 in place.
            RestoreDword(policy, backup, "Cad", DisableCad);
            backup.DeleteValue("Cad.Managed", throwOnMissingValue: false);
            _log.LogInformation("Handle Ctrl-Alt-Del OFF: restored original DisableCAD");
        }
    }

    /// <summary>
    /// "Handle legal notice": clears <c>LegalNoticeCaption</c>/<c>LegalNoticeText</c> (the
    /// pre-logon legal banner) when ON, restoring the originals when OFF.
    /// </summary>
    private void ApplyLegalNotice(bool suppressNotice)
    {
        using RegistryKey policy = _root.CreateSubKey(_policyKeyPath)
            ?? throw new InvalidOperationException($"Cannot open {_policyKeyPath}");
        using RegistryKey backup = _root.CreateSubKey(_backupKeyPath)
            ?? throw new InvalidOperationException($"Cannot open {_backupKeyPath}");

        bool managed = (int?)backup.GetValue("Legal.Managed") == 1;

        if (suppressNotice)
        {
            if (!managed)
            {
                // Both legal values are backed up before either is deleted, so a restore can bring
                // back a caption without its text and vice versa.
                BackupString(backup, "Legal.Caption", policy.GetValue(LegalNoticeCaption));
                BackupString(backup, "Legal.Text", policy.GetValue(LegalNoticeText));
                backup.SetValue("Legal.Managed", 1, RegistryValueKind.DWord);
            }
            // The non-short-circuit | makes both deletes run; with || the text would survive
            // whenever the caption was removed.
            bool changed = DeleteIfPresent(policy, LegalNoticeCaption) | DeleteIfPresent(policy, LegalNoticeText);
            if (changed)
            {
                _log.LogInformation("Handle legal notice ON: cleared LegalNoticeCaption/Text (no pre-logon banner)");
            }
        }
        else if (managed)
        {
            RestoreString(policy, backup, "Legal.Caption", LegalNoticeCaption);
            RestoreString(policy, backup, "Legal.Text", LegalNoticeText);
            backup.DeleteValue("Legal.Managed", throwOnMissingValue: false);
            _log.LogInformation("Handle legal notice OFF: restored original LegalNoticeCaption/Text");
        }
    }

    // --- backup helpers: remember-if-present marker pairs --------

    private static void BackupDword(RegistryKey backup, string prefix, object? original)
    {
        // Present=0 with no Value means "was absent": restore then deletes the policy value
        // instead of writing one.
        if (original is int v)
        {
            backup.SetValue(prefix + ".Present", 1, RegistryValueKind.DWord);
            backup.SetValue(prefix + ".Value", v, RegistryValueKind.DWord);
        }
        else
        {
            backup.SetValue(prefix + ".Present", 0, RegistryValueKind.DWord);
            backup.DeleteValue(prefix + ".Value", throwOnMissingValue: false);
        }
    }

    private static void BackupString(RegistryKey backup, string prefix, object? original)
    {
        if (original is string s)
        {
            backup.SetValue(prefix + ".Present", 1, RegistryValueKind.DWord);
            backup.SetValue(prefix + ".Value", s, RegistryValueKind.String);
        }
        else
        {
            backup.SetValue(prefix + ".Present", 0, RegistryValueKind.DWord);
            backup.DeleteValue(prefix + ".Value", throwOnMissingValue: false);
        }
    }

    private static void RestoreDword(RegistryKey policy, RegistryKey backup, string prefix, string valueName)
    {
        // Present=1 with no matching Value falls through to delete, so a damaged backup never
        // writes a guessed value.
        if ((int?)backup.GetValue(prefix + ".Present") == 1 && backup.GetValue(prefix + ".Value") is int v)
        {
            policy.SetValue(valueName, v, RegistryValueKind.DWord);
        }
        else
        {
            policy.DeleteValue(valueName, throwOnMissingValue: false);
        }
        // Per-value backup entries are dropped after the restore; the caller removes the group
        // marker afterwards.
        backup.DeleteValue(prefix + ".Present", throwOnMissingValue: false);
        backup.DeleteValue(prefix + ".Value", throwOnMissingValue: false);
    }

    private static void RestoreString(RegistryKey policy, RegistryKey backup, string prefix, string valueName)
    {
        if ((int?)backup.GetValue(prefix + ".Present") == 1 && backup.GetValue(prefix + ".Value") is string s)
        {
            policy.SetValue(valueName, s, RegistryValueKind.String);
        }
        else
        {
            policy.DeleteValue(valueName, throwOnMissingValue: false);
        }
        backup.DeleteValue(prefix + ".Present", throwOnMissingValue: false);
        backup.DeleteValue(prefix + ".Value", throwOnMissingValue: false);
    }

    private static bool DeleteIfPresent(RegistryKey key, string valueName)
    {
        // GetValue returns null only when the value is missing, so this also catches an empty
        // string and reports it as a change.
        if (key.GetValue(valueName) is null)
        {
            return false;
        }
        key.DeleteValue(valueName, throwOnMissingValue: false);
        return true;
    }
}
