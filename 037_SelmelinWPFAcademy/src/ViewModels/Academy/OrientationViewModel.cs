/*
 * Greets the student by name on the first-login guide. On StartCommand, it resolves the shell view
 * model from the container, has it choose and load the dashboard for the new login, and then
 * navigates to the shell view.
 */
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Selmelin.WPF.Academy.Views.Academy;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.Academy.ViewModels.Academy;

/// <summary>첫 로그인 안내 화면 — 다 읽고 시작하면 홈(대시보드)으로 간다.</summary>
public class OrientationViewModel : BaseViewModel
{
    private readonly SessionService _session;
    private readonly NavigationService _navigation;
    private readonly IServiceProvider _services;

    public string StudentName => _session.CurrentStudent?.Name ?? "";

    public ICommand StartCommand { get; }

    public OrientationViewModel(SessionService session, NavigationService navigation, IServiceProvider services)
    {
        _session = session;
        _navigation = navigation;
        _services = services;
        StartCommand = new RelayCommand(StartAsync);
    }

    private async Task StartAsync()
    {
        var shellVm = _services.GetRequiredService<AcademyShellViewModel>();
        // Awaited before navigating, so the shell view opens with its dashboard already chosen and
        // loaded.
        await shellVm.ResetForNewLoginAsync();
        _navigation.Navigate(new AcademyShellView(shellVm));
    }
}
