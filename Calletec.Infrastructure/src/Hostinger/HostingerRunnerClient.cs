/*
 * A run's execution plane on a Hostinger server: the runner there answers RunPod's run API shape
 * (run, status, cancel, health) on its own address, with the account's Hostinger API token as
 * its bearer token, so the same wire records are written and read as RunPod's.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.RunPod.Model;

namespace Calletec.Infrastructure.Hostinger;

/// <summary>
/// EndpointId and the runner address are set once, while the bearer token is read on every request,
/// so a token saved later is picked up without a new client.
/// </summary>
public sealed class HostingerRunnerClient : IHostingerRunnerApi, ICloudExecutionPlane
{
    private readonly HttpClient _http;
    private readonly Func<HostingerApiKey> _token;

    public HostingerRunnerClient(string endpointId, Uri runner, Func<HostingerApiKey> token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(token);
        EndpointId = endpointId;
        _token = token;
        // The client owns its HttpClient with a two-minute limit; a request that takes longer ends
        // in a TaskCanceledException, which none of the methods here catch.
        _http = new HttpClient { BaseAddress = runner, Timeout = TimeSpan.FromMinutes(2) };
    }

    public string EndpointId { get; }

    public async Task<RunPodJobSubmission> SubmitAsync(JsonElement input, RunPodJobPolicy policy, CancellationToken cancellationToken = default)
    {
        // A null policy falls back to RunPodJobPolicy.Default, and no webhook is sent, so job
        // progress is only learned through GetStatusAsync.
        var body = JsonSerializer.Serialize(
            new RunPodSubmitWire(input, RunPodPolicyWire.From(policy ?? RunPodJobPolicy.Default), Webhook: null),
            RunPodJsonContext.Default.RunPodSubmitWire);
        return RunPodJson.Read<RunPodJobSubmission>(await SendAsync(HttpMethod.Post, "run", body, cancellationToken).ConfigureAwait(false), "the submitted job");
    }

    public async Task<RunPodJobStatus> GetStatusAsync(string jobId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
        // The job id is escaped so that it stays a single path segment; for example, "a/b" is sent
        // as status/a%2Fb.
        return RunPodJson.Read<RunPodJobStatus>(
            await SendAsync(HttpMethod.Get, "status/" + Uri.EscapeDataString(jobId), null, cancellationToken).ConfigureAwait(false), "the job status");
    }

    public async Task<RunPodJobStatus> CancelAsync(string jobId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
        return RunPodJson.Read<RunPodJobStatus>(
            await SendAsync(HttpMethod.Post, "cancel/" + Uri.EscapeDataString(jobId), null, cancellationToken).ConfigureAwait(false), "the cancelled job");
    }

    public async Task WaitForHealthyAsync(CancellationToken cancellationToken = default)
    {
        // Waits until the health call succeeds or the token is cancelled, with no limit of its
        // own: connection failures and refused answers both lead to another try two seconds later.
        while (true)
        {
            try
            {
                await SendAsync(HttpMethod.Get, "health", null, cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or HostingerException)
            {
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private async Task<string> SendAsync(HttpMethod method, string path, string? json, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path)
        {
            Content = json is null ? null : new StringContent(json, Encoding.UTF8, "application/json"),
        };
        // With no token stored, the request still goes out without an Authorization header, and
        // any refusal comes back as a HostingerException.
        if (_token() is { HasValue: true } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Reveal());
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status is checked, but a refusal reports only the path and
        // the numeric status, not the runner's answer.
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HostingerException($"The runner on the Hostinger server refused {path} ({(int)response.StatusCode}).");
        // The raw text is returned so that each caller can parse it into the RunPod wire record it
        // expects.
        return text;
    }
}
