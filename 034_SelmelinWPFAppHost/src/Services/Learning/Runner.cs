/*
 * Opens screens by key. The first registered IScreenEntry whose Keys contain the key, ignoring
 * case, is used. Module resource dictionaries are merged into the application once, then a new DI
 * scope is created and the entry builds the view from that scope's provider. The view goes to
 * NavigationService and is returned, and an unknown key is logged and gives null.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.AppHost.Services.Learning;

/// <summary>
/// 화면 러너 — 등록된 IScreenEntry 를 키(ScreenKeys)로 찾아 열고, 돌려받은 화면을 띄운다.
/// 모르는 키는 기록만 남기고 아무것도 하지 않는다.
/// </summary>
public sealed class Runner
{
    private readonly IServiceProvider _services;
    private readonly IReadOnlyList<IScreenEntry> _entries;
    private readonly IReadOnlyList<IScreenDictionary> _dictionaries;
    private readonly NavigationService _navigation;
    private readonly LogService _log;
    /// <summary>
    /// Set only once Application.Current exists. If there is no application yet, nothing is merged
    /// and a later open tries again.
    /// </summary>
    private bool _merged;

    public Runner(IServiceProvider services, IEnumerable<IScreenEntry> entries, IEnumerable<IScreenDictionary> dictionaries,
        NavigationService navigation, LogService log)
    {
        _services = services;
        _entries = entries.ToList();
        _dictionaries = dictionaries.ToList();
        _navigation = navigation;
        _log = log;
    }

    /// <summary>키의 화면을 새 범위(scope)에서 열어 띄운다. 띄운 화면을 돌려주고, 모르는 키면 null.</summary>
    public async Task<object?> ScreenOpen(string key, Action? onClose = null, ExtraUnit? extra = null,
        VaultOptions? vault = null, DevOptions? dev = null)
    {
        var entry = Find(key);
        if (entry is null)
        {
            _log.Warning($"[Runner] 모르는 화면 키 {key} — 열지 않음");
            return null;
        }
        MergeDictionaries();
        // The scope's provider goes into the ScreenRequest, so the screen resolves its services
        // from this new scope.
        var scope = _services.CreateScope();
        var view = await entry.OpenAsync(key, new ScreenRequest(scope.ServiceProvider, onClose, extra, vault, dev));
        _log.Info($"[Runner] 화면 열림 {key}");
        _navigation.Navigate(view);
        return view;
    }

    /// <summary>
    /// When two entries share a key, the first one registered wins.
    /// </summary>
    private IScreenEntry? Find(string key) =>
        _entries.FirstOrDefault(e => e.Keys.Contains(key, StringComparer.OrdinalIgnoreCase));

    /// <summary>모듈 리소스 사전을 앱 리소스에 한 번 합친다.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void MergeDictionaries()
    {
        if (_merged || Application.Current is not { } app) return;
        _merged = true;
        foreach (var source in _dictionaries.SelectMany(d => d.Sources))
            app.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri(source, UriKind.RelativeOrAbsolute) });
    }
}
