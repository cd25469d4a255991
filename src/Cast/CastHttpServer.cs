using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace TelreLia.MediaNode.Cast;

/// <summary>
/// Serves the HLS directory that CastHlsEncoder writes, so a Cast device can fetch the playlist and
/// segments over the LAN. A small Kestrel app of its own, on an ephemeral port of the address
/// <see cref="CastLan.AdvertisedHost"/> picks.
/// </summary>
public sealed class CastHttpServer : IAsyncDisposable
{
    private WebApplication? _app;

    /// <summary>The base URL, <c>http://&lt;LAN address&gt;:&lt;port&gt;</c>, with no trailing slash.</summary>
    public string Prefix { get; private set; } = "";

    /// <summary>Starts serving the files under <paramref name="rootDir"/> on an ephemeral port.</summary>
    public async Task StartAsync(string rootDir, CancellationToken ct)
    {
        string host = CastLan.AdvertisedHost();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrel(k => k.Listen(IPAddress.TryParse(host, out var ip) ? ip : IPAddress.Any, 0));
        var app = builder.Build();

        // The Default Media Receiver is a web app that fetches through XHR, so every answer
        // carries CORS headers and preflights are answered.
        app.Use(async (ctx, next) =>
        {
            ctx.Response.Headers.AccessControlAllowOrigin = "*";
            ctx.Response.Headers.AccessControlAllowHeaders = "*";
            ctx.Response.Headers.AccessControlAllowMethods = "GET, HEAD, OPTIONS";
            if (HttpMethods.IsOptions(ctx.Request.Method))
            {
                ctx.Response.StatusCode = StatusCodes.Status204NoContent;
                return;
            }

            await next(ctx).ConfigureAwait(false);
        });
        var types = new FileExtensionContentTypeProvider();
        types.Mappings[".m3u8"] = "application/vnd.apple.mpegurl";
        types.Mappings[".ts"] = "video/mp2t";
        // The physical provider refuses paths outside the root; anything missing falls through to 404.
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(rootDir)),
            ContentTypeProvider = types,
            ServeUnknownFileTypes = false,
            // The live playlist changes every segment, so it must never be cached.
            OnPrepareResponse = f =>
            {
                if (f.File.Name.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
                    f.Context.Response.Headers.CacheControl = "no-cache, no-store";
            },
        });
        app.Run(ctx =>
        {
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            return Task.CompletedTask;
        });

        await app.StartAsync(ct).ConfigureAwait(false);
        _app = app;
        var bound = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Prefix = $"http://{host}:{new Uri(bound).Port}";
    }

    /// <summary>Stops the server.</summary>
    public async ValueTask DisposeAsync()
    {
        if (_app is null)
            return;
        try
        {
            await _app.StopAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        }
        catch
        {
            // best effort
        }

        await _app.DisposeAsync().ConfigureAwait(false);
        _app = null;
    }
}
