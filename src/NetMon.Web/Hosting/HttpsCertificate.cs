using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace NetMon.Web.Hosting;

/// <summary>Which certificate the web server answers HTTPS with.</summary>
internal sealed record HttpsCertificateResult(
    HttpsCertificateSource Source,
    X509Certificate2? Certificate);

/// <summary>
/// Resolves the HTTPS certificate a NetMon host presents.
///
/// A deployment names one explicitly through Https:CertificatePath; when that file cannot be
/// used NetMon falls back to its own certificate. Without one, NetMon issues itself a certificate
/// on first start and keeps it, instead of silently running HTTP-only behind a binding that says HTTPS.
///
/// That certificate is self-signed, so browsers warn until someone points NetMon at a
/// certificate their machines already trust. The warning is real and the certificate works.
/// </summary>
internal static class HttpsCertificate
{
    internal const string SelfSignedFileName = "netmon-selfsigned.pfx";

    // The OID the ASP.NET Core development certificate carries. Matching it exactly keeps a
    // certificate that merely looks development-ish from being trusted as the real one.
    private const string AspNetCoreCertificateOid = "1.3.6.1.4.1.311.84.1.1";

    /// <summary>
    /// A stored certificate is reused only while more than 14 days of validity remain. Inside that
    /// window a new one is issued on the next start.
    /// </summary>
    private static readonly TimeSpan RenewalMargin = TimeSpan.FromDays(14);
    /// <summary>
    /// 365 * 3 = 1095 days, with leap days not counted.
    /// </summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromDays(365 * 3);

    internal static HttpsCertificateResult Resolve(IConfiguration https)
    {
        var configuredPath = https.GetValue<string>("CertificatePath");

        // A configured path takes precedence. When it fails, UseDeveloperCertificate is not
        // consulted and the fallback goes straight to the self-signed certificate.
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            var resolved = NetMon.Core.Common.PlatformPaths.ResolveFile(
                configuredPath, "netmon.pfx", NetMon.Core.Common.PlatformPaths.ConfigDirectory);

            var configured = LoadConfigured(resolved, https.GetValue<string>("CertificatePassword"));

            if (configured is not null)
                return new HttpsCertificateResult(HttpsCertificateSource.Configured, configured);

            Log.Warning("Falling back to the certificate {Product} issues for itself", "NetMon");
        }
        else if (https.GetValue("UseDeveloperCertificate", false))
        {
            // The Developer result carries no certificate object, only the source.
            if (DeveloperCertificateExists())
                return new HttpsCertificateResult(HttpsCertificateSource.Developer, null);

            Log.Information(
                "UseDeveloperCertificate is on but no ASP.NET Core development certificate exists on this machine. " +
                "That certificate comes from the .NET SDK, which a published {Product} does not include",
                "NetMon");
        }

        var selfSigned = LoadOrIssueSelfSigned();

        // None means every option failed and no certificate is available.
        return selfSigned is not null
            ? new HttpsCertificateResult(HttpsCertificateSource.SelfSigned, selfSigned)
            : new HttpsCertificateResult(HttpsCertificateSource.None, null);
    }

    private static X509Certificate2? LoadConfigured(string path, string? password)
    {
        if (!File.Exists(path))
        {
            Log.Warning("The configured HTTPS certificate {Path} was not found", path);
            return null;
        }

        var certificate = Load(path, password);

        if (certificate is null)
            return null;

        // Without a private key the server cannot complete a TLS handshake, so such a file counts
        // as unusable.
        if (!certificate.HasPrivateKey)
        {
            Log.Error("The HTTPS certificate {Path} carries no private key, so it cannot serve TLS", path);
            return null;
        }

        return certificate;
    }

    private static bool DeveloperCertificateExists()
    {
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            // X509Certificate2 reports NotBefore and NotAfter in local time, so the comparison
            // uses DateTime.Now rather than UtcNow.
            var now = DateTime.Now;

            foreach (var candidate in store.Certificates)
            {
                if (!candidate.HasPrivateKey || candidate.NotBefore > now || candidate.NotAfter < now)
                    continue;

                foreach (var extension in candidate.Extensions)
                {
                    if (extension.Oid?.Value == AspNetCoreCertificateOid)
                        return true;
                }
            }
        }
        catch (CryptographicException)
        {
            // The store is not readable on this machine. NetMon can still issue its own.
        }
        catch (PlatformNotSupportedException)
        {
            // No certificate store to read on this platform.
        }

        return false;
    }

    private static X509Certificate2? LoadOrIssueSelfSigned()
    {
        string path;

        try
        {
            Directory.CreateDirectory(NetMon.Core.Common.PlatformPaths.ConfigDirectory);

            path = Path.Combine(NetMon.Core.Common.PlatformPaths.ConfigDirectory, SelfSignedFileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error(ex,
                "The configuration directory {Directory} is not writable, so no certificate can be stored",
                NetMon.Core.Common.PlatformPaths.ConfigDirectory);

            return null;
        }

        if (File.Exists(path))
        {
            var stored = Load(path, password: null);

            // A file that loads without a private key, or expires within RenewalMargin, is
            // replaced rather than used.
            if (stored is not null && stored.HasPrivateKey && stored.NotAfter > DateTime.Now.Add(RenewalMargin))
            {
                Log.Information("Using the HTTPS certificate {Product} issued for itself, expiring {Expiry:yyyy-MM-dd}",
                    "NetMon", stored.NotAfter);

                return stored;
            }

            Log.Information("The stored certificate is missing, unreadable or about to expire; issuing a new one");
        }

        try
        {
            var certificate = Issue();
            // Exported without a password, matching the null password that every later Load of
            // this file passes.
            var exported = certificate.Export(X509ContentType.Pfx);

            File.WriteAllBytes(path, exported);
            // Runs after the write, so the file exists when its mode is changed.
            Protect(path);

            // The issued certificate holds an in-memory key. The copy NetMon returns is loaded
            // back from the stored file so that it owns its key and Kestrel can use it.
            var issued = Load(path, password: null);

            // A null result has already been logged by Load and is returned as no certificate.
            if (issued is not null)
            {
                Log.Warning(
                    "{Product} issued itself an HTTPS certificate for {Subject}, valid until {Expiry:yyyy-MM-dd}, " +
                    "and stored it at {Path}. Browsers will warn that they do not recognise the issuer. " +
                    "Install a certificate your machines already trust to remove the warning",
                    "NetMon", issued.Subject, issued.NotAfter, path);
            }

            return issued;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            Log.Error(ex, "Could not issue an HTTPS certificate");
            return null;
        }
    }

    private static X509Certificate2 Issue()
    {
        var hostName = SafeHostName();
        using var key = RSA.Create(2048);

        var request = new CertificateRequest(
            new X500DistinguishedName($"CN={hostName}, O=NetMon"),
            key,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(
            certificateAuthority: false, hasPathLengthConstraint: false, pathLengthConstraint: 0, critical: true));

        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, critical: true));

        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1")], critical: false));

        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, critical: false));
        request.CertificateExtensions.Add(BuildSubjectAlternativeNames(hostName));

        var now = DateTimeOffset.UtcNow;

        // Starting validity one day back lets clients whose clock runs behind the server's accept
        // the certificate at once.
        return request.CreateSelfSigned(now.AddDays(-1), now.Add(Lifetime));
    }

    private static X509Extension BuildSubjectAlternativeNames(string hostName)
    {
        var builder = new SubjectAlternativeNameBuilder();
        // Case-insensitive, so a host name of "localhost" or a resolved name differing only in
        // case is added once.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "localhost", hostName };

        try
        {
            var hostEntry = Dns.GetHostEntry(hostName);

            if (!string.IsNullOrWhiteSpace(hostEntry.HostName))
                names.Add(hostEntry.HostName);
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        {
            // The machine's own name does not resolve to a DNS host entry. IP SANs below still let
            // browsers reach the server by address. Loopback is the floor.
        }

        foreach (var name in names)
            builder.AddDnsName(name);

        builder.AddIpAddress(IPAddress.Loopback);
        builder.AddIpAddress(IPAddress.IPv6Loopback);

        // Only IPv4 addresses from adapters that are up and not loopback come from here. IPv6 is
        // covered by the loopback entry alone.
        foreach (var address in LocalAddresses())
            builder.AddIpAddress(address);

        return builder.Build(critical: false);
    }

    private static IEnumerable<IPAddress> LocalAddresses()
    {
        var found = new List<IPAddress>();

        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up ||
                    adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                foreach (var unicast in adapter.GetIPProperties().UnicastAddresses)
                {
                    var address = unicast.Address;

                    // found.Contains keeps an address assigned to several adapters from appearing
                    // twice.
                    if (address.AddressFamily == AddressFamily.InterNetwork &&
                        !IPAddress.IsLoopback(address) &&
                        !found.Contains(address))
                    {
                        found.Add(address);
                    }
                }
            }
        }
        catch (NetworkInformationException)
        {
            // No network interfaces are visible. Loopback SANs still cover local access.
        }

        return found;
    }

    private static string SafeHostName()
    {
        try
        {
            var name = Dns.GetHostName();
            // An empty or blank host name falls back to "localhost", so the subject and SANs
            // always have a name.
            return string.IsNullOrWhiteSpace(name) ? "localhost" : name;
        }
        catch (SocketException)
        {
            return "localhost";
        }
    }

    /// <summary>
    /// Loads a PFX. On Windows the private key has to be persisted for Kestrel to use it, and a
    /// key that lands in the roaming store fails the same way as one that cannot be persisted at
    /// all. MachineKeySet is therefore the first choice on Windows and ephemeral on Unix, where
    /// no certificate store exists to hold it.
    /// </summary>
    private static X509Certificate2? Load(string path, string? password)
    {
        // Order matters. The first flag set that loads wins, and later sets are tried only after a
        // failure.
        var flagSets = OperatingSystem.IsWindows()
            ? new[]
            {
                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet,
                X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet,
                X509KeyStorageFlags.Exportable
            }
            : new[]
            {
                X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet,
                X509KeyStorageFlags.Exportable
            };

        // Holds the most recent failure, logged only when every flag set fails.
        Exception? last = null;

        foreach (var flags in flagSets)
        {
            try
            {
                return new X509Certificate2(path, password, flags);
            }
            catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
            {
                last = ex;
            }
        }

        Log.Error(last, "The HTTPS certificate {Path} could not be loaded", path);
        return null;
    }

    private static void Protect(string path)
    {
        // Windows has no Unix file modes, so the file keeps its default permissions there.
        if (OperatingSystem.IsWindows())
            return;

        try
        {
            // Owner read and write only, because the file holds the private key.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            Log.Warning(ex, "Could not restrict the permissions on {Path}", path);
        }
    }
}
