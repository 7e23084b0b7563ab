/*
 * Keeps one SignalR hub connection to the mini server and records every handler added through On,
 * so the handlers can be attached again to each new connection after StopAsync and StartAsync. The
 * base address is resolved with the same stored-or-configured order as the HTTP client. The bearer
 * token is read from the API service each time the connection connects. Reconnect and close
 * notifications from the connection are passed on as plain events. SendAsync does nothing until
 * StartAsync has connected.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Selmelin.WPF.AppHost.Models.Realtime;
using Selmelin.WPF.AppHost.Services.Network;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.AppHost.Services.Realtime;

public class SignalRConnectionManager : ISignalRConnectionManager
{
    private readonly SignalRConnectionOptions _options;
    private readonly IConfiguration _config;
    private readonly IApiService _api;
    private HubConnection? _connection;
    /// <summary>
    /// Outlives any single connection. Each entry can attach itself again to a new HubConnection.
    /// </summary>
    private readonly List<HandlerEntry> _handlers = new();

    public SignalRConnectionManager(SignalRConnectionOptions options, IConfiguration config, IApiService api)
    {
        _options = options;
        _config = config;
        _api = api;
    }

    private string ResolveBaseUrl()
    {
        // 미니서버 주소 우선순위 — MiniServerAddressStore 참고.
        var stored = MiniServerAddressStore.UsesDiscovery(_options.UserType == "teacher" ? "teacher" : "academy")
            ? MiniServerAddressStore.Load()
            : null;
        var baseUrl = _config["MiniServerBaseUrl"];
        // Throws when nothing is stored and the configuration has no MiniServerBaseUrl.
        return stored ?? (baseUrl != null ? MiniServerAddressStore.Normalize(baseUrl) ?? baseUrl : null)
               ?? throw new InvalidOperationException("appsettings.json 에 'MiniServerBaseUrl' 키가 없습니다.");
    }

    public event Action? Reconnecting;
    public event Action? Reconnected;
    public event Action? Closed;

    public HubConnectionState State => _connection?.State ?? HubConnectionState.Disconnected;

    public async Task StartAsync(string hubPath)
    {
        // While a connection object exists, even one whose start failed, later calls return here
        // and ignore the hubPath passed in. StopAsync clears the connection so a new start can
        // run.
        if (_connection != null)
        {
            // 이미 연결됨 — 로그 생략
            return;
        }

        // The trailing slash is trimmed from the base, so a base ending in "/" plus a hub path
        // starting with "/" gives a single slash.
        var url = ResolveBaseUrl().TrimEnd('/') + hubPath;

        // 인증 토큰은 토큰 팩토리로 넘긴다 — WebSocket 핸드셰이크에도 실리며, 연결마다 최신 토큰.
        _connection = new HubConnectionBuilder()
            .WithUrl(url, options =>
            {
                // Called on every connect and reconnect, so a token changed through SetAuthToken
                // applies from the next connect.
                options.AccessTokenProvider = () => Task.FromResult(_api.GetAuthToken());
                options.HttpMessageHandlerFactory = _ => MiniServerHttp.CreateHandler();
                options.WebSocketConfiguration = MiniServerHttp.ConfigureWebSocket;
            })
            .WithAutomaticReconnect()
            .Build();

        _connection.Reconnecting += OnReconnecting;
        _connection.Reconnected += OnReconnected;
        _connection.Closed += OnClosed;

        // 기존 핸들러 재부착
        foreach (var entry in _handlers)
        {
            // Handlers added through On before the connection existed are attached now, before the
            // connection starts.
            entry.Attached = entry.Attach(_connection);
        }

        try
        {
            await _connection.StartAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warn("[SignalRConnectionManager.StartAsync] FAIL", ex);
            // The exception is rethrown after logging, and _connection stays set.
            throw;
        }
    }

    public async Task StopAsync()
    {
        if (_connection == null) return;
        try
        {
            await _connection.StopAsync();
            await _connection.DisposeAsync();
        }
        catch (Exception ex) { AppLog.Warn("[SignalRConnectionManager.StopAsync] FAIL", ex); }
        finally
        {
            // Runs even when stopping fails. The old attachments belonged to the disposed
            // connection, so they are dropped and the next StartAsync attaches again.
            _connection = null;
            foreach (var entry in _handlers) entry.Attached = null;
        }
    }

    public async Task SendAsync(string methodName, params object?[] args)
    {
        // Calls made while disconnected or still reconnecting are dropped without any error.
        if (_connection == null || _connection.State != HubConnectionState.Connected)
        {
            return;
        }

        try
        {
            await _connection.SendCoreAsync(methodName, args);
        }
        catch (Exception ex)
        {
            AppLog.Warn("[SignalRConnectionManager.SendAsync] FAIL", ex);
            throw;
        }
    }

    public IDisposable On<T>(string methodName, Action<T> handler)
    {
        // The closure captures the name and handler, so Attach can be replayed on every new
        // connection.
        var entry = new HandlerEntry { MethodName = methodName, Attach = conn => conn.On(methodName, handler) };
        _handlers.Add(entry);

        if (_connection != null)
        {
            entry.Attached = entry.Attach(_connection);
        }

        // Disposing the registration detaches the handler from the current connection and removes
        // it from the list, so it is not attached again.
        return new HandlerRegistration(this, entry);
    }

    private Task OnReconnecting(Exception? exception)
    {
        Reconnecting?.Invoke();
        return Task.CompletedTask;
    }

    private Task OnReconnected(string? connectionId)
    {
        Reconnected?.Invoke();
        return Task.CompletedTask;
    }

    private Task OnClosed(Exception? exception)
    {
        Closed?.Invoke();
        return Task.CompletedTask;
    }

    private sealed class HandlerEntry
    {
        public string MethodName = "";
        public Func<HubConnection, IDisposable> Attach = _ => throw new InvalidOperationException();
        public IDisposable? Attached;
    }

    private sealed class HandlerRegistration : IDisposable
    {
        private readonly SignalRConnectionManager _owner;
        private readonly HandlerEntry _entry;

        public HandlerRegistration(SignalRConnectionManager owner, HandlerEntry entry)
        {
            _owner = owner;
            _entry = entry;
        }

        public void Dispose()
        {
            _entry.Attached?.Dispose();
            _entry.Attached = null;
            _owner._handlers.Remove(_entry);
        }
    }
}
