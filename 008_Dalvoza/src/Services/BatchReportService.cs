using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Dalvoza.Models;

namespace Dalvoza.Services;

/// <summary>
/// Runs the Quick Report export against a list of machines sequentially, writing
/// one report per host.
/// </summary>
public sealed class BatchReportService
{
    /// <summary>
    /// Export every host in <paramref name="request"/>. A host that times out or
    /// errors is recorded in the returned results rather than aborting the batch.
    /// </summary>
    public async Task<IReadOnlyList<MachineResult>> RunAsync(
        BatchRequest request,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        var results = new List<MachineResult>();
        Directory.CreateDirectory(request.OutputDirectory);

        // The current remote target is captured so the finally block can restore it even when a
        // host fails or the batch is cancelled.
        var previousTarget = RemoteTargetContext.Host;
        try
        {
            var index = 0;
            foreach (var rawMachine in request.Machines)
            {
                ct.ThrowIfCancellationRequested();
                index++;
                var host = rawMachine.Trim();
                // Blank entries are skipped but still advance the index, so the progress counter
                // stays aligned with the request list and its total.
                if (host.Length == 0) continue;

                progress?.Report($"[{index}/{request.Machines.Count}] {host}: collecting…");

                try
                {
                    var machine = await RunOneAsync(host, request, ct).ConfigureAwait(false);
                    results.Add(machine);
                    progress?.Report(machine.Success
                        ? $"[{index}/{request.Machines.Count}] {host}: done."
                        : $"[{index}/{request.Machines.Count}] {host}: FAILED - {machine.Error}");
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw; // propagate so the caller stops cleanly
                }
                catch (Exception ex)
                {
                    results.Add(new MachineResult(host, false, Array.Empty<string>(), ex.Message));
                    progress?.Report($"[{index}/{request.Machines.Count}] {host}: FAILED - {ex.Message}");
                }
            }
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so per-host target and credential
            // state never outlives the batch.
            RemoteTargetContext.Set(previousTarget);
            // Don't leave the last host's admin credentials sitting in memory.
            RemoteCredentialContext.Clear();
        }

        return results;
    }

    private static async Task<MachineResult> RunOneAsync(string host, BatchRequest request, CancellationToken ct)
    {
        // Build the view model on the UI thread.
        var vm = await CreateViewModelAsync(host, request).ConfigureAwait(false);
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source cancels on either the caller's token or the per-host limit, so one
            // slow host cannot stall the batch.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(request.PerMachineTimeoutSeconds));

            // The refresh is awaited here, but its background loads may still be running
            // afterwards; the settle wait covers them.
            await vm.RefreshDataAsync().ConfigureAwait(false);

            // Wait for the view model's background loads to settle before exporting.
            await WaitForSettleAsync(vm, timeoutCts.Token).ConfigureAwait(false);

            var basePath = Path.Combine(
                request.OutputDirectory,
                $"{SanitizeFileName(host)}_{DateTime.UtcNow:yyyyMMdd_HHmmss}");

            var result = await InvokeOnDispatcherAsync(
                () => vm.ExportReportAsync(request.ExportOptions, basePath, null, timeoutCts.Token))
                .ConfigureAwait(false);

            // Formats that were not produced leave an empty or null path and are dropped, so
            // OutputPaths lists only written files.
            var paths = new[] { result.PdfPath, result.HtmlPath, result.JsonPath }
                .Where(p => !string.IsNullOrEmpty(p))
                .Select(p => p!)
                .ToList();

            return new MachineResult(host, result.Success, paths, result.Error);
        }
        finally
        {
            // Best-effort: drop the password from this VM instance's memory.
            try { vm.SetRemotePassword(null); } catch { /* ignore */ }
        }
    }

    private static async Task<T> InvokeOnDispatcherAsync<T>(Func<Task<T>> work)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no application dispatcher, or already on the UI thread, the work runs inline
        // instead of being queued.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            return await work().ConfigureAwait(false);
        }
        var op = dispatcher.InvokeAsync(work);
        // The double await unwraps the dispatcher operation and then the Task returned by the work
        // delegate, so exceptions from the export itself surface here.
        return await await op.Task.ConfigureAwait(false);
    }

    private static async Task<MainViewModel> CreateViewModelAsync(string host, BatchRequest request)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        MainViewModel Build()
        {
            var vm = new MainViewModel(false) { TargetMachine = host };
            if (request.UsePsExec)
            {
                vm.UsePsExec = true;
                if (!string.IsNullOrWhiteSpace(request.PsExecPath))
                {
                    vm.PsExecPath = request.PsExecPath!;
                }
            }

            if (!string.IsNullOrWhiteSpace(request.RemoteUser))
            {
                vm.RemoteDomain = request.RemoteDomain ?? "";
                vm.RemoteUser = request.RemoteUser!;
                // The password is copied so the view model holds its own instance and the
                // request's SecureString is left untouched.
                vm.SetRemotePassword(request.RemotePassword?.Copy());
            }
            return vm;
        }

        if (dispatcher is null || dispatcher.CheckAccess()) return Build();
        return await dispatcher.InvokeAsync(Build).Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Wait until the view model is no longer busy or loading firewall rules, or
    /// the time budget elapses.
    /// </summary>
    public static async Task WaitForSettleAsync(MainViewModel vm, CancellationToken ct)
    {
        // The per-machine timeout stays the hard bound.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < deadline)
        {
            // A cancelled token ends the wait quietly; the export that follows sees the same token
            // and reports the outcome.
            if (ct.IsCancellationRequested) return;
            // Both flags must be clear; a still-loading firewall rule set would otherwise be
            // missing from the report.
            if (!vm.IsBusy && !vm.IsLoadingFirewallRules) break;
            try
            {
                await Task.Delay(250, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }

        await DrainDispatcherAsync().ConfigureAwait(false);
    }

    /// <summary>Let queued dispatcher work finish before exporting.</summary>
    public static async Task DrainDispatcherAsync()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted) return;
        try
        {
            // An empty action at ContextIdle priority completes only after higher-priority queued
            // work, such as bindings and layout, has run.
            await dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle).Task
                .ConfigureAwait(false);
        }
        catch (TaskCanceledException)
        {
            // dispatcher shutting down; nothing more to drain
        }
    }

    public static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        // A name made up only of whitespace falls back to "machine" so the base path still has a
        // usable file name.
        return string.IsNullOrWhiteSpace(sanitized) ? "machine" : sanitized;
    }

    /// <summary>Parameters for a batch export.</summary>
    public sealed record BatchRequest(
        IReadOnlyList<string> Machines,
        string OutputDirectory,
        ExportOptions ExportOptions,
        string? RemoteDomain = null,
        string? RemoteUser = null,
        SecureString? RemotePassword = null,
        bool UsePsExec = false,
        string? PsExecPath = null,
        int PerMachineTimeoutSeconds = 180);

    /// <summary>Outcome of one machine in a batch.</summary>
    public sealed record MachineResult(
        string Machine,
        bool Success,
        IReadOnlyList<string> OutputPaths,
        string? Error);
}
