namespace Selmelin.Learning.Contract;

/// <summary>
/// 화면 전역 설정이 아니라 **호출별** 옵션으로 흘려보내는 꾸러미 — 실패 반경이 그 호출 하나로 제한된다.
/// </summary>
public sealed record ScreenRequest(
    IServiceProvider Services,
    Action? OnClose = null,
    ExtraUnit? Extra = null,
    VaultOptions? Vault = null,
    DevOptions? Dev = null);

/// <summary>적립금고 옵션. 담김 코인수·애니 여부는 null 이면 받는 쪽 기본값을 쓴다.</summary>
public sealed record VaultOptions(bool Popup = false, int? Coins = null, bool? Animate = null);

/// <summary>개발용 진입 꾸러미 — Arg·Arg2 두 인자를 목록 화면에 넘긴다.</summary>
public sealed record DevOptions(string? Arg = null, string? Arg2 = null);
