using Microsoft.Extensions.FileProviders;

namespace AllaDor.Api;

/// <summary>
/// Optional static file root for the admin SPA (same-origin deploy: API + UI on one port).
/// Resolution order:
/// 1) <c>Web:AdminUiRoot</c> — absolute path, or path relative to the API content root.
/// 2) Default: <c>admin-ui</c> directory next to the content root when <c>index.html</c> exists.
/// </summary>
internal static class AdminUiFileProviderFactory
{
    public static AdminUiStaticMount? TryCreate(IWebHostEnvironment env, IConfiguration configuration, ILogger logger)
    {
        var configured = configuration["Web:AdminUiRoot"]?.Trim();
        string? resolved;

        if (!string.IsNullOrEmpty(configured))
        {
            // Path.Combine returns the configured value unchanged when it is rooted, so absolute
            // paths bypass the content root.
            resolved = Path.GetFullPath(Path.Combine(env.ContentRootPath, configured));
            // A configured root only has to exist; unlike the default, it is not checked for
            // index.html.
            if (!Directory.Exists(resolved))
            {
                logger.LogWarning("Web:AdminUiRoot 指向的目录不存在: {Path}", resolved);
                return null;
            }
        }
        else
        {
            // The default sits one level above the content root, as a sibling directory, not
            // inside it.
            var embedded = Path.GetFullPath(Path.Combine(env.ContentRootPath, "..", "admin-ui"));
            if (!Directory.Exists(embedded) || !File.Exists(Path.Combine(embedded, "index.html")))
                return null;

            resolved = embedded;
        }

        logger.LogInformation("管理端静态资源目录: {Path}", resolved);
        return new AdminUiStaticMount(new PhysicalFileProvider(resolved), resolved);
    }
}

/// <summary>
/// RootDirectory is the absolute path the fallback route uses to read index.html.
/// </summary>
internal sealed record AdminUiStaticMount(PhysicalFileProvider Files, string RootDirectory);
