/*
 * Signs HTTP requests bound for the configured HTTPS management service and passes all other
 * traffic through unchanged. For a matching request, any Authorization header with a scheme other
 * than the device scheme is removed. Unless the request is marked anonymous, the body is buffered
 * up to a size cap and claims are built from the audience, method, path-and-query, body and
 * server-adjusted time. Those claims are signed with the current device credential. After the
 * response arrives, its Date header updates the shared server clock, and a 401 on a signed request
 * reports the signing key id as rejected.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Dalvoza.Fleet.Security.DeviceCredentials;

namespace Dalvoza.Fleet.Agent;

public sealed class DeviceSignatureHandler : DelegatingHandler
{
    /// <summary>
    /// Setting this request option to true sends a management request with no Authorization header;
    /// false or absent means the request is signed.
    /// </summary>
    public static readonly HttpRequestOptionsKey<bool> AnonymousRequest = new("Dalvoza.Fleet.DeviceSignature.Anonymous");

    /// <summary>
    /// Validity window placed in the claims, counted from the clock's server-adjusted now.
    /// </summary>
    public static readonly TimeSpan SignatureLifetime = TimeSpan.FromSeconds(60);

    private const string DeviceAuthenticationScheme = "DalvozaDevice";

    private readonly Uri _managementServiceUri;
    private readonly string _audience;
    private readonly IFleetDeviceCredential _credential;
    private readonly FleetServerClock _clock;
    private readonly long _maxBodyBytes;
    private readonly IFleetLog _log;
    /// <summary>
    /// Stays 0 until the first stripped header is logged, then 1; Interlocked.Exchange lets only
    /// one of several concurrent sends write the warning.
    /// </summary>
    private int _strippedHeaderReported;

    public DeviceSignatureHandler(Uri managementServiceUri, IFleetDeviceCredential credential, FleetServerClock clock, long maxBodyBytes, IFleetLog log)
    {
        ArgumentNullException.ThrowIfNull(managementServiceUri);
        ArgumentNullException.ThrowIfNull(credential);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxBodyBytes, 1L);

        if (!managementServiceUri.IsAbsoluteUri || !string.Equals(managementServiceUri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
        {
            throw new ArgumentException("The management service URI must be absolute and HTTPS.", nameof(managementServiceUri));
        }

        _managementServiceUri = managementServiceUri;
        // The audience is the URI text exactly as supplied, so two spellings of the same address,
        // such as with and without a trailing slash, give different signed audiences.
        _audience = managementServiceUri.OriginalString;
        _credential = credential;
        _clock = clock;
        _maxBodyBytes = maxBodyBytes;
        _log = log;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var target = request.RequestUri;
        if (target is null || !IsManagementRequest(target))
        {
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        var submitted = request.Headers.Authorization;
        // An existing DalvozaDevice header survives this step, but it is replaced or cleared
        // below.
        if (submitted is not null && !string.Equals(submitted.Scheme, DeviceAuthenticationScheme, StringComparison.Ordinal))
        {
            request.Headers.Authorization = null;
            if (Interlocked.Exchange(ref _strippedHeaderReported, 1) == 0)
            {
                _log.Write(FleetLogLevel.Warning, "Removed a non-device Authorization header from a management service request. In DeviceCertificate mode only device signatures are sent.");
            }
        }

        string? signedKeyId = null;
        if (request.Options.TryGetValue(AnonymousRequest, out var anonymous) && anonymous)
        {
            // Clearing here also drops any device header that the strip above kept.
            request.Headers.Authorization = null;
        }
        else
        {
            // With no current credential the request fails before anything is sent.
            var credential = _credential.Current ?? throw new HttpRequestException("No fleet device certificate is available, so the request cannot be signed.");
            // Buffering first makes the signed bytes the same bytes that are later sent.
            var body = await BufferBodyAsync(request, cancellationToken).ConfigureAwait(false);
            // Only path and query are signed from the target; the scheme and host are carried by
            // the audience instead.
            var claims = DeviceRequestSignature.CreateClaims(_audience, request.Method.Method, target.PathAndQuery, body, _clock.GetServerNow(), SignatureLifetime);
            request.Headers.Authorization = new AuthenticationHeaderValue(DeviceAuthenticationScheme, credential.Sign(claims));
            // The key id is captured now, so a later 401 reports the key that actually signed,
            // even if Current has changed in the meantime.
            signedKeyId = credential.KeyId;
        }

        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        if (response.Headers.Date is { } serverDate)
        {
            // Runs on every management response, anonymous or error ones included, pairing the
            // server Date with local UTC now.
            _clock.Observe(serverDate, _clock.TimeProvider.GetUtcNow());
        }

        // Anonymous requests never report a rejection, because no key took part in them.
        if (signedKeyId is not null && response.StatusCode == HttpStatusCode.Unauthorized)
        {
            _credential.ReportRejected(signedKeyId);
        }

        return response;
    }

    private bool IsManagementRequest(Uri target)
    {
        // Scheme, host and port are compared case-insensitively, and relative targets never match.
        if (!target.IsAbsoluteUri || Uri.Compare(target, _managementServiceUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
        {
            return false;
        }

        var basePath = _managementServiceUri.AbsolutePath;
        // A base path of "/" makes every path on that origin a management request.
        if (basePath.Length <= 1)
        {
            return true;
        }

        // The slash is appended so that a base of "/api" matches "/api" and "/api/x", but not
        // "/apix".
        return target.AbsolutePath.StartsWith(basePath.EndsWith('/') ? basePath : basePath + "/", StringComparison.Ordinal)
            || string.Equals(target.AbsolutePath, basePath, StringComparison.Ordinal);
    }

    private async Task<byte[]> BufferBodyAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.Content is null)
        {
            return [];
        }

        // A declared length fails fast; content with no declared length is still bounded by
        // LoadIntoBufferAsync.
        if (request.Content.Headers.ContentLength is { } declared && declared > _maxBodyBytes)
        {
            throw new HttpRequestException("The request body exceeds the size that can be signed.");
        }

        try
        {
            // Any HttpRequestException raised during buffering is reported as oversize, with the
            // original kept as the inner exception.
            await request.Content.LoadIntoBufferAsync(_maxBodyBytes, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            throw new HttpRequestException("The request body exceeds the size that can be signed.", exception);
        }

        // Reads back the buffered copy, so the content stays readable for the send.
        return await request.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
    }
}
