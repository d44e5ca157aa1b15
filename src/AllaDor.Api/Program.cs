/*
 * Boots the API host. It first settles the working directory and the binding mode, then registers
 * controllers, authentication and application services. The pipeline covers CORS, WebSockets,
 * authentication, the optional admin SPA files and the API endpoints. Outside Development, while
 * Web:AutoLanHttps keeps its default of true, URL settings are cleared and Kestrel listens on all
 * interfaces: an optional plain HTTP port, plus HTTPS with the certificate kept by
 * AutoLanCertificate. Otherwise a non-blank Urls setting decides the bindings. Before Run,
 * authentication data is seeded and the application configuration is loaded inside one service
 * scope.
 */
using System.Net;
using System.Security.Authentication;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using AllaDor.Api;
using AllaDor.Api.DependencyInjection;
using AllaDor.Api.Hosting;
using AllaDor.Contracts.Logging;
using AllaDor.Infrastructure.Persistence;

// Outside Development the working directory becomes the executable's folder, so relative paths
// resolve there even when the process starts elsewhere, as a Windows service does. The raw
// variable is read here because no host exists yet.
try
{
    var envName = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
    if (!string.Equals(envName, Environments.Development, StringComparison.OrdinalIgnoreCase))
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
}
catch
{
    // Ignore when working directory cannot be updated.
}

// An unset variable is treated as Production, so the matching appsettings.{env}.json is read
// below.
var runtimeEnvironment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
if (string.IsNullOrWhiteSpace(runtimeEnvironment))
    runtimeEnvironment = Environments.Production;

if (!string.Equals(runtimeEnvironment, Environments.Development, StringComparison.OrdinalIgnoreCase))
{
    try
    {
        // A throwaway configuration reads the same JSON files and environment variables only to
        // get Web:AutoLanHttps. This happens before CreateBuilder reads ASPNETCORE_URLS, so that
        // variable can be cleared for this process first.
        var bootstrapConfig = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
            .AddJsonFile($"appsettings.{runtimeEnvironment}.json", optional: true, reloadOnChange: false)
            .AddEnvironmentVariables()
            .Build();
        if (bootstrapConfig.GetValue("Web:AutoLanHttps", true))
            Environment.SetEnvironmentVariable("ASPNETCORE_URLS", null);
    }
    catch
    {
        // Fall back to hosting defaults if bootstrap parsing fails.
    }
}

var builder = WebApplication.CreateBuilder(args);
// Windows service integration applies only outside Development on Windows.
if (OperatingSystem.IsWindows() && !builder.Environment.IsDevelopment())
    builder.Host.UseWindowsService();

if (!builder.Environment.IsDevelopment() && builder.Configuration.GetValue("Web:AutoLanHttps", true))
{
    // Server URLs are emptied so the Listen calls below are the only configured endpoints.
    builder.WebHost.UseSetting(WebHostDefaults.ServerUrlsKey, string.Empty);
    // The defaults are HTTPS on 8248 and HTTP on 6243 when configuration sets neither.
    var httpsPort = builder.Configuration.GetValue("Web:LanHttpsPort", 8248);
    var httpPort = builder.Configuration.GetValue("Web:LanHttpPort", 6243);
    builder.WebHost.ConfigureKestrel((ctx, options) =>
    {
        var contentRoot = ctx.HostingEnvironment.ContentRootPath;
        var pfxPath = Path.Combine(contentRoot, "Data", "certs", "auto-lan.pfx");
        // The certificate is ensured while Kestrel options are configured, so a missing or stale
        // PFX under Data/certs is regenerated at startup.
        var cert = AllaDor.Api.AutoLanCertificate.EnsureAndLoad(pfxPath);
        // A port of 0 or below turns off the plain HTTP listener, while the HTTPS listener is
        // always added.
        if (httpPort > 0)
        {
            options.Listen(IPAddress.Any, httpPort, listen =>
            {
                listen.Protocols = HttpProtocols.Http1;
            });
        }

        options.Listen(IPAddress.Any, httpsPort, listen =>
        {
            listen.Protocols = HttpProtocols.Http1;
            // Only TLS 1.2 and 1.3 are offered, and both listeners are limited to HTTP/1.1.
            listen.UseHttps(new HttpsConnectionAdapterOptions
            {
                ServerCertificate = cert,
                SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            });
        });
    });
}
else
{
    // In Development, or with Web:AutoLanHttps false, a non-blank Urls value sets the bindings;
    // otherwise the hosting defaults apply.
    var bindUrls = builder.Configuration["Urls"]?.Trim();
    if (!string.IsNullOrWhiteSpace(bindUrls))
        builder.WebHost.UseUrls(bindUrls);
}

builder.Services.AddControllers().AddJsonOptions(options =>
{
    options.JsonSerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
    options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());
});
builder.Services.AddEndpointsApiExplorer();
builder.Services.AddSwaggerGen();
builder.Services.AddRenlelinServices(builder.Configuration, builder.Environment.ContentRootPath);
builder.Services.AddRenlelinAuthentication(builder.Configuration);
builder.Services.AddCors(options =>
{
    options.AddDefaultPolicy(policy =>
    {
        policy.AllowAnyHeader().AllowAnyMethod().AllowAnyOrigin();
    });
});

var app = builder.Build();

// File logging is configured after Build because it needs the resolved content root and
// environment.
var logDir = RenlelinLogPaths.ResolveLogDirectory(app.Environment.ContentRootPath, app.Environment.IsDevelopment());
var consoleSummary = app.Configuration.GetValue<bool>("Logging:Renlelin:ConsoleSummary", true);
RenlelinFileLog.Configure(logDir, enableConsole: true, includeTrace: true, consoleSummaryMode: consoleSummary);
app.Logger.LogInformation("应用日志：文件 {LogPath}；控制台模式 {ConsoleMode}", RenlelinFileLog.LogPath, consoleSummary ? "精简" : "完整");

if (app.Environment.IsDevelopment())
{
    app.UseSwagger();
    app.UseSwaggerUI();
}

app.UseCors();
// WebSockets middleware has to run before the shout and inbound-call WebSocket endpoints mapped
// below handle requests. Keep-alive pings go every 30 seconds.
app.UseWebSockets(new WebSocketOptions
{
    KeepAliveInterval = TimeSpan.FromSeconds(30),
});
app.UseAuthentication();
app.UseAuthorization();

var adminUi = AdminUiFileProviderFactory.TryCreate(app.Environment, app.Configuration, app.Logger);
if (adminUi is not null)
{
    var contentTypeProvider = new FileExtensionContentTypeProvider();
    // UseDefaultFiles must come before UseStaticFiles. It rewrites a request such as / to
    // /index.html when that file exists, and static files then serves it from the admin UI root.
    app.UseDefaultFiles(
        new DefaultFilesOptions
        {
            FileProvider = adminUi.Files,
            RequestPath = string.Empty,
        });
    app.UseStaticFiles(
        new StaticFileOptions
        {
            FileProvider = adminUi.Files,
            RequestPath = string.Empty,
            ContentTypeProvider = contentTypeProvider,
        });
}

app.MapControllers();
app.MapShoutWebSocket("/api/shout/ws");
app.MapInboundCallWebSocket("/api/inbound-call/ws");

if (adminUi is not null)
{
    // Unmatched requests outside /api get index.html, so the SPA handles its own routes. Unknown
    // /api paths get a bare 404 instead of the HTML shell.
    app.MapFallback(async context =>
    {
        if (context.Request.Path.StartsWithSegments("/api"))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        context.Response.ContentType = "text/html";
        await context.Response.SendFileAsync(
            Path.Combine(adminUi.RootDirectory, "index.html"));
    });
}

// Seeding runs before the configuration is loaded into the host, and both finish before Run starts
// accepting requests.
using (var scope = app.Services.CreateScope())
{
    var seeder = scope.ServiceProvider.GetRequiredService<RenlelinAuthDbSeeder>();
    await seeder.SeedAsync();
    RenlelinAppConfigBootstrap.LoadIntoHost(
        app,
        scope,
        app.Environment.ContentRootPath,
        ServiceCollectionExtensions.ResolveConfigPath(app.Configuration, app.Environment.ContentRootPath),
        scope.ServiceProvider.GetRequiredService<RenlelinApplicationHost>().MulticastPlaybackOptions.DeliveryMode);
}

// Bound addresses are known only after start. Failing to read them logs a warning and does not
// stop the app.
app.Lifetime.ApplicationStarted.Register(() =>
{
    try
    {
        var server = app.Services.GetRequiredService<IServer>();
        var addressesFeature = server.Features.Get<IServerAddressesFeature>();
        var addresses = addressesFeature?.Addresses;
        if (addresses is not null && addresses.Count > 0)
            app.Logger.LogInformation("Kestrel listening on: {Addresses}", string.Join(", ", addresses));
    }
    catch (Exception ex)
    {
        app.Logger.LogWarning(ex, "Could not read Kestrel listen addresses for diagnostics.");
    }
});

app.Run();
