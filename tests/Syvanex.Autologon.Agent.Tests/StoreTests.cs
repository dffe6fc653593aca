/*
 * Tests LocalAgentStore persistence and the StoredConfig licence rules. Written configs are
 * reloaded through a second store instance, and the raw JSON on disk is inspected. The tests check
 * that a corrupt file leaves the in-memory config alone, and that the autologon failure marker is
 * cleared only when the credential changes. LicenseAllowsAutoLogon and ObserveClock are driven
 * with fixed times offset from T0.
 */
using System.Text;
using System.Text.Json.Nodes;
using Syvanex.Autologon.Agent.Store;

namespace Syvanex.Autologon.Agent.Tests;

public class StoreTests
{
    /// <summary>
    /// A fixed instant, so deadlines and watermarks in the theory are exact minute offsets.
    /// </summary>
    static readonly DateTimeOffset T0 = new(2026, 5, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Fills both the active and the staged credential, so a round trip must carry both passwords
    /// and the staged version.
    /// </summary>
    static StoredConfig Config(string password = "S3cret!") => new()
    {
        ConfigVersion = 4,
        ConfigHash = "h4",
        AutoLogon = true,
        CloseProgramsBeforeLogoff = false,
        LicenseCheckDeadlineUtc = T0.AddDays(3),
        Credential = new StoredCredential { Type = "LocalAccount", Username = "kiosk", Password = password },
        StagedCredential = new StoredCredential { Type = "LocalAccount", Username = "kiosk", Password = "next" },
        StagedConfigVersion = 5,
    };

    [Fact]
    public void Write_then_load_in_a_new_store_round_trips_with_passwords_sealed_on_disk()
    {
        using var dir = new TempDataDir();
        new LocalAgentStore(dir.Path).Write(Config());

        var reloaded = new LocalAgentStore(dir.Path);
        Assert.True(reloaded.TryLoad());
        var c = reloaded.Current!;
        Assert.Equal((4L, "h4", true, false, "S3cret!", "next", 5L),
            (c.ConfigVersion, c.ConfigHash, c.AutoLogon, c.CloseProgramsBeforeLogoff, c.Credential!.Password, c.StagedCredential!.Password, c.StagedConfigVersion));

        // On disk the password is only in its sealed field: DPAPI on Windows, as it is elsewhere.
        var json = File.ReadAllText(Path.Combine(dir.Path, LocalAgentStore.FileName));
        // No plain Password property is written; only PasswordProtected holds the password.
        Assert.DoesNotContain("\"Password\"", json);
        var sealedBytes = Convert.FromBase64String(JsonNode.Parse(json)!["Credential"]!["PasswordProtected"]!.GetValue<string>());
        // On Windows the sealed bytes differ from the UTF-8 password; on other systems they are
        // the plain UTF-8 bytes.
        Assert.Equal(!OperatingSystem.IsWindows(), sealedBytes.SequenceEqual(Encoding.UTF8.GetBytes("S3cret!")));
    }

    [Fact]
    public void TryLoad_of_a_corrupt_file_fails_and_keeps_the_config_in_memory()
    {
        using var dir = new TempDataDir();
        var store = new LocalAgentStore(dir.Path);
        store.Write(Config());
        File.WriteAllText(Path.Combine(dir.Path, LocalAgentStore.FileName), "{not json");

        // The failed load returns false and leaves Current as the last config written, version 4.
        Assert.False(store.TryLoad());
        Assert.Equal(4, store.Current!.ConfigVersion);
    }

    [Fact]
    public void A_new_credential_clears_the_autologon_failure_marker_and_the_same_one_keeps_it()
    {
        using var dir = new TempDataDir();
        var marker = Path.Combine(dir.Path, AutoLogonFailureMarker.FileName);
        var store = new LocalAgentStore(dir.Path);
        store.Write(Config());
        File.WriteAllText(marker, "status=0xC000006D\nsubstatus=0xC000006A");

        // An unchanged credential leaves the marker in place.
        store.Write(Config());                       // same credential, e.g. a watermark save
        Assert.True(File.Exists(marker));

        // Changing the password on the current object and writing it back counts as a new
        // credential, so the marker is deleted.
        store.Current!.Credential!.Password = "new"; // edited in place, as reset-password does
        store.Write(store.Current);
        Assert.False(File.Exists(marker));
    }

    /// <summary>
    /// For example, deadline 60 and now 61 gives false. With watermark 120 and now 0, the watermark
    /// stands in for the clock, which is still past deadline 60.
    /// </summary>
    [Theory]
    [InlineData(true, null, null, 0, true)]      // seat, no deadline
    [InlineData(false, null, null, 0, false)]    // no seat
    [InlineData(true, 60, null, 0, true)]        // before the deadline
    [InlineData(true, 60, null, 61, false)]      // past the deadline while offline
    [InlineData(true, 60, 120, 0, false)]        // clock turned back below the watermark: still past
    public void LicenseAllowsAutoLogon_applies_seat_deadline_and_rollback_guard(
        bool licensed, int? deadlineMin, int? watermarkMin, int nowMin, bool expected)
    {
        var c = new StoredConfig
        {
            LicensedForAutoLogon = licensed,
            LicenseCheckDeadlineUtc = deadlineMin is { } d ? T0.AddMinutes(d) : null,
            MaxSeenUtc = watermarkMin is { } w ? T0.AddMinutes(w) : null,
        };
        Assert.Equal(expected, c.LicenseAllowsAutoLogon(T0.AddMinutes(nowMin)));
    }

    [Fact]
    public void ObserveClock_only_raises_the_watermark()
    {
        // An earlier observation after a later one leaves the watermark at the later time.
        var c = new StoredConfig();
        c.ObserveClock(T0.AddHours(2));
        c.ObserveClock(T0);
        Assert.Equal(T0.AddHours(2), c.MaxSeenUtc);
    }
}
