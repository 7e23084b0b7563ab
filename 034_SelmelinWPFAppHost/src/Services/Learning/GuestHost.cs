using Selmelin.Learning.Contract;

namespace Selmelin.WPF.AppHost.Services.Learning;

/// <summary>로그인 없이 여는 화면(레벨테스트)의 호스트 — 이 단말의 글을 모두 보내고, 끝나면 입구(로그인 화면)로.</summary>
public sealed class GuestHost : IGuestHost
{
    private readonly ResultLoop _loop;

    public GuestHost(ResultLoop loop) => _loop = loop;

    /// <summary>입구로 돌아가라는 요청 — 앱이 로그인 화면을 띄운다.</summary>
    public event EventHandler? EntranceRequested;

    public Task SyncNowAsync() => _loop.SyncNowAsync(deviceSweep: true);

    public Task ReturnToEntranceAsync()
    {
        EntranceRequested?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
}
