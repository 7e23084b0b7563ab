using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Selmelin.WPF.Common.Constants;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.Common.Extensions;

public static class CommonServiceCollectionExtensions
{
    /// <summary>공통 인프라 — 로그, 앱 종류, HTTP, 화면 전환, 교재 DB. 두 번 불러도 한 벌만 등록된다.</summary>
    public static IServiceCollection AddCommonInfrastructure(this IServiceCollection services, string appType)
    {
        services.TryAddSingleton<LogService>();
        services.TryAddSingleton(new AppIdentity(appType));
        services.AddHttpClient();
        services.TryAddSingleton<NavigationService>();
        services.TryAddSingleton<ContentDatabaseService>();
        return services;
    }
}
