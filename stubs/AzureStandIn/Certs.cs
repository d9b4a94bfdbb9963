// Plain stand-in for the cloud services used in development/tests, not the real thing.
// The stand-in's CA and per-host TLS certificates, and its token signing key (JWKS, RS256 JWTs).
using System.Collections.Concurrent;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace AzureStandIn;

static class Certs
{
    static X509Certificate2 _ca;
    static RSA _leafKey;
    static readonly ConcurrentDictionary<string, SslStreamCertificateContext> Cache = new();
    public static RSA SigningKey;
    public static X509Certificate2 SigningCert;
    public static string Kid;

    public static void Init(string caPath)
    {
        var now = DateTimeOffset.UtcNow;
        var caKey = RSA.Create(2048);
        var req = new CertificateRequest($"CN=AzureStandIn development CA {now:yyyyMMddHHmmss}, O=AzureStandIn (not for production)",
            caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        _ca = req.CreateSelfSigned(now.AddDays(-2), now.AddYears(3));
        Directory.CreateDirectory(Path.GetDirectoryName(caPath)!);
        File.WriteAllText(caPath, _ca.ExportCertificatePem() + "\n");
        _leafKey = RSA.Create(2048);

        // A new signing key is made on every start, so the JWKS holds only this key and tokens
        // from an earlier run no longer verify.
        SigningKey = RSA.Create(2048);
        var sreq = new CertificateRequest("CN=AzureStandIn token signing", SigningKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        SigningCert = sreq.CreateSelfSigned(now.AddDays(-2), now.AddYears(3));
        Kid = B64Url(SigningCert.GetCertHash());
    }

    public static SslStreamCertificateContext For(string host) => Cache.GetOrAdd(host, MakeLeaf);

    static SslStreamCertificateContext MakeLeaf(string host)
    {
        var now = DateTimeOffset.UtcNow;
        var req = new CertificateRequest("CN=" + host, _leafKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(host);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(_ca, true, false));
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7f;
        using var cert = req.Create(_ca, now.AddDays(-1), now.AddYears(1), serial);
        using var withKey = cert.CopyWithPrivateKey(_leafKey);
        var leaf = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
        return SslStreamCertificateContext.Create(leaf, new X509Certificate2Collection(_ca), offline: true);
    }

    public static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static string Jwt(JsonObject claims)
    {
        var header = new JsonObject { ["typ"] = "JWT", ["alg"] = "RS256", ["x5t"] = Kid, ["kid"] = Kid };
        var signed = B64Url(Encoding.UTF8.GetBytes(header.ToJsonString())) + "." + B64Url(Encoding.UTF8.GetBytes(claims.ToJsonString()));
        var sig = SigningKey.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return signed + "." + B64Url(sig);
    }

    public static JsonObject Jwks()
    {
        var p = SigningKey.ExportParameters(false);
        return new JsonObject
        {
            ["keys"] = new JsonArray(new JsonObject
            {
                ["kty"] = "RSA", ["use"] = "sig", ["kid"] = Kid, ["x5t"] = Kid,
                ["n"] = B64Url(p.Modulus), ["e"] = B64Url(p.Exponent),
                ["x5c"] = new JsonArray(Convert.ToBase64String(SigningCert.RawData)),
            })
        };
    }
}
