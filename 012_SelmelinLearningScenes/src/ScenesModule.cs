/*
 * Registers one shared ILoginScene built from file-backed scene history, plus the optional
 * development scene key and tour flag.
 */
using Selmelin.Learning.Contract;
using Microsoft.Extensions.DependencyInjection;

namespace Selmelin.Learning.Scenes;

public static class ScenesModule
{
    public static IServiceCollection AddScenesModule(this IServiceCollection services,
        string? devScene = null, bool tour = false)
    {
        services.AddSingleton<ILoginScene>(_ => new LoginScene(new SceneHistory(), devScene, tour: tour));
        return services;
    }
}
