/*
 * Registers the library module's services, result outboxes, screen entry and view model in the DI
 * container, returning the same collection for chaining.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Library.Services;
using Selmelin.Learning.Library.ViewModels;
using Selmelin.WPF.Common.Services.Network.ApiClients;

namespace Selmelin.Learning.Library;

public static class LibraryModule
{
    /// <summary>모의고사 책장에 긴 지문 견본 회를 여는 단추를 둘지(개발용).</summary>
    public static bool MockLongSample { get; set; }

    public static IServiceCollection AddLibraryModule(this IServiceCollection services)
    {
        services.AddSingleton<LibraryAreaMemory>();
        services.AddScoped<LibraryMockResultStore>();
        // Both outboxes are registered under one interface: resolving IEnumerable yields both,
        // while a single resolve yields the last.
        services.AddSingleton<IResultOutbox, LibraryResultOutbox>();
        services.AddSingleton<IResultOutbox, LibraryMockResultOutbox>();
        services.AddSingleton<IScreenEntry, LibraryEntrance>();
        // TryAdd keeps any registration another module already made for these clients.
        services.TryAddSingleton<LibraryShelfClient>();
        services.TryAddSingleton<StudentRecordApiClient>();

        // Scoped, so each scope gets its own view model for LibraryEntrance to resolve.
        services.AddScoped<LibraryLearningViewModel>();

        return services;
    }
}
