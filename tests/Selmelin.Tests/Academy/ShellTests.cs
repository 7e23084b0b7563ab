/*
 * Checks that the shell opens the dashboard that matches the LearningMode setting: none gives
 * AcademyDashboardViewModel, and "School" gives AcademySchoolDashboardViewModel. Both dashboards
 * are registered, so only the setting decides.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Selmelin.WPF.Academy.ViewModels.Academy;
using Selmelin.WPF.Common.Services.App;

namespace Selmelin.Tests.Academy;

public sealed class ShellTests
{
    [Theory]
    [InlineData(null, typeof(AcademyDashboardViewModel))]
    [InlineData("School", typeof(AcademySchoolDashboardViewModel))]
    public async Task Shell_shows_the_dashboard_of_this_PCs_learning_mode(string? mode, Type expected)
    {
        var settings = new Dictionary<string, string?>();
        if (mode is not null) settings["LearningMode"] = mode;
        var services = new ServiceCollection()
            .AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(settings).Build())
            .AddSingleton(sp => new AcademyDashboardViewModel(null!, null!, new SessionService(), sp, null!))
            .AddSingleton(new AcademySchoolDashboardViewModel(new SessionService(), null!))
            .BuildServiceProvider();
        var shell = new AcademyShellViewModel(null!, services);

        // The dashboard is chosen here, on reset for a new login, and shows up as CurrentChild.
        await shell.ResetForNewLoginAsync();

        Assert.IsType(expected, shell.CurrentChild);
    }
}
