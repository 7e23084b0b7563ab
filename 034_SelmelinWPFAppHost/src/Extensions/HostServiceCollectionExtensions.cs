/*
 * Registers the host's services in the DI container as singletons, on top of the common
 * infrastructure and central-client registrations added first. Several interfaces are mapped by
 * factory onto one concrete singleton, so each interface and its concrete type share a single
 * instance. The appType string goes to both earlier registrations and is captured by the
 * ApiService factory, because a plain string cannot be resolved from the container.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Selmelin.Learning.Contract;
using Selmelin.WPF.AppHost.Services.Learning;
using Selmelin.WPF.AppHost.Services.Navigation;
using Selmelin.WPF.AppHost.Services.Network;
using Selmelin.WPF.AppHost.Services.System;
using Selmelin.WPF.Common.Extensions;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.CentralClient.Extensions;
using Selmelin.WPF.CentralClient.Services.Network;

namespace Selmelin.WPF.AppHost.Extensions;

public static class HostServiceCollectionExtensions
{
    public static IServiceCollection AddHostInfrastructure(this IServiceCollection services, string appType)
    {
        services.AddCommonInfrastructure(appType);
        services.AddCentralClient(appType);
        services.AddSingleton<AcademyContext>();
        // A factory is needed because appType is a constructor argument from outside the
        // container; the other three arguments are resolved from the provider when the factory
        // runs.
        services.AddSingleton<IApiService>(sp =>
            new ApiService(sp.GetRequiredService<IConfiguration>(), appType,
                sp.GetRequiredService<Selmelin.WPF.Common.Services.System.LogService>(),
                sp.GetRequiredService<ICentralServerApiService>()));

        services.AddSingleton<DialogService>();
        services.AddSingleton<UpdateService>();
        services.AddSingleton<ContentReadiness>();
        services.AddSingleton<ClientErrorReporter>();
        services.AddSingleton<WarnSummaryReporter>();

        // Concrete CdnService doubles as source for ICdnService
        services.AddSingleton<CdnService>();
        // Without this forwarding factory, a separate AddSingleton<ICdnService, CdnService> would
        // build a second CdnService instance.
        services.AddSingleton<ICdnService>(sp => sp.GetRequiredService<CdnService>());

        // 학습 호스트·화면 러너·결과 루프 — 모듈이 부르는 003 인터페이스마다 같은 한 벌을 준다.
        services.TryAddSingleton<SessionService>();
        services.TryAddSingleton<DataDatabaseService>();
        services.AddSingleton<Runner>();
        services.AddSingleton<ResultLoop>();
        services.AddSingleton<LearningHost>();
        // These three interfaces resolve to the same LearningHost object, so any state it holds is
        // shared across them.
        services.AddSingleton<ILearningHost>(sp => sp.GetRequiredService<LearningHost>());
        services.AddSingleton<IScoringHost>(sp => sp.GetRequiredService<LearningHost>());
        services.AddSingleton<IStudentHost>(sp => sp.GetRequiredService<LearningHost>());
        services.AddSingleton<GuestHost>();
        services.AddSingleton<IGuestHost>(sp => sp.GetRequiredService<GuestHost>());
        services.AddSingleton<ILoginGate, LoginGate>();

        return services;
    }
}
