using System.ComponentModel;
using Selmelin.WPF.Common.Models.Session;

namespace Selmelin.Learning.Word.ViewModels.Phases;

/// <summary>입체빌드 페이즈↔호스트 계약 — 현재 단어, 자동 재생 여부, 재생 완료 통지.</summary>
public interface IWordBuildHost : INotifyPropertyChanged
{
    /// <summary>
    /// The word currently being built.
    /// </summary>
    SessionWordItem CurrentWord { get; }
    bool BuildAutoMode { get; }
    /// <summary>
    /// Called by the phase when build playback finishes.
    /// </summary>
    void OnBuildPlaybackCompleted();
}
