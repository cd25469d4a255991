/*
 * Command-line entry point for a headless media graph engine. It parses options, then builds the
 * data directory, console logging, the graph and the host, in that order. It may start the
 * HTTP/gRPC/OSC control plane and apply a graph JSON file. It then either runs a fixed number of
 * ticks or waits until Ctrl+C. A single cancellation source, triggered by Ctrl+C, is shared by
 * host start, graph apply, the tick loop and the final wait. The returned exit code is 1 for a
 * bind failure without a config, 2 for a missing config file, 3 for an inspect error, and 4 when
 * the inspected sink had neither video nor audio.
 */
using System.CommandLine;

using TelreLia.MediaNode.Graph;
using TelreLia.MediaNode.Host;
using TelreLia.MediaNode.Osc;
using TelreLia.MediaNode.Protocol;

using Microsoft.Extensions.Logging;

namespace TelreLia.MediaNode;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var listenOption = new Option<string>(
            "--listen",
            () => $"http://127.0.0.1:{MediaNodeListenOptions.DefaultPort}",
            "HTTP bind URL. Loopback (http://127.0.0.1:47821) is the default; use http://0.0.0.0:PORT to listen on all interfaces.");

        // On Windows the default is null, so no socket path is passed to the host; on other
        // systems it is a fixed path under /tmp.
        var unixOption = new Option<string?>(
            "--unix-socket",
            () => OperatingSystem.IsWindows() ? null : "/tmp/jalrolor.sock",
            "Unix-domain socket for gRPC (ignored on Windows).");

        var noListenOption = new Option<bool>("--no-listen", "Do not start the HTTP control plane (config/ticks only).");

        var oscOption = new Option<bool>("--osc", "Enable OSC UDP control plane (no thumbnails or media payloads).");
        var oscPortOption = new Option<int>("--osc-port", () => OscListenOptions.DefaultPort, "OSC UDP listen port.");
        var oscBindOption = new Option<string>("--osc-bind", () => "127.0.0.1", "OSC bind address (127.0.0.1 or 0.0.0.0).");

        var configOption = new Option<FileInfo?>(
            "--config",
            "Graph JSON to apply on start.");

        var inspectOption = new Option<string?>(
            "--inspect",
            "Sink id to inspect after ticks (prints identity JSON).");

        var ticksOption = new Option<int>(
            "--ticks",
            () => 0,
            "Run this many graph ticks then exit (0 = run until cancelled).");

        var fpsOption = new Option<int>(
            "--fps",
            () => 30,
            "Tick rate when running until cancelled.");

        // The default resolves to a JalroLor folder under the per-user local application data
        // directory.
        var dataDirOption = new Option<string>(
            "--data-dir",
            () => System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalroLor"),
            "Data directory for NDI/OMT native probes.");

        var root = new RootCommand("JalroLor engine — headless A/V graph host")
        {
            listenOption,
            unixOption,
            noListenOption,
            oscOption,
            oscPortOption,
            oscBindOption,
            configOption,
            inspectOption,
            ticksOption,
            fpsOption,
            dataDirOption
        };

        root.SetHandler(async context =>
        {
            // The null-forgiving reads are for options that always have a default factory, so a
            // value is present even when the flag is omitted.
            var listen = context.ParseResult.GetValueForOption(listenOption)!;
            var unixSocket = context.ParseResult.GetValueForOption(unixOption);
            var noListen = context.ParseResult.GetValueForOption(noListenOption);
            var oscEnabled = context.ParseResult.GetValueForOption(oscOption);
            var oscPort = context.ParseResult.GetValueForOption(oscPortOption);
            var oscBind = context.ParseResult.GetValueForOption(oscBindOption)!;
            var config = context.ParseResult.GetValueForOption(configOption);
            var inspectId = context.ParseResult.GetValueForOption(inspectOption);
            var ticks = context.ParseResult.GetValueForOption(ticksOption);
            var fps = context.ParseResult.GetValueForOption(fpsOption);
            var dataDir = context.ParseResult.GetValueForOption(dataDirOption)!;

            // This makes sure the data directory exists before the graph is given it and a rings
            // path inside it.
            Directory.CreateDirectory(dataDir);

            using var logs = LoggerFactory.Create(b =>
                b.AddSimpleConsole(o => o.SingleLine = true).SetMinimumLevel(LogLevel.Information));

            var graphOptions = new MediaGraphOptions
            {
                DataDir = dataDir,
                LoggerFactory = logs,
                RingDirectory = System.IO.Path.Combine(dataDir, "rings")
            };

            await using var graph = new MediaGraph(graphOptions);

            var listenSettings = new MediaNodeListenOptions
            {
                HttpUrl = listen,
                UnixSocketPath = unixSocket,
                Listen = !noListen,
                OscEnabled = oscEnabled,
                OscPort = oscPort,
                OscBindAddress = oscBind
            };

            // The host is declared after the graph, so `await using` disposes the host first and
            // the graph it uses afterwards.
            await using var host = new MediaNodeHost(graph, listenSettings, logs);
            using var cts = new CancellationTokenSource();
            Console.CancelKeyPress += (_, e) =>
            {
                // Cancelling the event keeps the process alive so the handler can unwind, dispose
                // the host and graph, and still print the inspect result. The source is disposed
                // before them, so a later Ctrl+C during that disposal finds it gone.
                e.Cancel = true;
                try { cts.Cancel(); }
                catch (ObjectDisposedException) { }
            };

            if (!noListen)
            {
                try
                {
                    await host.StartAsync(cts.Token).ConfigureAwait(false);
                    Console.WriteLine($"medianode-engine listen http={host.HttpListen} grpc={host.GrpcListen}"
                        + (string.IsNullOrEmpty(host.OscListen) ? "" : $" osc={host.OscListen}"));
                }
                catch (Exception ex)
                {
                    // A bind failure is fatal only when no config was given. With a config, the
                    // run goes on without a control plane so the graph can still be applied,
                    // ticked and inspected.
                    var msg = ListenConflict.IsAddressInUse(ex)
                        ? ListenConflict.HttpMessage(listen)
                        : $"Control plane failed to bind ({ex.Message}). Another engine may already be running.";
                    Console.Error.WriteLine(msg);
                    if (config is null)
                    {
                        context.ExitCode = 1;
                        return;
                    }
                }
            }

            if (config is not null)
            {
                // This check runs after the control plane may already be up. Returning here still
                // disposes the host and graph through their using declarations.
                if (!config.Exists)
                {
                    Console.Error.WriteLine($"Config not found: {config.FullName}");
                    context.ExitCode = 2;
                    return;
                }

                var def = GraphDefinition.LoadFile(config.FullName);
                await graph.ApplyAsync(def, cts.Token).ConfigureAwait(false);
                Console.WriteLine($"applied graph {config.FullName} sources={def.Sources.Count} sinks={def.Sinks.Count}");
            }

            // In fixed-tick mode, Tick is called synchronously, ignoring --fps. For example,
            // --ticks 90 makes 90 calls unless Ctrl+C stops the loop early. The inspect outcome
            // then becomes the exit code.
            if (ticks > 0)
            {
                for (var i = 0; i < ticks && !cts.IsCancellationRequested; i++)
                    graph.Tick();
                context.ExitCode = WriteInspect(graph, inspectId);
                return;
            }

            // The tick loop is tied to the control-plane flag, not to whether binding succeeded.
            // With --no-listen and --ticks 0, the graph is never ticked and the process only
            // waits. After a failed bind with a config, the loop still starts.
            if (!noListen)
                host.StartTickLoop(fps, cts.Token);

            try
            {
                // An infinite delay ends only through cancellation, so the process stays up until
                // Ctrl+C.
                await Task.Delay(Timeout.Infinite, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }

            if (inspectId is not null)
                context.ExitCode = WriteInspect(graph, inspectId);
        });

        return await root.InvokeAsync(args).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns 0 without printing when no id is given or the id is blank. Otherwise it builds the
    /// sink's inspect result through the control service and prints it as JSON using the graph
    /// definition's serializer options.
    /// </summary>
    private static int WriteInspect(MediaGraph graph, string? inspectId)
    {
        if (string.IsNullOrWhiteSpace(inspectId))
            return 0;

        // The two delegates supply empty strings, since this one-off use has no listen addresses
        // to report.
        var svc = new MediaNodeControlService(graph, () => "", () => "");
        var result = svc.BuildInspectResult(inspectId);
        Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new
        {
            sinkId = result.SinkId,
            hasVideo = result.HasVideo,
            generatorId = result.GeneratorId,
            frameNumber = result.FrameNumber,
            utcTicks = result.UtcTicks,
            hasAudio = result.HasAudio,
            audioSamples = result.AudioSamples,
            audioPeak = result.AudioPeak,
            error = result.Error
        }, GraphDefinition.JsonOptions));
        // An error takes precedence over any media flags and yields exit code 3.
        if (!string.IsNullOrEmpty(result.Error))
            return 3;
        // A sink with audio but no video still returns 0; only a sink with neither returns 4.
        return result.HasVideo || result.HasAudio ? 0 : 4;
    }
}
