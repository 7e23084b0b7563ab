/*
 * Turns a syntax sentence into a Plan, then into the ordered list of Steps a demonstration plays.
 * Build splits each English chunk into words, numbered across the whole sentence, and pairs every
 * chunk with its role, kind, Korean text and question. BuildSteps walks that Plan in order. It
 * emits an opening, the sentence, an optional form section and a fixed run of steps for each
 * chunk, with waits taken from a ReadingSyntaxTiming. Build must run first, since step word
 * indices point into Plan.Words.
 */
using Selmelin.Learning.Kit.Syntax;
using Selmelin.WPF.Common.Models.Content.Syntax;

namespace Selmelin.Learning.Reading.Services;

/// <summary>
/// 읽기 6단계 구문 시범 대본 — 문장에서 계획(덩어리·종류·형식)을 짓고, 읽기의 길잡이 말로 시범 단계를 짓는다.
/// </summary>
public abstract class ReadingSyntaxScript : SyntaxScript
{
    /// <summary>
    /// Trims whitespace, then strips trailing . ! ? and commas, so "ate." becomes "ate".
    /// </summary>
    private static string Clean(string s) => s.Trim().TrimEnd('.', '!', '?', ',');

    /// <summary>
    /// 문장의 계획. withKinds 가 거짓이면 종류·형식 없이 역할만 쓴다.
    /// 단어 자리는 영어 덩어리를 차례로 띄어 나눈 자리다.
    /// </summary>
    public static Plan Build(SyntaxSentence s, string? unitTitle, int level, bool withKinds)
    {
        var eng = s.GetEngChunks();
        var kor = s.GetKorChunks();
        var roles = s.GetSyntaxChunks();
        // Without kinds, an all-null array as long as roles is used; its null entries become "" in
        // the loop.
        var kinds = withKinds ? ReadingSyntaxChunkKind.KindsOf(s, level) : new string[roles.Length];
        // MAsk holds comma-separated questions for the M chunks in order; a null MAsk gives none,
        // and empty pieces are dropped.
        var asks = (s.MAsk ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var words = new List<string>();
        var chunks = new List<Chunk>();
        // mi counts the M chunks met so far and indexes into asks.
        var mi = 0;
        for (var i = 0; i < eng.Length; i++)
        {
            var ws = eng[i].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Word indices run on from the words already gathered: chunks "I" and "like apples"
            // get [0] and [1, 2].
            var indices = Enumerable.Range(words.Count, ws.Length).ToArray();
            words.AddRange(ws);
            // The role, kind and Korean arrays may be shorter than eng; missing entries fall back
            // to "".
            var role = i < roles.Length ? roles[i] : "";
            var kind = i < kinds.Length ? kinds[i] ?? "" : "";
            var k = i < kor.Length ? kor[i] : "";
            var ask = "";
            if (role == "M")
                ask = mi < asks.Length ? asks[mi++] : AdverbAskOf(eng[i], k) ?? "";
            // HasKindMenu is true only when the kind appears in the role's menu for this level,
            // and BuildSteps adds a sub-pick step only for those chunks.
            chunks.Add(new Chunk
            {
                Role = role,
                Kind = kind,
                Symbol = ReadingSyntaxChunkKind.Symbol(role, kind),
                Eng = eng[i],
                Kor = k,
                Base = Clean(k),
                Ask = ask,
                WordIndices = indices,
                HasKindMenu = kind.Length > 0 && ReadingSyntaxChunkKind.MenuOf(role, level).Any(x => x.Kind == kind),
            });
        }

        // Of returns null below level 2 or when the first role is not V, so many sentences have no
        // form.
        var form = withKinds ? ReadingSyntaxSentenceForm.Of(roles, eng, level) : null;
        LeadWord? lead = null;
        // A lead word is kept only when the form names one and its chunk exists and has words; it
        // points at that chunk's first word index. Only the suggestion form gets a Korean gloss.
        if (form?.LeadWord is { } leadWord && form.LeadChunk < chunks.Count && chunks[form.LeadChunk].WordIndices.Length > 0)
            lead = new LeadWord(chunks[form.LeadChunk].WordIndices[0], leadWord,
                form.Kind == ReadingSyntaxSentenceForm.Suggestion ? "~하자" : "");

        // AskFromBook is true whenever the sentence carried any asks, even if it has fewer asks
        // than M chunks.
        return new Plan
        {
            Text = s.EngText,
            UnitTitle = unitTitle ?? "",
            Words = words.ToArray(),
            Chunks = chunks.ToArray(),
            Form = form == null ? null : new PlanForm(form.Kind, form.Label),
            Lead = lead,
            SKind = s.SKind ?? "",
            ScKind = s.ScKind ?? "",
            VKind = s.VKind ?? "",
            AskFromBook = asks.Length > 0,
        };
    }

    /// <summary>
    /// 시범 단계: 여는 말 → 문장 읽기 → (형식) → 덩어리마다 묻기·고르기·답·풀이·맺기 → 정리.
    /// timing 이 없으면 기본 시곗값을 쓴다. version 은 풀이·맺는 말의 판이다.
    /// </summary>
    public static List<Step> BuildSteps(Plan p, ReadingSyntaxGuide g, ReadingSyntaxTiming? timing, int version)
    {
        // Default builds a fresh instance on each read, so the fallback never shares state between
        // calls.
        var t = timing ?? ReadingSyntaxTiming.Default;
        var steps = new List<Step>
        {
            new() { Kind = StepKind.Load },
            new() { Kind = StepKind.Say, Text = ReadingSyntaxGuideLines.Opening(g, p) },
            Wait(t.OpeningPauseMs, ReadingSyntaxTiming.Labels.Opening),
            new() { Kind = StepKind.Say, Text = p.Text },
            Wait(t.AfterSentenceReadMs, ReadingSyntaxTiming.Labels.AfterSentenceRead),
        };

        // The form section is added only when Build found a form.
        if (p.Form is { } form)
        {
            // The hand points at the lead word when there is one; otherwise WordIndices stays
            // null.
            steps.Add(new Step
            {
                Kind = StepKind.Say, Text = ReadingSyntaxGuideLines.FormExplain(g, p), Role = ReadingSyntaxSentenceForm.Role, HandTo = true,
                WordIndices = p.Lead == null ? null : [p.Lead.WordIndex],
            });
            // The underline and the Korean lead note come only with a lead word, and the note is
            // skipped when FormLeadNote gives null.
            if (p.Lead != null)
            {
                steps.Add(new Step { Kind = StepKind.FormUnderline });
                if (ReadingSyntaxGuideLines.FormLeadNote(g, p) is { } note)
                    steps.Add(new Step { Kind = StepKind.Say, Text = note, WriteKor = true });
            }
            steps.Add(Wait(t.AfterExplainMs, ReadingSyntaxTiming.Labels.AfterExplain));
            steps.Add(new Step { Kind = StepKind.Say, Text = ReadingSyntaxGuideLines.FormConcludeLead(g, p), Role = ReadingSyntaxSentenceForm.Role, PressButton = true });
            steps.Add(Wait(t.MenuPickMs, ReadingSyntaxTiming.Labels.MenuPick));
            // The form is picked from the F-role menu by its kind, then its label is written as a
            // tag.
            steps.Add(new Step { Kind = StepKind.PickSub, Role = ReadingSyntaxSentenceForm.Role, Text = form.Kind });
            steps.Add(new Step { Kind = StepKind.FormTag, Text = form.Label });
            steps.Add(new Step { Kind = StepKind.Say, Text = ReadingSyntaxGuideLines.FormConcludeTail(g, p), Append = true, Ok = true });
            steps.Add(Wait(t.WaitAfterMarkMs, ReadingSyntaxTiming.Labels.AfterMark));
        }

        for (var i = 0; i < p.Chunks.Length; i++)
        {
            var c = p.Chunks[i];
            // Long roles get the longer think and mark waits and a single Tell line. Short roles
            // say the English, pause, then write the Korean.
            var isLong = g.IsLong(c.Role);
            // The lead word is left out of the clicked and pointed-at words, since the form
            // section already marked it. With no lead, the comparison is against null and every
            // index stays.
            var pressed = c.WordIndices.Where(w => w != p.Lead?.WordIndex).ToArray();

            steps.Add(new Step { Kind = StepKind.Blink, Role = c.Role });
            steps.Add(new Step { Kind = StepKind.Say, Text = ReadingSyntaxGuideLines.Ask(g, c, p), Role = c.Role });
            steps.Add(new Step { Kind = StepKind.Think, Ms = isLong ? t.ThinkMs : t.ShortThinkMs });
            steps.Add(new Step { Kind = StepKind.ClickWords, WordIndices = pressed });
            steps.Add(new Step { Kind = StepKind.ClickButton, Role = c.Role });
            if (c.HasKindMenu)
            {
                steps.Add(Wait(t.MenuPickMs, ReadingSyntaxTiming.Labels.MenuPick));
                steps.Add(new Step { Kind = StepKind.PickSub, Role = c.Role, Text = c.Kind });
            }
            steps.Add(new Step { Kind = StepKind.Underline, ChunkIndex = i });

            if (isLong)
                steps.Add(new Step { Kind = StepKind.Say, Text = ReadingSyntaxGuideLines.Tell(g, c, p), ChunkIndex = i, Ok = true, Hint = true });
            else
            {
                steps.Add(new Step { Kind = StepKind.Say, Text = ReadingSyntaxGuideLines.SayEng(c) });
                steps.Add(Wait(t.AfterEngMs, ReadingSyntaxTiming.Labels.AfterEng));
                steps.Add(new Step { Kind = StepKind.Say, Text = ReadingSyntaxGuideLines.SayKor(c), ChunkIndex = i, WriteKor = true, Append = true });
            }

            // The explain-and-conclude block is added only when ExplainOf gives an explanation for
            // this version.
            if (ReadingSyntaxGuideLines.ExplainOf(g, c, p, version) is { } explain)
            {
                steps.Add(new Step { Kind = StepKind.Say, Text = explain.Text, Role = c.Role, HandTo = true, WordIndices = pressed });
                steps.Add(Wait(t.AfterExplainMs, ReadingSyntaxTiming.Labels.AfterExplain));
                steps.Add(new Step
                {
                    Kind = StepKind.Say,
                    Text = ReadingSyntaxGuideLines.ConcludeLead(g, c, p) + " " + ReadingSyntaxGuideLines.ConcludeHead(g, c, p, version),
                });
                steps.Add(Wait(t.AfterConcludeHeadMs, ReadingSyntaxTiming.Labels.AfterConcludeHead));
                steps.Add(new Step { Kind = StepKind.Say, Text = ReadingSyntaxGuideLines.ConcludeTail(g, c, p), ChunkIndex = i, WithLabel = true, Append = true, Ok = true });
                // A slash follows every explained chunk except the last, dividing it from the
                // next.
                if (i < p.Chunks.Length - 1)
                    steps.Add(new Step { Kind = StepKind.Slash, ChunkIndex = i });
            }
            steps.Add(new Step { Kind = StepKind.Label, ChunkIndex = i });
            steps.Add(Wait(isLong ? t.WaitAfterMarkMs : t.ShortWaitAfterMarkMs, ReadingSyntaxTiming.Labels.AfterMark));
        }

        // The closing pattern line, an optional modifier note and the final pause end every
        // script.
        steps.Add(new Step { Kind = StepKind.Say, Text = ReadingSyntaxGuideLines.Pattern(g, p), Ok = true });
        if (ReadingSyntaxGuideLines.ModifierNote(g, p) is { } modifierNote)
            steps.Add(new Step { Kind = StepKind.Say, Text = modifierNote, Append = true, Ok = true });
        steps.Add(Wait(t.AfterSentenceMs, ReadingSyntaxTiming.Labels.AfterSentence));
        return steps;
    }

    /// <summary>
    /// Every wait step carries one of the Labels names as Timing next to its length.
    /// </summary>
    private static Step Wait(int ms, string timing) => new() { Kind = StepKind.Wait, Ms = ms, Timing = timing };
}
