// Stand-in for a Loxone Miniserver (a device) and for Loxone's cloud DNS (a server of Loxone's), for tests and tries on this machine.
// Not the real device or service: it serves only what Control4DriverCreator asks for, listening on 127.0.0.1 only.
// At start it makes an RSA key pair and a certificate for it, trusts that certificate for the current user until it stops,
// and maps the cloud names that the program calls to 127.0.0.1 in /etc/hosts where missing.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;

public sealed class Miniserver : IAsyncDisposable
{
    public const string CloudDnsName = "dns.loxonecloud.com";

    readonly string serial;
    readonly X509Certificate2 certificate;
    readonly X509Certificate2 trustedCertificate;
    WebApplication device;
    WebApplication cloudDns;

    public RSA Key { get; } = RSA.Create(2048);
    public int HttpPort { get; private set; }
    public int HttpsPort { get; private set; }
    public string SerialClean => serial.Replace(":", "").ToLower();
    /// <summary>
    /// A real Miniserver's dyndns name begins with its own IP address written with dashes, but here
    /// it always begins with the loopback address.
    /// </summary>
    public string DyndnsName => "127-0-0-1." + SerialClean + ".dyndns.loxonecloud.com";

    Miniserver(string serial)
    {
        this.serial = serial;

        CertificateRequest request = new CertificateRequest("CN=" + DyndnsName, Key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(DyndnsName);
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        trustedCertificate = X509CertificateLoader.LoadCertificate(certificate.Export(X509ContentType.Cert));
    }

    public static async Task<Miniserver> StartAsync(string serial, string user, string password, string structureFile, int httpPort = 0, int httpsPort = 0)
    {
        Miniserver miniserver = new Miniserver(serial);
        MapToLoopback(CloudDnsName, miniserver.DyndnsName);
        using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(miniserver.trustedCertificate);
        }

        miniserver.device = CreateApp(options =>
        {
            options.Listen(IPAddress.Loopback, httpPort);
            options.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(miniserver.certificate));
        });
        // The version is fixed at 1.0 here, whereas a real Miniserver reports its own firmware
        // version in this reply.
        miniserver.device.MapGet("/jdev/cfg/api", () => Reply("dev/cfg/api", "{'snr': '" + serial + "', 'version':'1.0'}"));
        miniserver.device.MapGet("/jdev/sys/getPublicKey", () => Reply("dev/sys/getPublicKey",
            "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(miniserver.Key.ExportSubjectPublicKeyInfo()) + "\n-----END CERTIFICATE-----"));
        miniserver.device.MapGet("/data/LoxAPP3.json", (HttpRequest request) =>
            request.Headers.Authorization.ToString() == "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(user + ":" + password))
                ? Results.Text(File.ReadAllText(structureFile), "application/json")
                : Results.Unauthorized());
        await miniserver.device.StartAsync();

        foreach (Uri url in miniserver.device.Urls.Select(url => new Uri(url)))
        {
            if (url.Scheme == "https") miniserver.HttpsPort = url.Port;
            else miniserver.HttpPort = url.Port;
        }
        return miniserver;
    }

    // Loxone's cloud DNS on port 80: getip answers this Miniserver's serial with its address and HTTPS port
    public async Task StartCloudDnsAsync()
    {
        cloudDns = CreateApp(options => options.Listen(IPAddress.Loopback, 80));
        cloudDns.MapGet("/", (HttpRequest request) => JsonSerializer.Serialize(request.Query["snr"] == SerialClean
            ? new { cmd = "getip", Code = 200, IP = "127.0.0.1:" + HttpsPort }
            : (object)new { cmd = "getip", Code = 404 }));
        await cloudDns.StartAsync();
    }

    public async Task StopCloudDnsAsync()
    {
        if (cloudDns == null) return;
        await cloudDns.DisposeAsync();
        cloudDns = null;
    }

    public async ValueTask DisposeAsync()
    {
        await StopCloudDnsAsync();
        await device.DisposeAsync();
        using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Remove(trustedCertificate);
        }
    }

    static WebApplication CreateApp(Action<KestrelServerOptions> listen)
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(listen);
        return builder.Build();
    }

    static string Reply(string control, string value) =>
        JsonSerializer.Serialize(new { LL = new { control, value, Code = "200" } });

    static void MapToLoopback(params string[] hostNames)
    {
        string[] known = File.ReadAllText("/etc/hosts").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        string[] missing = hostNames.Except(known).ToArray();
        if (missing.Length > 0)
        {
            File.AppendAllText("/etc/hosts", "\n127.0.0.1 " + string.Join(" ", missing) + "\n");
        }
    }
}
