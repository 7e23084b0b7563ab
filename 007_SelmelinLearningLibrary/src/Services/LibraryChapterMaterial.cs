using System;
using System.Collections.Generic;
using System.Linq;
using Selmelin.Learning.Library.ViewModels.Phases;
using Selmelin.WPF.Common.Models.Content.Reading;
using Selmelin.WPF.Common.Models.Content.Library;

namespace Selmelin.Learning.Library.Services;

// reading 모델에서 library 챕터 재료를 만드는 어댑터 — 단어 spot, read-along 문장,
// 번역 문장, quiz, 챕터 라벨을 library shape 로 옮긴다.
public static class LibraryChapterMaterial
{
    /// Reading 단어 + 문장 어간 → library 단어 spot (문장당 단어 한 줄, NULL 위치는 그대로).
    public static List<LibraryWordSpot> WordSpots(
        IReadOnlyList<ReadingWordItem> words,
        IReadOnlyList<ReadingSentence> sentences)
    {
        // Keyed by SentenceId, so two sentences sharing an id make ToDictionary throw. Each line
        // object is built once and shared by every word spot in that sentence.
        var lines = sentences.ToDictionary(
            s => s.SentenceId,
            s => new LibrarySentenceLine(new LibrarySentence
            {
                SentenceId = s.SentenceId,
                SentenceNo = s.QueNo,
                EngText = s.EngText,
                KorText = s.KorText,
            }));
        var spots = new List<LibraryWordSpot>();
        // Spots come out in WordNo order whatever the input order; every word yields a spot even
        // when it cannot be placed.
        foreach (var r in words.OrderBy(w => w.WordNo))
        {
            var word = new LibraryWord
            {
                WordNo = r.WordNo, Word = r.Word, Meaning = r.Meaning, Pos = r.Pos, AudioUrl = r.AudioUrl,
            };
            LibrarySentenceLine? sentence = null;
            LibraryReadWord? read = null;
            // Sentence and read stay null unless the id, index and sentence all resolve and the
            // token is found, so one bad field drops only the placement.
            if (r.SentenceId is int sid && r.WordIndex is int index && lines.TryGetValue(sid, out var line)
                && TokenSpot(line.Eng, index, r.Word) is var (start, length))
            {
                sentence = line;
                // The start and length count from the beginning of EngText.
                read = new LibraryReadWord(0, start, length, r.Word, r.Meaning, r.Pos);
            }
            spots.Add(new LibraryWordSpot(word, sentence, read));
        }
        return spots;
    }

    /// 문장에서 단어의 위치 — WordIndex 칸의 앞뒤 구둣점·아포스트로피 s 를 다듬어 잰다.
    private static (int Start, int Length)? TokenSpot(string sentence, int index, string word)
    {
        // Splitting on single spaces keeps empty tokens for double spaces, so the summed offsets
        // still match the raw text.
        var tokens = sentence.Split(' ');
        if (index < 0 || index >= tokens.Length)
        {
            return null;
        }
        // Each earlier token adds its length plus one space: for "The cat's toy" and index 1,
        // start is 3 + 1 = 4.
        var start = tokens.Take(index).Sum(t => t.Length + 1);
        var token = tokens[index];
        // Leading edge characters are skipped but counted, so the spot begins at the first letter:
        // "(cat" gives offset 1.
        var offset = token.Length - token.TrimStart(TokenEdge).Length;
        var core = token.Trim(TokenEdge);
        // A token made only of punctuation has nothing to mark.
        if (core.Length == 0)
        {
            return null;
        }
        foreach (var suffix in new[] { "'s", "’s" })
        {
            // A bare "'s" is kept as it is; only a longer core loses the suffix, so "cat's"
            // becomes "cat" with length 3.
            if (core.Length > suffix.Length && core.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                core = core[..^suffix.Length];
            }
        }
        // 하이픈 이어진 토큰(single-minded 등)은 word 에 일치하는 부분으로
        // spot(start/length)을 다듬는다. 포함하는 조각 없이 끝난 경우 전체를 유지한다.
        var innerOffset = 0;
        // Only dashes inside the core get here, because leading and trailing ones were trimmed as
        // edge characters.
        if (core.Contains('-'))
        {
            var target = word.Trim().ToLowerInvariant();
            // Matching on the first three letters lets inflected forms match: "minds" matches
            // "minded" through "min".
            target = target[..Math.Min(3, target.Length)];
            var cursor = 0;
            foreach (var part in core.Split('-'))
            {
                if (part.Length > 0 && part.ToLowerInvariant().StartsWith(target, StringComparison.Ordinal))
                {
                    innerOffset = cursor;
                    core = part;
                    break;
                }
                // Cursor adds the dash after each part: in "single-minded", "minded" starts at 6 +
                // 1 = 7.
                cursor += part.Length + 1;
            }
        }
        return (start + offset + innerOffset, core.Length);
    }

    /// 토큰 앞뒤에서 떼는 구둣점.
    private static readonly char[] TokenEdge = "\"'“”‘’.,!?;:()…—-".ToCharArray();

    /// Reading 문장 어간 전부 → library read-along 문장 (빈 chunk 칸은 "[]" 로 채운다).
    public static List<LibraryReadAlongLine> ReadAlongLines(IReadOnlyList<ReadingSentence> sentences)
    {
        // Empty or blank chunks become "[]" so the read-along always gets a list-shaped string.
        return sentences.OrderBy(s => s.QueNo).Select(s => new LibraryReadAlongLine(new LibrarySentence
        {
            SentenceId = s.SentenceId,
            SentenceNo = s.QueNo,
            EngText = s.EngText,
            KorText = s.KorText,
            EngChunk = string.IsNullOrWhiteSpace(s.EngChunk) ? "[]" : s.EngChunk,
            KorChunk = string.IsNullOrWhiteSpace(s.KorChunk) ? "[]" : s.KorChunk,
            AudioStart = s.AudioStart,
            AudioEnd = s.AudioEnd,
        }, s.GetWordPlus())).ToList();
    }

    /// 번역 문장 — eng·kor 덩어리가 다 있는 문장만.
    public static List<TranslateSentence> TranslateSentences(IReadOnlyList<ReadingSentence> sentences)
    {
        // Sentences missing either chunk list are dropped after ordering, so the result can be
        // shorter than the input.
        return sentences.OrderBy(s => s.QueNo)
            .Select(s => new TranslateSentence(s.SentenceId, s.GetEngChunks(), s.GetKorChunks()))
            .Where(s => s.EngChunks.Length > 0 && s.KorChunks.Length > 0)
            .ToList();
    }

    /// Reading 퀴즈 → library 퀴즈 shape. OX 는 T→O / 그 밖은 X.
    public static LibraryQuiz QuizOf(ReadingQuiz q) => new()
    {
        BookId = q.UnitId,
        QuizNo = q.QueNo,
        QuizType = q.QuizType switch { "TF" => "OX", "BLANK" => "BLANK", _ => "CHOICE" },
        Question = q.Question,
        Choice1 = q.Choice1,
        Choice2 = q.Choice2,
        Choice3 = q.Choice3,
        Choice4 = q.Choice4,
        // 원자료에 T/F 가 섞였어도 OX 는 O/X 로 들어간다.
        Answer = q.QuizType == "TF"
            ? (q.Answer.Trim().ToUpperInvariant() == "T" ? "O" : "X")
            : q.Answer,
    };

    /// 챕터 라벨 — 번호 + 제목.
    public static string ChapterLabel(ReadingUnit unit) =>
        string.IsNullOrWhiteSpace(unit.UnitTitle) ? $"Chapter {unit.UnitNo}" : $"Chapter {unit.UnitNo} · {unit.UnitTitle}";

    /// 이야기 챕터 라벨 — 이야기 번호가 있으면 그 번호, 아니면 원본 번호.
    public static string StoryChapterLabel(ReadingUnit unit)
    {
        // StoryUnitNo, when set, overrides UnitNo, even when it is zero.
        var no = unit.StoryUnitNo ?? unit.UnitNo;
        return string.IsNullOrWhiteSpace(unit.UnitTitle) ? $"Chapter {no}" : $"Chapter {no} · {unit.UnitTitle}";
    }
}
