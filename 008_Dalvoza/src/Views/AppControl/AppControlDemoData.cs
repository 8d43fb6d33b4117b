/*
 * Builds a fixed batch of fake block and audit events (four groups: 53 Chrome, 12 unsigned tool,
 * 30 Microsoft, 4 driver, 99 in all) and wraps them as policy evaluations, with or without a
 * disposition. Events() creates a new list on each call, with timestamps relative to the current
 * time. Evaluations and EvaluationsWithDispositions each call it again and get their own events.
 * Device ids restart at zero in every group, so demo-device-000 to demo-device-003 appear in all
 * four groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalvoza.Models;

namespace Dalvoza.Views.AppControl;

/// <summary>
/// Canned block / audit events so the App Control workflow can be demonstrated without a
/// tenant, a sensor, or an endpoint.
/// </summary>
internal static class AppControlDemoData
{
    /// <summary>
    /// ActionType values: three groups use Blocked, and only the Microsoft group uses Audited.
    /// </summary>
    private const string Blocked = "AppControlCodeIntegrityPolicyBlocked";
    private const string Audited = "AppControlCodeIntegrityPolicyAudited";

    /// <summary>
    /// Returns the events grouped in order (Chrome, tool, Microsoft, driver), not sorted by time.
    /// </summary>
    public static List<AdvancedHuntingEvent> Events()
    {
        var events = new List<AdvancedHuntingEvent>();
        // All groups are spaced from this one base three days back, so they overlap in time. The
        // latest events are Chrome at 52 × 7 = 364 minutes, Microsoft at 29 × 11 = 319, tool at 11
        // × 23 = 253 and driver at 3 × 41 = 123 minutes.
        var baseTime = DateTime.UtcNow.AddDays(-3);

        // Google Chrome — signed; identified by its issuer and publisher TBS hashes.
        for (int d = 0; d < 53; d++)
        {
            // Every Chrome event carries the same SHA256 and TBS hashes and differs only in
            // device, correlation id and time; for example, d = 7 gives demo-device-007,
            // DEMO-WKS-007 and demo-chrome-7.
            events.Add(new AdvancedHuntingEvent
            {
                ActionType = Blocked,
                DeviceId = $"demo-device-{d:D3}",
                DeviceName = $"DEMO-WKS-{d:D3}",
                EtwCorrelationId = $"demo-chrome-{d}",
                Timestamp = baseTime.AddMinutes(d * 7),
                PublisherName = "Google LLC",
                IssuerName = "DigiCert Trusted G4 Code Signing RSA4096 SHA384 2021 CA1",
                IssuerTBSHash = "demo-issuer-google",
                PublisherTBSHash = "demo-publisher-google",
                ProductName = "Google Chrome",
                OriginalFileName = "chrome_installer.exe",
                FileName = "chrome_installer.exe",
                FileVersion = "121.0.6167.85",
                SHA256 = "demo-hash-chrome",
                FolderPath = @"C:\Program Files\Google\Chrome\Application",
            });
        }

        // An unsigned utility — only the hash identifies it.
        for (int d = 0; d < 12; d++)
        {
            // No publisher, issuer or TBS hash is set here, and the hash varies with the index (d
            // = 4 gives demo-hash-tool-4), so this group holds 12 distinct file hashes for one
            // product.
            events.Add(new AdvancedHuntingEvent
            {
                ActionType = Blocked,
                DeviceId = $"demo-device-{d:D3}",
                DeviceName = $"DEMO-WKS-{d:D3}",
                EtwCorrelationId = $"demo-tool-{d}",
                Timestamp = baseTime.AddMinutes(d * 23),
                ProductName = "ScreenGrabber",
                OriginalFileName = "screengrabber.exe",
                FileName = "screengrabber.exe",
                SHA256 = $"demo-hash-tool-{d}",
                FolderPath = @"C:\Users\demo.user\AppData\Local\Temp\ScreenGrabber",
            });
        }

        // A Microsoft-signed binary, audited rather than blocked.
        for (int d = 0; d < 30; d++)
        {
            // One shared hash across 30 devices, with Audited as its action type.
            events.Add(new AdvancedHuntingEvent
            {
                ActionType = Audited,
                DeviceId = $"demo-device-{d:D3}",
                DeviceName = $"DEMO-WKS-{d:D3}",
                EtwCorrelationId = $"demo-ms-{d}",
                Timestamp = baseTime.AddMinutes(d * 11),
                PublisherName = "Microsoft Corporation",
                IssuerName = "Microsoft Windows Production PCA 2011",
                IssuerTBSHash = "demo-issuer-microsoft",
                PublisherTBSHash = "demo-publisher-microsoft",
                ProductName = "Microsoft Windows",
                OriginalFileName = "powershell.exe",
                FileName = "powershell.exe",
                FileVersion = "10.0.26100.1",
                SHA256 = "demo-hash-powershell",
                FolderPath = @"C:\Windows\System32\WindowsPowerShell\v1.0",
            });
        }

        // A third‑party kernel driver, signed by its publisher.
        for (int d = 0; d < 4; d++)
        {
            // Only four events, on devices 000 to 003, all sharing one hash and one publisher.
            events.Add(new AdvancedHuntingEvent
            {
                ActionType = Blocked,
                DeviceId = $"demo-device-{d:D3}",
                DeviceName = $"DEMO-WKS-{d:D3}",
                EtwCorrelationId = $"demo-drv-{d}",
                Timestamp = baseTime.AddMinutes(d * 41),
                PublisherName = "Contoso Peripherals Ltd",
                IssuerName = "Sectigo Public Code Signing CA R36",
                IssuerTBSHash = "demo-issuer-contoso",
                PublisherTBSHash = "demo-publisher-contoso",
                ProductName = "Contoso Input Driver",
                OriginalFileName = "ctsinput.sys",
                FileName = "ctsinput.sys",
                FileVersion = "3.2.1.0",
                SHA256 = "demo-hash-driver",
                FolderPath = @"C:\Windows\System32\drivers",
            });
        }

        // The caller owns the returned list, since each call builds a new one.
        return events;
    }

    /// <summary>Every demo event wrapped in an evaluation without a disposition.</summary>
    public static List<AdvancedHuntingPolicyEvaluation> Evaluations() =>
        Events().Select(e => new AdvancedHuntingPolicyEvaluation { Event = e }).ToList();

    /// <summary>
    /// Evaluations that carry a disposition: Microsoft-signed events are built in, kernel-mode
    /// events defer to the publisher block rule, and the rest are allowed.
    /// </summary>
    public static List<AdvancedHuntingPolicyEvaluation> EvaluationsWithDispositions() =>
        Events()
            .Select(e => new AdvancedHuntingPolicyEvaluation
            {
                Event = e,
                Disposition = DispositionFor(e),
            })
            .ToList();

    /// <summary>
    /// The checks run in order, so an event that is both Microsoft-signed and kernel-mode gets
    /// BuiltIn. Only events that are neither get AllowedBySelectedPolicy.
    /// </summary>
    private static AppControlDisposition DispositionFor(AdvancedHuntingEvent ev) =>
        ev.IsMicrosoftSigned ? AppControlDisposition.BuiltIn
        : ev.IsKernelMode ? AppControlDisposition.DeferToPublisherBlockRule
        : AppControlDisposition.AllowedBySelectedPolicy;
}
