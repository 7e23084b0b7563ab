/*
 * Builds a read-only card for one library word from its source record: trimmed word, meaning and
 * part of speech, a key flag, and optionally an example sentence split around the word. Only Seen
 * changes after construction, through SetProperty.
 */
using Selmelin.Learning.Library.ViewModels.Phases;
using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Library.ViewModels;

using Selmelin.WPF.Common.Services.Network.ApiClients;

/// <summary>단어 카드 하나 — 뜻과 품사, 있으면 단어가 든 보기 문장.</summary>
public sealed class LibraryWordCard : BaseViewModel
{
    /// <summary>보기 문장 — 단어 앞, 단어, 단어 뒤와 문장의 뜻.</summary>
    public string SentencePre { get; } = "";
    public string SentenceHit { get; } = "";
    public string SentencePost { get; } = "";
    public string SentenceKor { get; } = "";

    private bool _seen;
    public bool Seen { get => _seen; set => SetProperty(ref _seen, value); }

    public LibraryWordCard(LibraryWord source, int no, LibrarySentenceLine line = null, LibraryReadWord spot = null)
    {
        Source = source;
        No = no;
        Word = source.Word.Trim();
        Meaning = source.Meaning.Trim();
        // A null part of speech becomes empty, which makes HasPos false.
        Pos = (source.Pos ?? "").Trim();
        IsKey = source.IsKey == 1;
        if (line != null && spot != null)
        {
            SentencePre = line.Eng[..spot.Start];
            SentenceHit = line.Eng.Substring(spot.Start, spot.Length);
            SentencePost = line.Eng[(spot.Start + spot.Length)..];
            SentenceKor = line.Kor;
        }
    }
    public LibraryWord Source { get; }
    public int No { get; }
    public string Word { get; }
    public string Meaning { get; }
    public string Pos { get; }
    public bool HasPos => Pos.Length > 0;
    public bool IsKey { get; }
    public bool HasSentence => SentenceHit.Length > 0;
}
