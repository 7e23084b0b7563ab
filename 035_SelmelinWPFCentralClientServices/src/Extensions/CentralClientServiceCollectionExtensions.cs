using Selmelin.WPF.CentralClient.Services.Network;
using Microsoft.Extensions.DependencyInjection;

namespace Selmelin.WPF.CentralClient.Extensions;

/// <summary>
/// DI 컨테이너에 Central과의 통신을 관리하는 서비스(ICentralServerApiService)를 등록하는 확장 메서드입니다.
/// </summary>
public static class CentralClientServiceCollectionExtensions
{
    /// <summary>
    /// CentralServerApiService 인스턴스를 DI 컨테이너에 Singleton으로 등록합니다.
    /// </summary>
    /// <param name="services">서비스 컬렉션</param>
    /// <param name="appType">프로그램 구분자 (Operation, Settings 등)</param>
    public static IServiceCollection AddCentralClient(this IServiceCollection services, string appType)
    {
        // The factory runs once, on first resolution, so every consumer shares one instance fixed
        // to the appType given here.
        services.AddSingleton<ICentralServerApiService>(sp =>
        {
            // Both dependencies must already be registered; GetRequiredService throws if either is
            // missing.
            var configuration = sp.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>();
            var logService = sp.GetRequiredService<Selmelin.WPF.Common.Services.System.LogService>();

            return new CentralServerApiService(configuration, logService, appType);
        });

        // Returning the collection lets registration calls be chained.
        return services;
    }
}
