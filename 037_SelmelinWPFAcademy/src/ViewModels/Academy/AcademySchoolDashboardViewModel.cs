/*
 * Holds what the native-speaker class dashboard shows: the shared header view model and the
 * current student's name.
 */
using Selmelin.WPF.Academy.ViewModels.Layout;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.Academy.ViewModels.Academy;

/// <summary>원어민 반 대시보드 — 헤더와 학생 이름.</summary>
public class AcademySchoolDashboardViewModel : BaseViewModel
{
    private readonly SessionService _session;

    public AppHeaderViewModel HeaderVm { get; }

    /// <summary>
    /// Read from the session on each get, and empty when no student is signed in.
    /// </summary>
    public string StudentName => _session.CurrentStudent?.Name ?? "";

    public AcademySchoolDashboardViewModel(SessionService session, AppHeaderViewModel headerVm)
    {
        _session = session;
        HeaderVm = headerVm;
    }
}
