/*
 * Starts the NetMon web host: it layers configuration, picks Windows service or systemd hosting,
 * replaces the bootstrap logger with Serilog, decides on HTTPS, registers services and then builds
 * the app. Before the pipeline is assembled it logs runtime details, warns about privileged
 * listener ports and initializes the database, so both finish before any request is served.
 * Middleware order is significant: forwarded headers, request logging and error handling run
 * first, then compression and static files, the setup gate, authentication, authorization and
 * antiforgery, and finally the endpoint maps. The exit code is 0 after a normal shutdown and 1
 * after an unhandled exception, and the log is always flushed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using NetMon.Core.Common;
using NetMon.Infrastructure;
using NetMon.Infrastructure.Data;
using NetMon.Services;
using NetMon.Web.Api;
using NetMon.Web.Auth;
using NetMon.Web.Components;
using NetMon.Web.Components.Shared;
using NetMon.Web.Hosting;
using NetMon.Web.Terminal;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.OpenApi.Models;
using Serilog;
using Serilog.AspNetCore;
using Swashbuckle.AspNetCore.SwaggerUI;
using System.Text;
using System.Text.Json.Serialization;

// Bootstrap logging captures host construction before Serilog replaces it.
Log.Logger = new LoggerConfiguration()
    .MinimumLevel.Information()
    .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
    .CreateBootstrapLogger();

try
{
    // Using the executable's directory as the content root makes relative files resolve the same
    // way regardless of the working directory, which a service manager may set elsewhere.
    var builder = WebApplication.CreateBuilder(new WebApplicationOptions
    {
        Args = args,
        ContentRootPath = AppContext.BaseDirectory
    });

    // Settings from the shared configuration directory are layered on top of
    // the local appsettings.json, followed by environment variables and the
    // command line.
    var configDirectory = PlatformPaths.ConfigDirectory;
    // Later sources override earlier ones, so the command line wins over environment variables,
    // which win over the shared files; for example NETMON_Security__Https__Enabled=false becomes
    // Security:Https:Enabled once the prefix is stripped.
    builder.Configuration
        .AddJsonFile(Path.Combine(configDirectory, "appsettings.json"), optional: true, reloadOnChange: true)
        .AddJsonFile(Path.Combine(configDirectory, $"appsettings.{builder.Environment.EnvironmentName}.json"), optional: true, reloadOnChange: true)
        .AddEnvironmentVariables(prefix: "NETMON_")
        .AddCommandLine(args);

    if (WindowsServiceHelpers.IsWindowsService())
    {
        builder.Host.UseWindowsService(service => service.ServiceName = "NetMon");
    }
    else if (Microsoft.Extensions.Hosting.Systemd.SystemdHelpers.IsSystemdService())
    {
        // Joins the systemd service manager so journald records lifecycle
        // notifications; stdout/stderr already reach it regardless.
        builder.Host.UseSystemd();
    }

    builder.Host.UseSerilog((context, services, configuration) =>
    {
        // Sinks read from configuration come first, and the console and file sinks are always
        // added on top. The file size limit converts megabytes with long arithmetic, so the
        // default 64 gives 67,108,864 bytes, and files roll daily or on size, keeping 31 by
        // default.
        configuration.ReadFrom.Configuration(context.Configuration).ReadFrom.Services(services)
            .Enrich.FromLogContext().Enrich.WithProperty("Application", "NetMon")
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                Path.Combine(LogDirectory(context.Configuration), "netmon-.log"),
                restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Debug,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: context.Configuration.GetValue("Logging:File:RetainedFileCountLimit", 31),
                fileSizeLimitBytes: context.Configuration.GetValue("Logging:File:FileSizeLimitMb", 64) * 1024L * 1024L,
                shared: true,
                rollOnFileSizeLimit: true,
                encoding: new UTF8Encoding(encoderShouldEmitUTF8Identifier: true),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext} {Message:lj}{NewLine}{Exception}");
    });

    // HTTPS is decided before the services are registered because Kestrel must
    // be configured on the host itself, not on the running application.
    ConfigureHttps(builder);

    builder.Services.AddNetMonInfrastructure(builder.Configuration);
    builder.Services.AddNetMonServices(builder.Configuration);
    builder.Services.AddNetMonAuthentication(builder.Configuration);
    builder.Services.AddNetMonUi();

    // PNG and PDF exports (Charts, TopologyMap) return the rasterised image as base64 through JS
    // interop, far above SignalR's 32 KB default for one incoming message.
    builder.Services.AddRazorComponents().AddInteractiveServerComponents()
        .AddHubOptions(o => o.MaximumReceiveMessageSize = 16 * 1024 * 1024);
    // The concrete handlers are registered first, and CircuitHandler resolves to those same scoped
    // instances, so a circuit's handler is both injectable and receives circuit events; both
    // CircuitHandler registrations are enumerated.
    builder.Services.AddCascadingAuthenticationState();
    // An open page re-checks its session as the cookie does, and loses its sign-in when it is gone.
    builder.Services.AddScoped<Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider, SessionRevalidatingAuthenticationStateProvider>();
    builder.Services.AddScoped<CircuitIdentityHandler>();
    builder.Services.AddScoped<Microsoft.AspNetCore.Components.Server.Circuits.CircuitHandler>(sp => sp.GetRequiredService<CircuitIdentityHandler>());
    builder.Services.AddScoped<TerminalCircuitTracker>();
    builder.Services.AddScoped<Microsoft.AspNetCore.Components.Server.Circuits.CircuitHandler>(sp => sp.GetRequiredService<TerminalCircuitTracker>());

    // Controllers and minimal APIs keep separate JSON options, so both get the string enum
    // converter to send and accept enums by name.
    builder.Services.AddControllers().AddJsonOptions(json => json.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter()));
    builder.Services.ConfigureHttpJsonOptions(json => json.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
    builder.Services.AddProblemDetails();
    // Compression over HTTPS is off by default and is switched on explicitly here.
    builder.Services.AddResponseCompression(o => o.EnableForHttps = true);
    builder.Services.AddAntiforgery();

    // Header forwarding is honoured ONLY from configured proxies. Forwarded
    // headers are otherwise trivially spoofable and would let a caller skip
    // the secure-cookie and HTTPS decisions or distort audit entries.
    builder.Services.Configure<Microsoft.AspNetCore.Builder.ForwardedHeadersOptions>(forwarded =>
    {
        forwarded.ForwardedHeaders = Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedFor | Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedProto;
        // Clearing the default loopback entries means that, with no proxies configured, forwarded
        // headers are ignored for every caller.
        forwarded.KnownProxies.Clear();
        forwarded.KnownNetworks.Clear();
        foreach (var entry in builder.Configuration.GetSection("Security:TrustedProxies").Get<string[]>() ?? [])
        {
            // Only literal IP addresses are accepted; any entry that fails to parse, such as a
            // network range, is skipped without notice.
            if (IPAddress.TryParse(entry, out var address))
            {
                forwarded.KnownProxies.Add(address);
            }
        }
    });

    // Swagger is on unless the key is set to false, and the same key is read again when the
    // pipeline is built, so registration and middleware stay in step.
    if (builder.Configuration.GetValue("NetMon:EnableSwagger", true))
    {
        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen(swagger =>
        {
            swagger.SwaggerDoc("v1", new OpenApiInfo
            {
                Title = "NetMon API",
                Version = "v1",
                Description = "Network monitoring platform for Cisco, MikroTik and standards-based network devices.",
                Contact = new OpenApiContact { Name = "Alex Morgan" }
            });
            swagger.OperationFilter<QueryModelOperationFilter>();
        });
    }

    var app = builder.Build();

    Log.Information("{Banner}", NetMonInfo.Banner);
    Log.Information("Runtime: {Framework} on {Os} ({Architecture})", System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription, System.Runtime.InteropServices.RuntimeInformation.OSDescription.Trim(), System.Runtime.InteropServices.RuntimeInformation.OSArchitecture);
    Log.Information("Paths: {Layout}", PlatformPaths.Describe());

    // The warning needs the built app's configuration, so it runs only after Build.
    WarnAboutPrivilegedPorts(app);

    await InitializeApplicationAsync(app);

    // Forwarded headers must run before anything that inspects the scheme, the
    // remote address or the host (request logging, antiforgery, redirection).
    app.UseForwardedHeaders();
    // An exception or a status of 500 or above logs at Error, SignalR traffic under /_blazor at
    // Verbose, and everything else at Debug; a 404 on an API path is therefore logged at Debug.
    app.UseSerilogRequestLogging(o => o.GetLevel = (context, _, ex) =>
        ex != null || context.Response.StatusCode >= 500 ? Serilog.Events.LogEventLevel.Error
        : context.Request.Path.StartsWithSegments("/_blazor") ? Serilog.Events.LogEventLevel.Verbose
        : Serilog.Events.LogEventLevel.Debug);

    if (app.Environment.IsDevelopment())
    {
        app.UseDeveloperExceptionPage();
    }
    else
    {
        // Outside development, failures are re-executed against /error in a fresh scope, and HSTS
        // is sent.
        app.UseExceptionHandler("/error", createScopeForErrors: true);
        app.UseHsts();
    }

    // Redirection to HTTPS is off unless it is configured.
    if (app.Configuration.GetValue("Security:Https:RedirectHttpToHttps", false))
    {
        app.UseHttpsRedirection();
    }

    app.UseResponseCompression();
    app.UseStaticFiles();

    // The setup gate runs before authentication, so it sees requests before any sign-in is
    // checked.
    app.UseNetMonSetupGate();

    app.UseAuthentication();
    app.UseAuthorization();
    app.UseAntiforgery();

    if (app.Configuration.GetValue("NetMon:EnableSwagger", true))
    {
        app.UseSwagger();
        app.UseSwaggerUI(ui =>
        {
            ui.SwaggerEndpoint("/swagger/v1/swagger.json", "NetMon API v1");
            ui.DocumentTitle = "NetMon API";
        });
    }

    app.MapNetMonApi();
    app.MapControllers();
    app.MapNetMonSignOut();
    app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

    // Before the host runs, app.Urls is usually empty, so the configured Urls value, or
    // "(default)", is logged instead.
    Log.Information("{Product} is listening on {Urls}", "NetMon", app.Urls.Count > 0 ? string.Join(", ", app.Urls) : app.Configuration["Urls"] ?? "(default)");
    await app.RunAsync();
    return 0;
}
catch (HostAbortedException)
{
    // Rethrown so that a host aborted on purpose by tooling is neither logged as fatal nor turned
    // into exit code 1.
    throw;
}
catch (Exception ex)
{
    Log.Fatal(ex, "{Product} terminated unexpectedly", "NetMon");
    return 1;
}
finally
{
    Log.Information("{Product} has stopped", "NetMon");
    await Log.CloseAndFlushAsync();
}

// The configured directory, possibly null, is passed together with the platform default, and
// PlatformPaths chooses the result.
static string LogDirectory(Microsoft.Extensions.Configuration.IConfiguration configuration) =>
    PlatformPaths.ResolveDirectory(configuration.GetValue<string>("Logging:File:Directory"), PlatformPaths.LogDirectory);

// Resolves the TLS certificate, then either wires Kestrel to it or falls back
// to plain HTTP when nothing is available.
static void ConfigureHttps(WebApplicationBuilder builder)
{
    var section = builder.Configuration.GetSection("Security:Https");
    // Enabled defaults to true, so HTTPS is attempted unless it is switched off.
    if (!section.GetValue("Enabled", true))
    {
        // Explicit choice to run without HTTPS.
        return;
    }

    var resolved = HttpsCertificate.Resolve(section);
    // A developer certificate leaves Kestrel's HTTPS defaults untouched.
    if (resolved.Source == HttpsCertificateSource.Developer)
    {
        return;
    }

    if (resolved.Certificate is null)
    {
        UseHttpFallback(builder);
        return;
    }

    var certificate = resolved.Certificate;
    builder.WebHost.ConfigureKestrel(kestrel =>
    {
        kestrel.ConfigureHttpsDefaults(https =>
        {
            https.ServerCertificate = certificate;
            // Only TLS 1.2 and 1.3 are negotiated, and the Server response header is removed.
            https.SslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13;
        });
        kestrel.AddServerHeader = false;
    });

    // Only a configured certificate gets its subject and expiry logged.
    if (resolved.Source == HttpsCertificateSource.Configured)
    {
        Log.Information("Loaded the HTTPS certificate {Subject} expiring {Expiry:yyyy-MM-dd}", certificate.Subject, certificate.NotAfter);
    }
}

// Removes every https:// address so the app listens for HTTP only.
static void UseHttpFallback(WebApplicationBuilder builder)
{
    var configured = builder.Configuration["Urls"];
    var plainHttp = (configured ?? string.Empty)
        .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Where(url => !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        .ToArray();

    if (plainHttp.Length == 0)
    {
        // With nothing left, the listen addresses are not changed and the host starts with
        // whatever it would otherwise use.
        Log.Error("No HTTPS certificate is available and {Urls} offers no plain HTTP address, so there is nothing left to listen on. Add an http:// address to Urls, or set Security:Https:CertificatePath to a certificate file", configured ?? "(default)");
        return;
    }

    builder.WebHost.UseUrls(plainHttp);
    Log.Warning("No HTTPS certificate is available, so this run serves plain HTTP on {Urls} only. Sign-in details will cross the network unprotected - fix the certificate before using it on an untrusted network", string.Join(", ", plainHttp));
}

static async Task InitializeApplicationAsync(WebApplication app)
{
    // The initializer is resolved from its own scope, which is disposed once initialization
    // finishes.
    using var scope = app.Services.CreateScope();
    var initializer = scope.ServiceProvider.GetRequiredService<DbInitializer>();

    var initialPassword = await initializer.InitializeAsync(app.Configuration["NetMon:InitialAdminPassword"], CancellationToken.None);

    // A non-empty result is reported as the password of a newly created bootstrap account named
    // admin.
    if (!string.IsNullOrEmpty(initialPassword))
    {
        Log.Warning("A bootstrap administrator account was created. Username: {Username}. Password: {Password}. Sign in and change it immediately.", "admin", initialPassword);
    }
}

// A port below 1024 needs either the bind capability or root.
static void WarnAboutPrivilegedPorts(WebApplication app)
{
    // The check only applies on Unix and can be silenced by setting NETMON_SKIP_PORT_WARNING to
    // exactly "1".
    if (!PlatformPaths.IsUnix || Environment.GetEnvironmentVariable("NETMON_SKIP_PORT_WARNING") == "1")
    {
        return;
    }

    if (IsElevated())
    {
        return;
    }

    List<string> privileged = [];
    Consider("Listeners:Syslog", "UdpPort", "syslog");
    Consider("Listeners:Traps", "UdpPort", "SNMP traps");

    // The warning is logged once, listing every flagged listener, for example "syslog on UDP 514".
    if (privileged.Count > 0)
    {
        Log.Warning("{Product} is not running as root and these listeners use privileged ports: {Listeners}. Either grant the capability (sudo setcap 'cap_net_bind_service=+ep' /path/to/NetMon.Web), redirect the port, or move the listener above 1024 in the configuration.", "NetMon", string.Join(", ", privileged));
    }

    void Consider(string section, string key, string label)
    {
        // A listener counts unless its Enabled key is false.
        if (!app.Configuration.GetValue(section + ":Enabled", true))
        {
            return;
        }

        var port = app.Configuration.GetValue<int>(section + ":" + key);
        // A missing port reads as 0 and is ignored; 1024 and above are not privileged, so 1023 is
        // flagged and 1024 is not.
        if (port > 0 && port < 1024)
        {
            privileged.Add($"{label} on UDP {port}");
        }
    }
}

// On Unix this is true for a process running as root.
static bool IsElevated() => Environment.IsPrivilegedProcess;
