/*
 * Contract for one SignalR hub connection: start it on a hub path, send invocations, subscribe
 * typed handlers, and observe its state and lifecycle events.
 */
using Microsoft.AspNetCore.SignalR.Client;

namespace Selmelin.WPF.AppHost.Services.Realtime;

public interface ISignalRConnectionManager
{
    Task StartAsync(string hubPath);
    Task StopAsync();
    Task SendAsync(string methodName, params object[] args);
    IDisposable On<T>(string methodName, Action<T> handler);
    HubConnectionState State { get; }
    event Action? Reconnecting;
    event Action? Reconnected;
    event Action? Closed;
}
