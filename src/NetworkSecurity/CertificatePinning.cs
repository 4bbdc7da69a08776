using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using TypinatorExpansion.Logging;

namespace TypinatorExpansion.NetworkSecurity;

/// <summary>
/// Pins the SubjectPublicKeyInfo (SPKI) hash of the TLS leaf certificate and the issuer organisation for the
/// registered hosts (the licensing server).
/// <para><strong>Transport coverage</strong> (both paths use the same host + SPKI list; see <see cref="PinnedHostnames"/>
/// and <see cref="PinnedSpkiSha256Base64"/>):</para>
/// <list type="bullet">
/// <item><description><b>.NET <c>HttpClient</c> / <c>ServicePoint</c>:</b> <see cref="CreateHandler"/> combined with
/// <see cref="Install"/> (the latter replaces the process-wide
/// <c>ServicePointManager.ServerCertificateValidationCallback</c>).</description></item>
/// <item><description><b>WebView2:</b> <see cref="EnforcePinningInWebView"/> registers a
/// <c>WebResourceRequested</c> filter for each pinned host and replays the request through a shared
/// <c>HttpClient</c> that uses a <see cref="HttpClientHandler"/> with a
/// <c>ServerCertificateCustomValidationCallback</c>.</description></item>
/// </list>
/// </summary>
public static class CertificatePinning {
    private static readonly Log log = new Log();

    /// <summary>
    /// Accepted SPKI SHA-256 hashes (Base64) of the leaf certificate.
    /// </summary>
    private static readonly HashSet<string> PinnedSpkiSha256Base64 = new(StringComparer.Ordinal) {
        "xk4nxw66hMfqK2BkYb/ZBZ1FbIZJ6NXVXruEHyHaEFU=",
        "PpClzhHMWNWLA7PHQIXg2aDVH2UY0E/QSKREJlW5aDs=",
        "WUnPNxk8Uhbl0d7Cf7F82wa1ULn49ve9FuX/lfpZ8EA=",
        "pixQYsyGog+sRBZ3GyYaoUn8/ow2u6irDi/Gedqfgzs=",
        "G6C1FAbuwwoX/JBoOIRtkOS2DiX816DMtvYvmlN7uGc=",
        "OWiytYBx87fU7qmlt41+2xxuFgL9vFB3g2FDzh/48Sc=",
        "REPLACE_WITH_ROTATION_SPKI_SHA256_BASE64=",
    };
    /// <summary>
    /// Accepted issuer <strong>organisation</strong> values. Every pinned host must chain to one of these.
    /// Comparison is case-insensitive against the O= portion of the <c>Issuer</c> DN.
    /// </summary>
    private static readonly HashSet<string> AcceptedIssuerOrganizations = new(StringComparer.OrdinalIgnoreCase) {
        "Let's Encrypt",
        "DigiCert Inc",
        "Sectigo Limited",
        "Google Trust Services",
        "Cloudflare, Inc.",
    };

    /// <summary>
    /// Blocked issuer <strong>fragments</strong> - fail-closed list for TLS-intercepting tools. Each is matched as a
    /// case-insensitive <strong>substring</strong> of the observed issuer organisation. If the observed issuer
    /// organisation contains any of these, the connection is refused, also in observation mode.
    /// </summary>
    private static readonly HashSet<string> BlockedIssuerOrganizations = new(StringComparer.OrdinalIgnoreCase) {
        "DO_NOT_TRUST", "DO_NOT_TRUST_Fiddler", "DO_NOT_TRUST_FiddlerRoot",
        "Fiddler", "Fiddler2",
        "Telerik", "Progress Software", // Fiddler
        "PortSwigger", "PortSwigger CA", // Burp Suite
        "OWASP Foundation", "OWASP Root CA", // ZAP / OWASP suite
        "XK72 Ltd", // Charles Proxy
        "mitmproxy",
        "HTTP Toolkit", "HTTP Toolkit CA",
        "Proxyman", "Telerik Test Studio",
        "Bettercap Devteam", "NETRESEC",
        "SSLsplit",
        "mallory",
    };
    /// <summary>
    /// When true, pin and issuer mismatches are logged but the connection is allowed.
    /// </summary>
    public static bool ObservationMode { get; set; } = true;
    private static readonly HashSet<string> PinnedHostnames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This lock guards PinnedHostnames, which is read from TLS callback threads while
    /// AddPinnedHost may be writing to it.
    /// </summary>
    private static readonly object _hostsLock = new();
    /// <summary>
    /// This client owns its handler (disposeHandler: true) and lives for the whole process. Its
    /// handler runs the same Validate as CreateHandler, so replayed WebView2 traffic obeys
    /// ObservationMode too.
    /// </summary>
    private static readonly HttpClient _webViewForwarder = new(CreateHandler(), true) { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Idempotently installs the pinning validation callback. Safe to call multiple times.
    /// </summary>
    public static void Install() {
        // Idempotent - only install our pinning callback once
        if (Interlocked.Exchange(ref _installed, 1) == 1) return;

        // Capture the previous callback so non-pinned hosts keep their original behaviour.
        var previous = ServicePointManager.ServerCertificateValidationCallback;
        // Validate receives the callback that was installed before this one, captured once, so
        // hosts that are not pinned keep that earlier behaviour.
        ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
            Validate(sender, certificate, chain, sslPolicyErrors, previous);
    }
    /// <summary>
    /// This is 0 until the first Install call and 1 after it. Interlocked.Exchange on it lets
    /// exactly one caller wrap the global callback, even when calls race.
    /// </summary>
    private static int _installed;

    /// <summary>
    /// Builds an <see cref="HttpClientHandler"/> with the pinning callback applied directly (no global state).
    /// All flavours of pinned HTTP traffic should use this handler.
    /// </summary>
    public static HttpClientHandler CreateHandler() => new() {
        ServerCertificateCustomValidationCallback = (request, certificate, chain, sslPolicyErrors) =>
            Validate(request, certificate, chain, sslPolicyErrors)
    };

    #region Host registration

    /// <summary>
    /// Adds a host to the pinning list. Hostnames are compared case-insensitively. Accepts either a bare
    /// hostname or an absolute URI and normalises to the hostname portion.
    /// </summary>
    /// <param name="host">Hostname or absolute URI.</param>
    public static void AddPinnedHost(string host) {
        if (string.IsNullOrWhiteSpace(host)) return;

        // Tolerate full URIs - strip scheme and query/path.
        if (Uri.TryCreate(host, UriKind.Absolute, out var parsedUri)) host = parsedUri.Host;
        lock (_hostsLock) PinnedHostnames.Add(host);
    }
    #endregion

    private static bool IsPinnedHost(string host) {
        lock (_hostsLock) return PinnedHostnames.Contains(host);
    }

    /// <summary>
    /// Snapshot helper
    /// </summary>
    private static string[] SnapshotPinnedHostsArray() {
        lock (_hostsLock) return PinnedHostnames.ToArray();
    }

    /// <summary>
    /// WebView2-specific enforcement of the SPKI hash pin. Must be called during WebView2 initialisation (e.g. from
    /// <c>CoreWebView2InitializationCompleted</c>). Registers a <see cref="CoreWebView2WebResourceRequestedFilter"/>
    /// for each pinned host and replays the request via a pinned <see cref="HttpClientHandler"/> - see class summary.
    /// If a host is not pinned, WebView2 handles the request normally (no change in behaviour).
    /// </summary>
    /// <param name="webView">The initialised <see cref="CoreWebView2"/>.</param>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="webView"/> is null.</exception>
    public static void EnforcePinningInWebView(CoreWebView2 webView) {
        if (webView is null) throw new ArgumentNullException(nameof(webView));
        // The filters come from a snapshot taken now. A host added later gets no WebView2 filter,
        // so register hosts before this call.
        var pinned = SnapshotPinnedHostsArray();
        if (pinned.Length == 0) return;
        foreach (var host in pinned) webView.AddWebResourceRequestedFilter($"https://{host}/*", CoreWebView2WebResourceContext.All);

        webView.WebResourceRequested += OnWebViewResourceRequested;
    }

    private static async void OnWebViewResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e) {
        if (sender is not CoreWebView2 webView) return;

        // The deferral keeps WebView2 waiting while the request is replayed asynchronously through our own
        // HttpClient. It is completed in the finally block so every path releases it.
        var deferral = e.GetDeferral();
        try {
            // Returning without setting e.Response lets WebView2 load the resource itself once the
            // deferral completes.
            if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri)) return;
            if (!IsPinnedHost(uri.Host)) return;
            using var forward = BuildForwardRequest(e.Request, uri);
            try {
                // _webViewForwarder uses the same validation callback as CreateHandler, so both pinning paths
                // behave alike in ObservationMode and enforcement mode.
                using var response = await _webViewForwarder.SendAsync(forward, HttpCompletionOption.ResponseHeadersRead)
                                                             .ConfigureAwait(true);
                e.Response = await BuildWebResourceResponseAsync(webView, response).ConfigureAwait(true);
            } catch (HttpRequestException hre) when (hre.InnerException is System.Security.Authentication.AuthenticationException) {
                // Pin or TLS chain mismatch.
                log.Warn("Pinned WebView forward refused {}: {}", uri, hre.Message);
                // 526 keeps a certificate refusal apart from the 502 used for other forwarding
                // failures.
                e.Response = webView.Environment.CreateWebResourceResponse(null, 526, "Invalid SSL certificate", string.Empty);
            } catch (Exception ex) {
                log.Warn("Pinned WebView forward failed for {}: {}", uri, ex.Message, ex);
                e.Response = webView.Environment.CreateWebResourceResponse(null, 502, "Bad Gateway", string.Empty);
            }
        } catch (Exception ex) {
            log.Error("Unexpected error in WebView pinning handler: {}", ex.Message, ex);
        } finally {
            deferral.Complete();
        }
    }

    private static HttpRequestMessage BuildForwardRequest(CoreWebView2WebResourceRequest webRequest, Uri uri) {
        var forward = new HttpRequestMessage(new(webRequest.Method), uri);
        foreach (var (k, v) in webRequest.Headers) {
            // Host isn't a settable request header (HttpClient fills it from RequestUri). Connection is hop-by-hop
            // and must not cross.
            if (IsRestrictedRequestHeader(k)) continue;
            // Headers that HttpClient cannot take are dropped here without an error.
            forward.Headers.TryAddWithoutValidation(k, v);
        }

        // Without a body there is no content object, so Content-* headers are not copied either.
        if (webRequest.Content == null) return forward;
        forward.Content = new StreamContent(webRequest.Content);

        // Content headers must be moved into forward.Content.Headers.
        foreach (var (k, v) in webRequest.Headers)
            if (k.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                forward.Content.Headers.TryAddWithoutValidation(k, v);
        return forward;
    }

    private static async Task<CoreWebView2WebResourceResponse> BuildWebResourceResponseAsync(CoreWebView2 webView, HttpResponseMessage response) {
        // The body is copied into memory before the response is disposed by the caller's using.
        // The MemoryStream therefore does not depend on the HttpResponseMessage.
        var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(true);

        // WebView2 takes all response headers as one \r\n-joined block.
        var headerList = new List<string>();
        // A header with several values becomes one line, e.g. "Cache-Control: no-cache,no-store".
        foreach (var kvp in response.Headers) headerList.Add($"{kvp.Key}: {string.Join(",", kvp.Value)}");
        foreach (var kvp in response.Content.Headers) headerList.Add($"{kvp.Key}: {string.Join(",", kvp.Value)}");
        return webView.Environment.CreateWebResourceResponse(
            new MemoryStream(bytes),
            (int)response.StatusCode,
            response.ReasonPhrase ?? string.Empty,
            string.Join("\r\n", headerList)
        );
    }
    // Request headers that are not copied as-is into the forwarded request's headers.
    private static bool IsRestrictedRequestHeader(string name)
        => name.Equals("Host", StringComparison.OrdinalIgnoreCase)
           || name.Equals("Connection", StringComparison.OrdinalIgnoreCase)
           || name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
           || name.StartsWith("Content-", StringComparison.OrdinalIgnoreCase) // moved to content.Headers
           || name.StartsWith("Sec-Fetch-", StringComparison.OrdinalIgnoreCase)
           || name.Equals("Proxy-Connection", StringComparison.OrdinalIgnoreCase);
    private static string SnapshotPinnedHosts() {
        lock (_hostsLock) return string.Join(",", PinnedHostnames);
    }

    #region Callback
    /// <summary>
    /// Validates the server certificate. Non-pinned hosts are passed to the previous callback (or the standard
    /// result). For pinned hosts the TLS chain must be valid, then the SPKI hash of the leaf and its issuer
    /// organisation are compared against the pinned sets.
    /// </summary>
    /// <param name="sender">Either an <see cref="HttpRequestMessage"/>, a string/URI, or an <see cref="HttpWebRequest"/>.</param>
    /// <param name="certificate">Server certificate.</param>
    /// <param name="chain">Certificate chain.</param>
    /// <param name="sslPolicyErrors">SSL policy errors.</param>
    /// <param name="previous">Previous callback to invoke for non-pinned hosts.</param>
    /// <returns>True to allow the connection; false to block.</returns>
    private static bool Validate(object? sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors sslPolicyErrors, RemoteCertificateValidationCallback? previous = null) {
        var host = ExtractHost(sender);

        // Not a host we pin - behave exactly as before.
        if (host == null || !IsPinnedHost(host)) {
            // The earlier callback gets the final say when it exists. Without one, the connection
            // passes only if the platform reported no policy errors. The sender is replaced by an
            // empty string because the delegate takes a non-null sender.
            return previous?.Invoke(sender ?? string.Empty, certificate, chain, sslPolicyErrors) == true
                   || (previous == null && sslPolicyErrors == SslPolicyErrors.None);
        }

        // TLS chain validation must still have succeeded.
        if (sslPolicyErrors != SslPolicyErrors.None) {
            log.Warn("TLS chain validation failed for pinned host {}: {}", host, sslPolicyErrors);
            return false;
        }

        // Hashing the key needs an X509Certificate2, so a plain X509Certificate is wrapped first.
        // If that cannot be done, the connection is refused.
        var leaf = certificate as X509Certificate2;
        if (leaf == null && certificate != null) {
            try {
                leaf = new X509Certificate2(certificate);
            } catch (Exception ex) {
                log.Error("Could not promote certificate to X509Certificate2 for pinning on {}: {}", host, ex.Message, ex);
                return false;
            }
        }
        if (leaf == null) {
            log.Error("Null leaf certificate presented for pinned host {}", host);
            return false;
        }

        // Dual-layer pinning: SPKI pin, then issuer organisation pin. Both must match to pass; in observation
        // mode mismatches are only logged. A blocked issuer always fails.
        string observed;
        try {
            observed = ComputeSpkiSha256Base64(leaf);
        } catch (Exception ex) {
            log.Error("Could not compute SPKI hash for {}: {}", host, ex.Message, ex);
            // Only this failure, and the mismatches below, depend on ObservationMode. Blocked
            // issuers and chain errors do not.
            return ObservationMode; // observation mode allows; otherwise fail closed
        }

        // The Base64 pins are compared ordinally, so case matters.
        var pinMatched = PinnedSpkiSha256Base64.Contains(observed);
        if (!pinMatched)
            log.Error("CERTIFICATE PIN MISMATCH for {}. Observed SPKI sha256/{}. Expected one of: [{}]. If this is a planned rotation, add the observed value to CertificatePinning.PinnedSpkiSha256Base64 BEFORE shipping the update; if this is unexpected, the connection may be intercepted (MITM).", host, observed, string.Join(",", PinnedSpkiSha256Base64));
        var observedIssuer    = IssuerOrganization(leaf);
        // Blocked issuers are checked before the accepted ones, so observation mode cannot let an
        // intercepting issuer through.
        if (IsBlockedIssuer(observedIssuer)) {

            // An intercepting tool is a hard failure, also in observation mode.
            log.Error("CERTIFICATE ISSUER BLOCKED for {}. Observed Issuer DN: '{}', extracted O='{}'. Blocked-fragment list: [{}]. This usually indicates a TLS-intercepting development tool (Fiddler / mitmproxy / Burp / Charles / …) in the connection path.", host, leaf.Issuer, observedIssuer ?? "<none>", string.Join(",", BlockedIssuerOrganizations));
            return false;
        }

        // An issuer with no single-valued O= yields null and always counts as a mismatch.
        var issuerMatched = observedIssuer != null && AcceptedIssuerOrganizations.Contains(observedIssuer);
        if (!issuerMatched)
            log.Error("CERTIFICATE ISSUER MISMATCH for {}. Observed Issuer DN: '{}', extracted O='{}'. Expected one of: [{}]; blocked: [{}]. If your SDK switched CAs, add the new organisation to CertificatePinning.AcceptedIssuerOrganizations BEFORE shipping; if this is unexpected, the connection may be intercepted (MITM).", host, leaf.Issuer, observedIssuer ?? "<none>", string.Join(",", AcceptedIssuerOrganizations), string.Join(",", BlockedIssuerOrganizations));
        if (pinMatched && issuerMatched) return true;
        return ObservationMode;
    }

    /// <summary>
    /// Extracts the Organization Name (<c>2.5.4.10</c>) from the <c>Issuer</c> DN, e.g.
    /// <c>CN=ISRG Root X1, O=Internet Security Research Group, C=US</c> - yields <c>Internet Security Research Group</c>.
    /// Multi-valued RDNs are skipped; the first single-valued <c>O=</c> wins.
    /// </summary>
    private static string? IssuerOrganization(X509Certificate2 cert) {
        try {
            // One RDN per line; a multi-valued RDN ("A=x + B=y") is skipped.
            foreach (var rdn in cert.IssuerName.Format(true).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                // In a multi-valued RDN such as "O=x + OU=y", the O value is ignored.
                if (rdn.Contains(" + ")) continue;
                // Quotes are removed so that O="Cloudflare, Inc." matches the entry Cloudflare,
                // Inc. in AcceptedIssuerOrganizations.
                if (rdn.StartsWith("O=", StringComparison.Ordinal)) return rdn.Substring(2).Trim('"');
            }
        } catch (Exception ex) {
            log.Warn("Failed to parse Issuer DN '{}' for {}: {}", cert.Issuer, cert.Subject, ex.Message);
        }

        // A null result here, whether from a parse failure or from there being no O=, is never
        // treated as blocked, only as not accepted.
        return null;
    }

    /// <summary>Case-insensitive substring match against <see cref="BlockedIssuerOrganizations"/>.</summary>
    private static bool IsBlockedIssuer(string? observedIssuerOrg) {
        if (string.IsNullOrEmpty(observedIssuerOrg)) return false;
        // Because this is a substring match, a short fragment already covers any longer one that
        // contains it. An organisation value such as "Example Fiddler Ltd" is blocked by
        // "Fiddler".
        foreach (var frag in BlockedIssuerOrganizations) if (observedIssuerOrg.Contains(frag, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static string? ExtractHost(object? sender) {
        switch (sender) {
            case HttpRequestMessage req:
                return req.RequestUri?.Host;
            // An empty string falls through to the reflection lookup below. String has no Host
            // property, so the result is null and the host is treated as not pinned.
            case string s when s.Length > 0:
                return s;
            case Uri u:
                return u.Host;
            case HttpWebRequest reqHttp:
                return reqHttp.RequestUri?.Host;
        }
        if (sender == null) return null;
        var type = sender.GetType();
        // Any other sender is probed for a Host or TargetHost property. Anything else yields null,
        // which also means not pinned.
        var prop = type.GetProperty("Host") ?? type.GetProperty("TargetHost");
        return prop?.GetValue(sender)?.ToString();
    }

    // SPKI SHA-256: Base64 of the SHA-256 hash of the DER-encoded SubjectPublicKeyInfo.
    private static string ComputeSpkiSha256Base64(X509Certificate2 cert) => Convert.ToBase64String(SHA256.HashData(ExportSubjectPublicKeyInfo(cert.PublicKey)));

    // DER SubjectPublicKeyInfo: SEQUENCE { SEQUENCE { algorithm OID, parameters }, BIT STRING key }.
    private static byte[] ExportSubjectPublicKeyInfo(PublicKey key) =>
        Der(0x30, Der(0x30, CryptoConfig.EncodeOID(key.Oid.Value).Concat(key.EncodedParameters?.RawData ?? []).ToArray())
            .Concat(Der(0x03, new byte[] { 0 }.Concat(key.EncodedKeyValue.RawData).ToArray())).ToArray());

    /// <summary>
    /// Only the short form and the one- or two-byte long form are produced, so content must be
    /// under 65536 bytes. For example, 300 bytes of content gives the length bytes 0x82 0x01 0x2C,
    /// and 100 bytes gives the single byte 0x64.
    /// </summary>
    private static byte[] Der(byte tag, byte[] content) {
        var length = content.Length < 0x80 ? new[] { (byte)content.Length }
            : content.Length < 0x100 ? new byte[] { 0x81, (byte)content.Length }
            : new byte[] { 0x82, (byte)(content.Length >> 8), (byte)content.Length };
        return new[] { tag }.Concat(length).Concat(content).ToArray();
    }
    #endregion
}
