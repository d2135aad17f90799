/*
 * Verifies a JWT that comes with an incoming notification and reports its claims in a Result.
 * Verify splits the token and decodes header and payload through the base64url and JSON helpers,
 * then reads the claims. It then checks, in this order: a supported RSA algorithm, the typ header,
 * the signature against a key from LoadPublicKey, the issuer, the audience, a subject equal to the
 * base64 SHA-512 of the raw body, and expiry. Each failed check returns at once with Error set and
 * with the claims read so far, so ToString can log partial results.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Helpers;

public static class NetopiaJwtHelper
{
    /// <summary>
    /// Keeps claim values as written: dates stay strings instead of becoming DateTime, and numbers
    /// parse as decimal, so an exp such as 1700000000.5 keeps its fraction when Claim writes it
    /// back as text.
    /// </summary>
    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        DateParseHandling = DateParseHandling.None,
        FloatParseHandling = FloatParseHandling.Decimal
    };

    /// <summary>
    /// Outcome of Verify; once decoding succeeds, the raw claim strings are filled in even when a
    /// later check fails.
    /// </summary>
    public sealed class Result
    {
        public bool IsValid { get; set; }
        public string Error { get; set; }
        public string Algorithm { get; set; }
        public string Issuer { get; set; }
        public string Audience { get; set; }
        public string Subject { get; set; }
        public string ExpRaw { get; set; }
        public string IatRaw { get; set; }
        public string NbfRaw { get; set; }
        public DateTime? ExpiresUtc { get; set; }

        /// <summary>
        /// Reuses a partly filled result when one is given, so claims read before the failing check
        /// stay visible.
        /// </summary>
        internal static Result Fail(string error, Result result = null)
        {
            var r = result ?? new Result();
            r.IsValid = false;
            r.Error = error;
            return r;
        }

        public override string ToString()
        {
            return $"valid={IsValid}{(IsValid ? "" : $" error={Error}")} alg={Algorithm} iss={Issuer} aud={Audience} sub={Subject} exp={ExpRaw}{(ExpiresUtc.HasValue ? $" ({ExpiresUtc.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} UTC)" : "")} iat={IatRaw} nbf={NbfRaw}";
        }
    }

    /// <summary>
    /// Maps '-' and '_' back to '+' and '/' and restores padding: a 6-character segment gets "=="
    /// and a 7-character one "=". A length with remainder 1 can never be valid base64, so it
    /// throws. Null becomes an empty array.
    /// </summary>
    private static byte[] Base64UrlToBytes(string s)
    {
        var x = (s ?? "").Trim().Replace('-', '+').Replace('_', '/');
        switch (x.Length % 4)
        {
            case 2: x += "=="; break;
            case 3: x += "="; break;
            case 1: throw new FormatException("Invalid base64url length");
        }
        return Convert.FromBase64String(x);
    }

    /// <summary>
    /// Decodes one segment as UTF-8 JSON. Valid JSON that is not an object, such as an array,
    /// throws FormatException, and Verify reports it as a decoding error.
    /// </summary>
    private static JObject DecodeObject(string segment)
    {
        return JsonConvert.DeserializeObject<JToken>(Encoding.UTF8.GetString(Base64UrlToBytes(segment)), JsonSettings) as JObject
            ?? throw new FormatException("JWT object expected");
    }
    /// <summary>
    /// Returns a string claim without quotes and any other JSON value as compact JSON text, so the
    /// number 1700000000 becomes "1700000000". A missing or JSON null claim gives null.
    /// </summary>
    private static string Claim(JObject payload, string name)
    {
        var token = payload?[name];
        if (token == null || token.Type == JTokenType.Null)
            return null;
        return token.Type == JTokenType.String
            ? token.Value<string>()
            : token.ToString(Formatting.None);
    }
    /// <summary>
    /// aud may be a single value or an array, and only the first array element is used: ["a","b"]
    /// matches an expected audience of "a" but never "b".
    /// </summary>
    private static string Aud(JObject payload)
    {
        var token = payload?["aud"];
        if (token == null || token.Type == JTokenType.Null)
            return null;
        if (token.Type == JTokenType.Array)
        {
            var first = token.First;
            if (first == null || first.Type == JTokenType.Null)
                return null;
            return first.Type == JTokenType.String
                ? first.Value<string>()
                : first.ToString(Formatting.None);
        }
        return token.Type == JTokenType.String
            ? token.Value<string>()
            : token.ToString(Formatting.None);
    }

    /// <summary>
    /// Maps only the three RSA PKCS#1 JWT names, in any letter case, to digests; any other value
    /// yields null, and Verify rejects the token.
    /// </summary>
    private static HashAlgorithmName? HashFromAlg(string alg)
    {
        switch ((alg ?? "").Trim().ToUpperInvariant())
        {
            case "RS256": return HashAlgorithmName.SHA256;
            case "RS384": return HashAlgorithmName.SHA384;
            case "RS512": return HashAlgorithmName.SHA512;
            default: return null;
        }
    }

    // exp/iat/nbf sunt epoch NUMERIC (secunde; unii productori emit milisecunde) — nu date ISO!
    public static DateTime? ToUtc(string numericDate)
    {
        if (string.IsNullOrWhiteSpace(numericDate)) return null;
        if (!decimal.TryParse(numericDate.Trim().Trim('"'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return null;
        // Zero and negative times are treated as absent.
        if (v <= 0) return null;
        // Values above 1e11 are taken as milliseconds, so 1700000000123 becomes 1700000000.123
        // seconds; timestamps in seconds stay below this threshold for thousands of years.
        if (v > 100000000000m) v /= 1000m; // ms -> s
        try
        {
            // Works in rounded milliseconds to keep fractional seconds; a value outside the
            // DateTimeOffset range or too large for long returns null instead of throwing.
            return DateTimeOffset
                .FromUnixTimeMilliseconds((long)Math.Round(v * 1000m, 0, MidpointRounding.AwayFromZero))
                .UtcDateTime;
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or OverflowException) { return null; }
    }

    /// <summary>
    /// Returns the base64 body between the first matching BEGIN and END lines with all whitespace
    /// removed, or null when either tag is missing or the two are out of order.
    /// </summary>
    private static string ExtractBlock(string pem, string type)
    {
        var beginTag = "-----BEGIN " + type + "-----";
        var endTag = "-----END " + type + "-----";
        var a = pem.IndexOf(beginTag, StringComparison.Ordinal);
        var b = pem.IndexOf(endTag, StringComparison.Ordinal);
        if (a < 0 || b < 0 || b < a) return null;
        return new string(pem.Substring(a + beginTag.Length, b - a - beginTag.Length).Where(c => !char.IsWhiteSpace(c)).ToArray());
    }

    public static RSA LoadPublicKey(string pem)
    {
        if (string.IsNullOrWhiteSpace(pem))
            throw new ArgumentException("Public key lookup returned empty PEM!");
        // Turns literal backslash-n sequences and CR line endings into real newlines before any
        // tag matching.
        pem = pem.Replace("\\n", "\n").Replace('\r', '\n').Trim();

        // PEM with the X509 CERTIFICATE label is cut out by hand; the certificate is disposed
        // after its RSA public key is taken.
        if (pem.Contains("X509 CERTIFICATE", StringComparison.Ordinal))
        {
            var cb = ExtractBlock(pem, "X509 CERTIFICATE");
            if (string.IsNullOrEmpty(cb)) throw new CryptographicException("Could not find X.509 CERTIFICATE block!");
            using var cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(cb));
            return cert.GetRSAPublicKey() ?? throw new CryptographicException("Not an RSA certificate!");
        }

        var rsa = RSA.Create();
        try
        {
            // Any other tagged block, such as PUBLIC KEY or RSA PUBLIC KEY, goes to ImportFromPem.
            if (pem.Contains("BEGIN", StringComparison.Ordinal))
            {
                rsa.ImportFromPem(pem.AsSpan());
                return rsa;
            }
            // Bare base64 without tags is tried first as SubjectPublicKeyInfo, then as PKCS#1
            // RSAPublicKey, then as a DER certificate; each failed import falls through to the
            // next.
            var der = Convert.FromBase64String(new string(pem.Where(c => !char.IsWhiteSpace(c)).ToArray()));
            try { rsa.ImportSubjectPublicKeyInfo(der, out _); return rsa; } catch (CryptographicException) { /* try PKCS#1 */ }
            try { rsa.ImportRSAPublicKey(der, out _); return rsa; } catch (CryptographicException) { /* try certificate DER */ }
            // The unused RSA object is disposed here because the certificate path returns its own
            // key.
            rsa.Dispose();
            using var cert = X509CertificateLoader.LoadCertificate(der);
            return cert.GetRSAPublicKey() ?? throw new CryptographicException("Not an RSA certificate!");
        }
        catch { rsa.Dispose(); throw; }
    }

    /// <summary>
    /// Checks a configured key by loading it fully and disposing it, and returns the exception
    /// message instead of throwing.
    /// </summary>
    public static bool TryLoadPublicKey(string pem, out string error)
    {
        try { using (LoadPublicKey(pem)) { error = null; return true; } }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    /// <summary>
    /// The caller supplies utcNow. The first failed check wins, so a bad signature is reported
    /// before any mismatch in issuer, audience or body.
    /// </summary>
    public static Result Verify(
        string token, byte[] rawBody, string expectedAudience, string publicKeyPem,
        string expectedIssuer, int expLeewaySeconds, DateTime utcNow)
    {
        var r = new Result();
        if (string.IsNullOrWhiteSpace(token))
            return Result.Fail("JWT lipsă. Check XSignature!");

        token = token.Trim();
        // Strips an optional Bearer scheme, so a raw header value can be passed in as it is.
        if (token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            token = token.Substring(7).Trim();
        var parts = token.Split('.');
        // Requires exactly three non-empty parts, so an unsigned token that ends in a dot is
        // rejected here.
        if (parts.Length != 3 || parts.Any(string.IsNullOrWhiteSpace))
            return Result.Fail("Format JWT invalid!");

        JObject header, payload;
        byte[] signature;

        try
        {
            header = DecodeObject(parts[0]);
            payload = DecodeObject(parts[1]);
            signature = Base64UrlToBytes(parts[2]);
        }
        catch (Exception ex)
        {
            return Result.Fail($"Error decoding JWT: {ex.Message}!");
        }

        // A missing alg is stored as "(missing)", which HashFromAlg then rejects.
        r.Algorithm = Claim(header, "alg") ?? "(missing)";
        r.Issuer = Claim(payload, "iss");
        r.Audience = Aud(payload);
        r.Subject = Claim(payload, "sub");
        r.ExpRaw = Claim(payload, "exp");
        r.IatRaw = Claim(payload, "iat");
        r.NbfRaw = Claim(payload, "nbf");
        r.ExpiresUtc = ToUtc(r.ExpRaw);

        var hash = HashFromAlg(r.Algorithm);
        if (!hash.HasValue)
            return Result.Fail($"Unsupported signing algorithms '{r.Algorithm}' (expected RS256/RS384/RS512)!", r);

        // typ is optional, but when present it must be JWT in any letter case.
        var typ = Claim(header, "typ");
        if (typ != null && !string.Equals(typ.Trim(), "JWT", StringComparison.OrdinalIgnoreCase))
            return Result.Fail($"Unexpected JWT 'typ' header '{typ}'!", r);

        RSA key;
        try { key = LoadPublicKey(publicKeyPem); }
        catch (Exception ex) { return Result.Fail($"Error loading public key: '{ex.Message}'!", r); }
        using (key)
        {
            bool ok;
            try
            {
                // The signing input is the still-encoded header and payload text exactly as
                // received; re-encoding the decoded JSON could change the bytes and fail
                // verification.
                var signingInput = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
                // NETOPIA's algorithm implementation signs encoded header+payload only, not token+body.
                // Keep this PKCS#1 v1.5 and let VerifyData perform the message digests.
                ok = key.VerifyData(signingInput, signature, hash.Value, RSASignaturePadding.Pkcs1);
            }
            catch (CryptographicException ex) { return Result.Fail($"Error verifying signature: '{ex.Message}'!", r); }
            if (!ok) return Result.Fail("Error verifying signature!", r);
        }

        // The issuer must match exactly and with case; a null expected issuer matches only a token
        // without iss.
        if (!string.Equals(r.Issuer, expectedIssuer, StringComparison.Ordinal))
            return Result.Fail($"Bad token issuer, '{r.Issuer}' is not expected issuer '{expectedIssuer}", r);

        // An empty or missing expected audience always fails, so the audience check is never
        // skipped.
        var aud = (expectedAudience ?? "").Trim();
        if (aud.Length == 0 || !string.Equals((r.Audience ?? "").Trim(), aud, StringComparison.Ordinal))
            return Result.Fail($"Mismatched audience value '{r.Audience}'!", r);

        // sub = base64(SHA512(raw body))
        var expectedSub = Convert.ToBase64String(SHA512.HashData(rawBody ?? Array.Empty<byte>()));
        // Compared in fixed time with the body digest, and a null body hashes as empty; a signed
        // token sent with a different body fails here.
        var sub = (r.Subject ?? "").Trim();
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(sub), Encoding.ASCII.GetBytes(expectedSub)))
            return Result.Fail("Subject hash it's not matching with request body!", r);

        if (r.ExpiresUtc.HasValue)
        {
            // A negative leeway counts as zero. A token without a parsable exp is not rejected for
            // expiry, and iat and nbf are only reported, not checked.
            var deadline = r.ExpiresUtc.Value.AddSeconds(Math.Max(0, expLeewaySeconds));
            if (deadline < utcNow)
                return Result.Fail($"JWT expired at '{r.ExpiresUtc.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}", r);
        }

        r.IsValid = true;
        r.Error = null;
        return r;
    }
}
