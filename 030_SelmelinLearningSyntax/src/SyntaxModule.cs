using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Syntax.Services;

namespace Selmelin.Learning.Syntax;

/// <summary>구문 모듈 DI 등록 — Host.cs 의 서비스 컬렉션에 추가.</summary>
public static class SyntaxModule
{
    public static IServiceCollection AddSyntaxModule(this IServiceCollection services)
    {
        // Singletons outlive each unit; state here persists across re-entry.
        services.AddSingleton<SyntaxSessionService>();                       // 커서/단원 내내 유지
        services.AddSingleton<SyntaxNarrator>();                              // 단원 내내 — 대충 끊어도 음성 지속(게이트 독립)
        // Scoped services are new per scope, so results do not carry between sessions.
        services.AddScoped<SyntaxResultStore>();                              // 단원 수명(세션별)
        services.AddSingleton<IResultOutbox, SyntaxResultOutbox>();          // 채점서류함 (학습 세션의 IResultOutbox)
        services.AddSingleton<IScreenEntry, SyntaxEntrance>();               // ScreenManager 가 key "SYNTAX" 로 선택
        services.AddSingleton<IScreenDictionary, SyntaxDictionary>();        // 공통 리소스 소유
        // Scoped, so each entry gets a fresh view model rather than a reused one.
        services.AddScoped<ViewModels.SyntaxLearningViewModel>();            // 단원당 한 번 생성 — 재진입 시 새로
        return services;
    }
}
