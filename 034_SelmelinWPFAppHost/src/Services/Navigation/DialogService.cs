using System.Windows;
using Selmelin.WPF.Common.Services.Navigation;

namespace Selmelin.WPF.AppHost.Services.Navigation;

/// <summary>
/// 대화상자 서비스 (아직 멤버 없음).
/// </summary>
public class DialogService
{
    /// <summary>
    /// Holds no state, so constructing it has no effect.
    /// </summary>
    public DialogService()
    {
    }
}
