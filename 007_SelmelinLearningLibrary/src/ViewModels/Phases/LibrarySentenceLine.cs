/*
 * Holds the state of one sentence on the reading screen. Its text and audio availability come from
 * the source sentence, and its flags raise change notifications. LibraryReadViewModel sets
 * IsCurrent and IsDone.
 */
using System.Runtime.CompilerServices;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.WPF.Common.Models.Content.Library;


namespace Selmelin.Learning.Library.ViewModels.Phases;

/// <summary>책 읽기 단계의 문장 한 줄 상태.</summary>
public sealed class LibrarySentenceLine : BaseViewModel
{
    private bool _isCurrent;
    private bool _isDone;
    private bool _showKor;

    public LibrarySentenceLine(LibrarySentence s) => Source = s;

    public LibrarySentence Source { get; }
    public int No => Source.SentenceNo;
    public string Eng => Source.EngText;
    public string Kor => Source.KorText;
    /// <summary>
    /// A line has audio only when both the start and the end are set.
    /// </summary>
    public bool HasAudio => Source.AudioStart.HasValue && Source.AudioEnd.HasValue;

    public bool IsCurrent { get => _isCurrent; set => SetProperty(ref _isCurrent, value); }
    public bool IsDone { get => _isDone; set => SetProperty(ref _isDone, value); }
    public bool ShowKor { get => _showKor; set => SetProperty(ref _showKor, value); }
}
