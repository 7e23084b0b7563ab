/*
 * Builds the program's real network services for tests. Central gives a central-server client and
 * an ApiService whose HTTP client is swapped by reflection to the address in SELMELIN_STANDIN, or
 * the loopback default, and all of them log to one shared temp folder. OneAnswerServer is a
 * throwaway loopback HTTP server that replies with one fixed JSON body, for tests that need a
 * chosen answer.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.Configuration;
using Selmelin.WPF.AppHost.Services.Network;
using Selmelin.WPF.CentralClient.Services.Network;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Tests.AppHost;

/// <summary>The central-server client as the program builds it, over a given base address.</summary>
internal static class Central
{
    /// <summary>
    /// ?? only catches an unset variable; when the variable is missing, the address falls back to
    /// port 5080 on loopback.
    /// </summary>
    public static readonly string StandIn = Environment.GetEnvironmentVariable("SELMELIN_STANDIN") ?? "http://127.0.0.1:5080";

    /// <summary>
    /// Static, so all callers in the process share one log folder under the temp path.
    /// </summary>
    public static LogService Log { get; } = new(Path.Combine(Path.GetTempPath(), "selmelin-apphost-tests", "logs"));

    /// <summary>
    /// Wraps one key/value pair in an in-memory configuration, which is how the services here
    /// receive their base addresses.
    /// </summary>
    public static IConfiguration Config(string key, string value)
        => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { [key] = value }).Build();

    /// <summary>
    /// The base address reaches the client through the CentralServerBaseUrl key, so a test can aim
    /// it at a OneAnswerServer or at an unused port.
    /// </summary>
    public static CentralServerApiService Client(string baseUrl, string appType = "academy")
        => new(Config("CentralServerBaseUrl", baseUrl), Log, appType);

    /// <summary>The program's own ApiService (its headers, token and multipart letters) with its HTTP client pointed at the stand-in.</summary>
    public static ApiService Api(string appType = "academy")
    {
        var api = new ApiService(Config("MiniServerBaseUrl", StandIn), appType, Log, Client(StandIn, appType));
        // The private _http field is replaced by reflection with a client whose BaseAddress is the
        // StandIn address. If the field is renamed, GetField returns null and the ! makes the call
        // fail here.
        typeof(ApiService).GetField("_http", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(api, new HttpClient { BaseAddress = new Uri(StandIn) });
        api.RefreshActivationHeaders();
        return api;
    }
}

/// <summary>A loopback HTTP server that answers every request with one JSON body.</summary>
internal sealed class OneAnswerServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public string BaseUrl { get; }

    public OneAnswerServer(string json)
    {
        // Binding to port 0 makes the OS pick a free port. The probe is stopped straight away so
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        // HttpListener needs the prefix to end in a slash. This single prefix matches any path, so
        // all requests reach the loop below.
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        // The accept loop runs in the background and its task is discarded; Dispose is what ends
        // it.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // Closing the listener in Dispose makes GetContextAsync throw, and the catch then
                // ends the loop.
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // The same body goes out whatever the method or path of the request.
                var bytes = Encoding.UTF8.GetBytes(json);
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(bytes);
                // Close ends the response so the client receives a complete reply.
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
