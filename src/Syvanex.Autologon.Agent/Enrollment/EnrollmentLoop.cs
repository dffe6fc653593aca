using System.Net;
using System.Security;
using Microsoft.Extensions.Logging;

namespace Syvanex.Autologon.Agent.Enrollment;

/// <summary>
/// Keeps attempting <see cref="EnrollmentClient.EnrollAsync"/> until it
/// succeeds. Between attempts it waits until the enrollment XML file changes,
/// the machine's domain membership changes, or the current wait runs out.
///
/// Backoff is by failure <em>kind</em>, not a single flat retry interval: a
/// network error or 5xx is worth another go within seconds-to-minutes, but a
/// 4xx or a failed CA pin is not something more retries alone can fix, so it
/// is only rechecked rarely or when the XML file changes.
/// </summary>
public sealed class EnrollmentLoop
{
    /// <summary>How often to check whether the XML file has appeared/changed.</summary>
    public static readonly TimeSpan PollForFile = TimeSpan.FromSeconds(10);

    /// <summary>Backoff after a transient failure; grows up to <see cref="MaxBackoff"/>.</summary>
    public static readonly TimeSpan FirstBackoff = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Doubling from 30 s gives waits of 30 s, 60 s, 120 s, 240 s, 480 s, and then 600 s for every
    /// later failure.
    /// </summary>
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Recheck interval after a "needs a new XML" rejection: the file might
    /// well have been replaced with a corrected one.
    /// </summary>
    public static readonly TimeSpan RejectedRecheck = TimeSpan.FromMinutes(30);

    private readonly string _enrollXmlPath;
    private readonly Func<string, EnrollmentXml> _loadXml;
    private readonly Func<EnrollmentXml, CancellationToken, Task<EnrollmentResult>> _enroll;
    private readonly AgentRuntime _runtime;
    private readonly ILogger _log;
    private readonly Func<bool>? _isDomainJoined;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public EnrollmentLoop(
        string enrollXmlPath,
        Func<string, EnrollmentXml> loadXml,
        Func<EnrollmentXml, CancellationToken, Task<EnrollmentResult>> enroll,
        AgentRuntime runtime,
        ILogger log,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<bool>? isDomainJoined = null)
    {
        _enrollXmlPath = enrollXmlPath;
        _loadXml = loadXml;
        _enroll = enroll;
        _runtime = runtime;
        _log = log;
        _isDomainJoined = isDomainJoined;
        _delay = delay ?? Task.Delay;
    }

    public enum FailureKind
    {
        /// <summary>Will keep failing until someone hands this box a fresh XML.</summary>
        NeedsNewXml,
        /// <summary>Worth retrying on its own (network, server errors, missing file, ...).</summary>
        Transient,
    }

    /// <summary>
    /// Decides <see cref="FailureKind"/> from an enrollment failure: a
    /// <see cref="SecurityException"/> (the server could not be pinned) or a
    /// 4xx other than 408/429 needs a new XML; everything else is transient.
    /// </summary>
    public static FailureKind Classify(Exception ex)
    {
        if (ex is SecurityException)
        {
            return FailureKind.NeedsNewXml;
        }

        // 408 and 429 are left out because they signal load or timing, not a bad token or XML, so
        // they stay transient.
        if (ex is HttpRequestException { StatusCode: { } status } &&
            (int)status is >= 400 and < 500 and not (int)HttpStatusCode.RequestTimeout and not (int)HttpStatusCode.TooManyRequests)
        {
            return FailureKind.NeedsNewXml;
        }

        return FailureKind.Transient;
    }

    /// <summary>
    /// Attempts enrollment until it succeeds or <paramref name="ct"/> is
    /// cancelled. Enrollment failures are reported and retried, not thrown;
    /// only cancellation ends the loop without a result.
    /// </summary>
    public async Task<EnrollmentResult> RunAsync(CancellationToken ct)
    {
        TimeSpan backoff = FirstBackoff;

        while (true)
        {
            ct.ThrowIfCancellationRequested();

            (DateTime Modified, long Length)? lastFingerprint = Fingerprint();

            TimeSpan wait;
            try
            {
                // Re-read fresh every iteration: a retry may mean the admin has
                // since dropped a corrected XML, or the network/CA is back.
                EnrollmentXml xml = _loadXml(_enrollXmlPath);
                EnrollmentResult result = await _enroll(xml, ct);
                _runtime.SetEnrollmentProblem(null);
                return result;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                FailureKind kind = Classify(ex);
                if (kind == FailureKind.NeedsNewXml)
                {
                    Report(kind, $"This agent's enrollment was rejected ({ex.GetType().Name}: {ex.Message}); this host will not enroll again until a corrected XML replaces '{_enrollXmlPath}'.", ex);
                    wait = RejectedRecheck;
                    // After a rejection the transient backoff starts over, so a later network
                    // failure is retried after 30 s again.
                    backoff = FirstBackoff;
                }
                else
                {
                    Report(kind, $"Enrollment using '{_enrollXmlPath}' failed: {ex.Message}", ex);
                    wait = backoff;
                    // Math.Min caps the growth at MaxBackoff, so repeated doubling never goes past
                    // ten minutes.
                    backoff = TimeSpan.FromSeconds(Math.Min(backoff.TotalSeconds * 2, MaxBackoff.TotalSeconds));
                }
            }

            await WaitForChangeAsync(lastFingerprint, wait, ct);
        }
    }

    private void Report(FailureKind kind, string message, Exception ex)
    {
        _runtime.SetEnrollmentProblem(message);

        if (kind == FailureKind.NeedsNewXml)
        {
            _log.LogError(ex, "{Message}", message);
        }
        else
        {
            _log.LogWarning(ex, "{Message}", message);
        }
    }

    private (DateTime Modified, long Length)? Fingerprint()
    {
        try
        {
            var info = new FileInfo(_enrollXmlPath);
            // A missing or unreadable file gives null. Going from null to an existing file, or the
            // other way, counts as a change and ends the wait.
            return info.Exists ? (info.LastWriteTimeUtc, info.Length) : null;
        }
        catch
        {
            return null;
        }
    }

    private async Task WaitForChangeAsync((DateTime Modified, long Length)? before, TimeSpan max, CancellationToken ct)
    {
        bool? joinedBefore = _isDomainJoined?.Invoke();
        TimeSpan waited = TimeSpan.Zero;
        // The wait advances in PollForFile steps, so it can run up to one step past max, for
        // example 30 s for a 25 s maximum.
        while (waited < max)
        {
            await _delay(PollForFile, ct);
            waited += PollForFile;

            if (Fingerprint() != before)
            {
                return;
            }

            // The domain check runs only when a probe was supplied. The state is captured once per
            // wait, so only a change during this wait triggers a retry.
            if (joinedBefore != null && _isDomainJoined!() != joinedBefore)
            {
                _log.LogInformation("Domain membership changed; retrying enrollment now.");
                return;
            }
        }
    }
}
