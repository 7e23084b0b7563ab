/*
 * Builds printable book pages for one phonics unit and exposes the flags, labels and word lists
 * that a page template binds to. BuildPagesAsync walks the unit's book steps in StepNo order and
 * asks PhonicsBookPageDesign for a design number from the book order and page. It sends same-page
 * runs of practice steps to BuildMatch, BuildCheck, BuildBlendCheck or BuildVowelPractice, single
 * cover steps to BuildCircle, and every other step to Build. Rows are fetched through the loadRows
 * callback, one awaited call per step. Build turns each answer word into visible and blank
 * segments through BuildSegments, then BuildGroups sorts the words into titled groups; this needs
 * Words and Example filled first.
 */
using System.Collections.ObjectModel;
using Selmelin.WPF.Common.Models.Content.Phonics;

namespace Selmelin.Learning.Phonics.ViewModels;

/// <summary>
/// One book page: either one step, or several consecutive steps on the same book page merged into
/// sections. The builders set the properties once. The derived properties are recomputed from
/// Design, StudyType, Words and Example on every read and raise no change notification.
/// </summary>
public class PhonicsBookPageItem
{
    /// <summary>
    /// Compared case-insensitively against literal study types, for example by IsCheckVowelPage and
    /// by the builders.
    /// </summary>
    public string StudyType { get; set; } = "";
    public long StepId { get; set; }
    /// <summary>
    /// For merged pages this holds every step number joined by "·" (steps 3 and 4 give "3·4"),
    /// while StepNo and StepId keep only the first step's values.
    /// </summary>
    public string StepNoText { get; set; } = "";
    public int StepNo { get; set; }
    public string CoverTitle { get; set; } = "";
    /// <summary>
    /// Filled only by AddIntroSteps, so it stays empty except on cover pages.
    /// </summary>
    public List<PhonicsBookIntroStep> IntroSteps { get; } = new();
    /// <summary>
    /// One section per step on merged practice and blend pages; pages made by Build alone leave it
    /// empty.
    /// </summary>
    public List<PhonicsBookMatchSection> MatchSections { get; } = new();
    public int UnitNo { get; set; }
    /// <summary>
    /// Stays 0 on pages from the plain Build path, because Build never sets it; the other builders
    /// store the number that PhonicsBookPageDesign.Of returned, except BuildMatch and
    /// BuildVowelPractice, which fix it to 2 and 4.
    /// </summary>
    public int Design { get; set; }
    /// <summary>
    /// Exactly one of these flags is true when Design is between 1 and 10, and all of them are
    /// false for 0 or any other value.
    /// </summary>
    public bool IsDesign1 => Design == 1;
    public bool IsDesign2 => Design == 2;
    public bool IsDesign3 => Design == 3;
    public bool IsDesign4 => Design == 4;
    public bool IsDesign5 => Design == 5;
    public bool IsDesign6 => Design == 6;
    public bool IsDesign7 => Design == 7;
    public bool IsDesign8 => Design == 8;
    public bool IsDesign9 => Design == 9;
    public bool IsDesign10 => Design == 10;

    /// <summary>
    /// A design-6 page checks vowels only when its first step is phonicsCheck2b; every other
    /// design-6 page counts as a word check page below.
    /// </summary>
    public bool IsCheckVowelPage => IsDesign6 && StudyType.Equals("phonicsCheck2b", StringComparison.OrdinalIgnoreCase);
    public bool IsCheckWordPage => IsDesign6 && !IsCheckVowelPage;

    public bool IsCoverDesign => PhonicsBookPageDesign.IsCover(Design);

    /// <summary>
    /// True for every design that PhonicsBookPageDesign.IsCover accepts, except design 8.
    /// </summary>
    public bool IsCoverSingleStep => IsCoverDesign && !IsDesign8;

    /// <summary>실습 디자인(디자인 2·4·7·10 — 이어주기·빈칸쓰기·체크박스)인지</summary>
    public bool IsPracticeDesign => Design == 2 || Design == 4 || Design == 7 || Design == 10;

    /// <summary>초록 칩 체크박스 (디자인 5·9)인지</summary>
    public bool IsGreenDesign => Design == 5 || Design == 9;

    /// <summary>소단원표기 문구 — 유닛 소제목 ("Unit 1")</summary>
    public string UnitSmallLabel => $"Unit {UnitNo}";
    /// <summary>
    /// Only designs 7 and 10 show the "Unit N" small label.
    /// </summary>
    public bool HasUnitSmallLabel => IsDesign7 || IsDesign10;

    /// <summary>
    /// Designs 3 and 4 share one note and designs 5 to 10 share another. Any other value, including
    /// 0 on plain Build pages, falls to the default note.
    /// </summary>
    public string FooterNote => Design switch
    {
        1 => "번호 옆 스피커를 눌러 소리를 듣고, 책에 첫 글자를 동그라미 하세요.",
        2 => "번호 옆 스피커를 눌러 소리를 듣고, 책에 선을 이으세요.",
        3 or 4 => "번호 옆 스피커를 눌러 소리를 듣고, 책에 모음 글자를 동그라미 하세요.",
        5 or 6 or 7 or 8 or 9 or 10 => "번호 옆 스피커를 눌러 소리를 듣고, 책의 네모에 체크하세요.",
        _ => "번호 옆 스피커를 눌러 소리를 듣고, 책에 답을 쓰세요."
    };

    /// <summary>
    /// True only for non-blank pages whose Design stayed 0, which means pages that came out of the
    /// fallback Build path in BuildPagesAsync.
    /// </summary>
    public bool IsLegacy => !IsBlankType && Design == 0;
    /// <summary>
    /// Blank-type pages always have pictures. Otherwise a positive design outside 5..7 is needed:
    /// design 6 gives false, design 9 gives true, and a non-blank design-0 page gives false.
    /// </summary>
    public bool HasPictures => IsBlankType || (Design > 0 && !IsCheckDesign);
    /// <summary>
    /// Covers designs 5, 6 and 7 only, so it differs from IsGreenDesign, which covers 5 and 9.
    /// </summary>
    public bool IsCheckDesign => Design is >= 5 and <= 7;

    /// <summary>책 절대 페이지 (4쪽·5쪽 …)</summary>
    public int Page { get; set; }

    public string StepLabel => "STEP " + StepNoText;
    public string PageLabel => $"교재 {Page}쪽";

    /// <summary>
    /// On merged pages this holds each step's Direction joined by " / ", with a null direction
    /// becoming an empty piece.
    /// </summary>
    public string Direction { get; set; } = "";

    /// <summary>
    /// SplitDirectionEn fills these three parts from an asterisk-marked template. BuildCircle
    /// overwrites them for design 6 with a whole sentence and empty key and after parts.
    /// </summary>
    public string DirectionEnBefore { get; set; } = "";
    public string DirectionEnKey { get; set; } = "";  // 굵게/색으로 강조할 토큰
    public string DirectionEnAfter { get; set; } = "";

    /// <summary>
    /// Trimmed in Build. When it is non-empty, each row's own choice text is cleared, and the text
    /// supplies the group titles in BuildGroups.
    /// </summary>
    public string Example { get; set; } = "";
    public bool HasExample => Example.Length > 0;

    /// <summary>
    /// Set in Build from BlankTypes. It decides whether words get blank segments and whether groups
    /// are built.
    /// </summary>
    public bool IsBlankType { get; set; }
    public List<PhonicsBookGroup> Groups { get; } = new();
    public ObservableCollection<PhonicsBookWordItem> Words { get; } = new();
    /// <summary>
    /// Three columns for up to 9 words, four from 10 on: 9 words give 3 and 12 give 4. BuildGroups
    /// reads this when it creates groups, so it reflects the word count at that moment.
    /// </summary>
    public int Columns => Words.Count <= 9 ? 3 : 4;
    public bool HasWords => Words.Count > 0;
    public bool IsWordless => Words.Count == 0;

    /// <summary>
    /// 교재 스텝(IsBook)을 StepNo 순으로 교재 페이지로 만든다.
    /// 실습·커버+실습 디자인은 같은 쪽의 연속 스텝을 한 페이지로 묶는다.
    /// </summary>
    public static async Task<List<PhonicsBookPageItem>> BuildPagesAsync(
        int bookOrder, int unitNo, string unitTitle,
        IReadOnlyList<PhonicsStep> allSteps,
        Func<long, Task<List<PhonicsData>>> loadRows)
    {
        var pages = new List<PhonicsBookPageItem>();
        // Only book steps (IsBook == 1) become pages; the non-book steps stay in allSteps, where
        // the cover branches look them up as intro lines. OrderBy is stable, so steps with equal
        // StepNo keep their input order.
        var book = allSteps.Where(s => s.IsBook == 1).OrderBy(s => s.StepNo).ToList();
        int i = 0;
        // The index moves past a whole same-page group in the merged branches and by one
        // otherwise, so each book step ends up on exactly one page.
        while (i < book.Count)
        {
            var step = book[i];
            // Every step on one book page gets the same design, because the arguments are the
            // same.
            int design = PhonicsBookPageDesign.Of(bookOrder, step.Page);
            if (PhonicsBookPageDesign.IsPractice(design))
            {
                // TakeWhile keeps only the unbroken run of same-page steps in StepNo order; it
                // always includes the current step, so the group is never empty.
                var group = book.Skip(i).TakeWhile(s => s.Page == step.Page).ToList();
                var rowsList = new List<List<PhonicsData>>();
                // Awaited one at a time so that rowsList[idx] stays aligned with group[idx], which
                // the builders rely on.
                foreach (var g in group)
                    rowsList.Add(await loadRows(g.StepId));

                // Design 2 becomes a match page, 5 and 7 become check pages, and 9 and 10 become
                // blend pages. Any other practice design goes to BuildVowelPractice, which stores
                // Design 4 no matter what design routed it there.
                pages.Add(design switch
                {
                    2 => BuildMatch(group, rowsList, unitNo),
                    5 or 7 => BuildCheck(group, rowsList, unitNo, design),
                    9 or 10 => BuildBlendCheck(group, rowsList, unitNo, design),
                    _ => BuildVowelPractice(group, rowsList, unitNo)
                });
                i += group.Count;
                continue;
            }

            // 커버+실습 — 같은 쪽 스텝을 묶고, 그 앞의 비교재 스텝을 소개 줄로 붙인다
            if (PhonicsBookPageDesign.IsCoverPractice(design))
            {
                var group = book.Skip(i).TakeWhile(s => s.Page == step.Page).ToList();
                var rowsList = new List<List<PhonicsData>>();
                foreach (var g in group)
                    rowsList.Add(await loadRows(g.StepId));

                // Only non-book steps numbered below the group's first book step become intro
                // lines; non-book steps after it on the same page are not attached.
                var introSteps = allSteps
                    .Where(s => s.IsBook != 1 && s.Page == step.Page && s.StepNo < step.StepNo)
                    .OrderBy(s => s.StepNo).ToList();
                // Cover practice reuses the blend builder, then replaces the title with the whole
                // trimmed unit title and attaches intro lines that carry the title's letters.
                var coverPage = BuildBlendCheck(group, rowsList, unitNo, design);
                coverPage.CoverTitle = unitTitle.Trim();
                AddIntroSteps(coverPage, introSteps, LettersOfUnitTitle(unitTitle));
                pages.Add(coverPage);
                i += group.Count;
                continue;
            }

            // Rows for a single step are loaded only here, after the merged branches have
            // continued, so no step's rows are fetched twice.
            var rows = await loadRows(step.StepId);

            if (PhonicsBookPageDesign.IsCover(design))
            {
                var introSteps = allSteps
                    .Where(s => s.IsBook != 1 && s.Page == step.Page && s.StepNo < step.StepNo)
                    .OrderBy(s => s.StepNo).ToList();
                // Intro lines use the same rule as the cover-practice branch, but the page holds
                // this one step only.
                pages.Add(BuildCircle(step, rows, introSteps, unitNo, unitTitle, design));
                i++;
                continue;
            }

            // Build leaves Design at 0, so this page is IsLegacy unless its study type is a blank
            // type.
            var page = Build(step, rows);
            page.UnitNo = unitNo;
            pages.Add(page);
            i++;
        }
        return pages;
    }

    /// <summary>유닛 제목의 콜론 뒤 철자들 ("2단원: sh" → sh, "3단원: mn/wr" → mn, wr). 괄호 뒤는 버린다.</summary>
    public static List<string> LettersOfUnitTitle(string unitTitle)
    {
        // Only the first colon counts, and a title with no colon gives an empty list. For example,
        // "Unit: ch / sh (review)" becomes "ch" and "sh".
        int colon = unitTitle.IndexOf(':');
        if (colon < 0) return new List<string>();
        var part = unitTitle[(colon + 1)..];
        int paren = part.IndexOf('(');
        if (paren >= 0) part = part[..paren];
        return part.Split('/', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(t => t.Length > 0).ToList();
    }

    /// <summary>선택지 토큰 분리 — 글자 단위로 나누되 q 뒤에 u가 붙어 있으면 "qu"로 묶는다.</summary>
    public static List<string> SplitChoiceLetters(string choice)
    {
        var list = new List<string>();
        // A null choice is treated as empty, so the result is an empty list rather than an
        // exception.
        var s = (choice ?? "").Trim();
        for (int i = 0; i < s.Length; i++)
        {
            // Spaces inside the text are skipped too, so "a e i" gives "a", "e" and "i".
            if (char.IsWhiteSpace(s[i])) continue;
            // The match is case-sensitive and lowercase only: "qua" gives "qu" and "a", while "Qu"
            // gives "Q" and "u".
            if (s[i] == 'q' && i + 1 < s.Length && s[i + 1] == 'u') { list.Add("qu"); i++; continue; }
            list.Add(s[i].ToString());
        }
        return list;
    }

    /// <summary>커버 페이지 — 유닛 제목·소개 줄을 붙이고, 디자인 6은 장모음 체크 보기로 채운다.</summary>
    private static PhonicsBookPageItem BuildCircle(
        PhonicsStep step, List<PhonicsData> rows, List<PhonicsStep> introSteps, int unitNo, string unitTitle, int design)
    {
        // Starts from Build, so blank segments and groups still apply when the step is a blank
        // type; unit and design are set afterwards.
        var page = Build(step, rows);
        page.UnitNo = unitNo;
        page.Design = design;
        var letters = LettersOfUnitTitle(unitTitle);
        int colon = unitTitle.IndexOf(':');
        // Only design 1 rewrites the title as the part before the colon followed by the letters
        // joined by ", ", so "3단원: mn/wr" becomes "3단원 mn, wr". Other designs keep the whole
        // trimmed title.
        page.CoverTitle = design == 1 && colon >= 0 && letters.Count > 0
            ? unitTitle[..colon].Trim() + " " + string.Join(", ", letters)
            : unitTitle.Trim();
        // Design-6 intro lines show long-vowel letters from LongVowelLettersOfTitle instead of the
        // slash-split letters.
        if (design == 6)
            letters = LongVowelLettersOfTitle(unitTitle);
        AddIntroSteps(page, introSteps, letters);
        if (design == 6)
        {
            // Build adds one word per row without filtering, so Words and rows line up by index;
            // the bound on both counts just stops at the shorter one.
            for (int k = 0; k < page.Words.Count && k < rows.Count; k++)
            {
                // Design 6 takes its choices from the caret-separated WordRed, whereas other cover
                // designs split WordChoice into letters.
                page.Words[k].ChoiceLetters = SplitCaret(rows[k].WordRed);
                page.Words[k].IsLongBand = true;
            }
            // IsCheckVowelPage reads Design and StudyType, so Design has to be assigned, as it is
            // above, before this line runs.
            page.DirectionEnBefore = page.IsCheckVowelPage
                ? "Listen and check the correct long vowel."
                : step.StudyType.Equals("phonicsCheck3", StringComparison.OrdinalIgnoreCase)
                    ? "Listen and check the correct word."
                    : "Listen and check the word.";
            page.DirectionEnKey = "";
            page.DirectionEnAfter = "";
        }
        else
        {
            for (int k = 0; k < page.Words.Count && k < rows.Count; k++)
                page.Words[k].ChoiceLetters = SplitChoiceLetters(rows[k].WordChoice ?? "");
        }
        return page;
    }

    /// <summary>소개 줄 — 스텝마다 영어 지시문과 유닛 철자를 붙인다.</summary>
    private static void AddIntroSteps(PhonicsBookPageItem page, List<PhonicsStep> introSteps, List<string> letters)
    {
        // Counts rotation steps across the intro list: the first gets the letter-cube sentence and
        // every later one gets the review sentence.
        int rotationCount = 0;
        foreach (var step in introSteps)
        {
            string en;
            if (step.StudyType.Equals("phonicsRotation43a", StringComparison.OrdinalIgnoreCase)
                || step.StudyType.Equals("phonicsRotation5a", StringComparison.OrdinalIgnoreCase))
                // 첫 도형 큐브 = Practice with the letter cube, 둘째 = Review Short and Long Vowels
                en = rotationCount++ == 0 ? "Practice with the letter cube." : "Review Short and Long Vowels.";
            else
                en = IntroEnByType.TryGetValue(step.StudyType, out var t) ? t : (step.Direction ?? "");
            // Every intro line on the page shares the same letters list instance.
            page.IntroSteps.Add(new PhonicsBookIntroStep
            {
                StepNo = step.StepNo,
                TextEn = en,
                Letters = letters
            });
        }
    }

    /// <summary>초록 칩 체크(디자인 9·10 등) — 스텝마다 섹션을 만들고, th 소리 선택지 또는 블렌드 선택지를 단다.</summary>
    private static PhonicsBookPageItem BuildBlendCheck(
        List<PhonicsStep> steps, List<List<PhonicsData>> rowsList, int unitNo, int design)
    {
        // The caller's group always contains at least the current step, so steps[0] exists.
        var first = steps[0];
        var page = new PhonicsBookPageItem
        {
            StepId = first.StepId,
            StepNo = first.StepNo,
            StepNoText = string.Join("·", steps.Select(s => s.StepNo)),
            StudyType = first.StudyType,
            Page = first.Page,
            Direction = string.Join(" / ", steps.Select(s => s.Direction ?? "")),
            UnitNo = unitNo,
            Design = design
        };

        for (int idx = 0; idx < steps.Count; idx++)
        {
            var s = steps[idx];
            // Rows whose Word is blank are dropped, so the numbers shown come from WordNo and may
            // have gaps.
            var rows = rowsList[idx].Where(r => !string.IsNullOrWhiteSpace(r.Word)).ToList();
            var section = new PhonicsBookMatchSection
            {
                StepNo = s.StepNo,
                Direction = s.Direction ?? "",
                IsTh = s.StudyType.Equals("phonicsCheck2c", StringComparison.OrdinalIgnoreCase)
            };
            // Only phonicsCheck2c counts as a th-sound section; every other study type here
            // becomes a blend section.
            section.IsBlend = !section.IsTh;
            foreach (var r in rows)
            {
                // The long band is on only when the routed design is 8.
                var w = new PhonicsBookWordItem { No = r.WordNo, Word = r.Word, IsLongBand = design == 8 };
                if (section.IsTh)
                {
                    // /θ/ /ð/ 선택지 — 단어가 th(e)로 끝나면 보기 철자 앞에 -를 붙인다.
                    bool ends = r.Word.EndsWith("th", StringComparison.OrdinalIgnoreCase) || r.Word.EndsWith("the", StringComparison.OrdinalIgnoreCase);
                    foreach (var tok in SplitCaret(r.WordChoice))
                    {
                        // A token such as "th/θ/" splits at its first slash into the letters "th"
                        // and the IPA "/θ/". A slash at position 0 or no slash keeps the whole
                        // token as the letters with no IPA, and IsVoiced is true only when the IPA
                        // contains ð.
                        int slash = tok.IndexOf('/');
                        string letter = slash > 0 ? tok[..slash] : tok;
                        string ipa = slash > 0 ? tok[slash..] : "";
                        w.ThChoices.Add(new PhonicsBookThChoice { Letters = ends ? "-" + letter : letter, Ipa = ipa, IsVoiced = ipa.Contains('ð') });
                    }
                }
                else
                    w.ChoiceLetters = SplitCaret(r.WordChoice);
                section.Pictures.Add(w);
                page.Words.Add(w);
            }
            section.DirectionEnBefore = section.IsTh ? "Listen and check the correct sound." : "Listen and check the correct blend.";
            page.MatchSections.Add(section);
        }
        return page;
    }

    /// <summary>
    /// Null becomes an empty list, and empty pieces are dropped: "a^ e ^^i" gives "a", "e" and "i".
    /// </summary>
    private static List<string> SplitCaret(string? red) =>
        (red ?? "").Split('^', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();

    /// <summary>장모음 보기 — 유닛 제목 콜론 뒤의 글자들(쉼표·/ 구분, 끝 숫자 제거, 글자만).</summary>
    public static List<string> LongVowelLettersOfTitle(string unitTitle)
    {
        // Splits on commas and slashes after the first colon, trims trailing spaces and digits,
        // and keeps only all-letter tokens. For example, "x: a1, ai2 / o" gives "a", "ai" and "o",
        // and a token such as "a_e" is dropped.
        int colon = unitTitle.IndexOf(':');
        if (colon < 0) return new List<string>();
        return unitTitle[(colon + 1)..].Split(new[] { ',', '/' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.TrimEnd(' ', '1', '2', '3', '4', '5', '6', '7', '8', '9', '0'))
            .Where(t => t.Length > 0 && t.All(char.IsLetter)).ToList();
    }

    /// <summary>디자인 2: 그림 번호를 듣고 철자에 선 잇기 — 스텝마다 섹션을 만들고,
    /// 철자 열은 WordChoice(오른쪽 번호) 순서로 놓는다.</summary>
    private static PhonicsBookPageItem BuildMatch(
        List<PhonicsStep> steps, List<List<PhonicsData>> rowsList, int unitNo)
    {
        var first = steps[0];
        var page = new PhonicsBookPageItem
        {
            StepId = first.StepId,
            StepNo = first.StepNo,
            StepNoText = string.Join("·", steps.Select(s => s.StepNo)),
            StudyType = first.StudyType,
            Page = first.Page,
            Direction = string.Join(" / ", steps.Select(s => s.Direction ?? "")),
            UnitNo = unitNo,
            Design = 2
        };

        for (int idx = 0; idx < steps.Count; idx++)
        {
            var s = steps[idx];
            var rows = rowsList[idx].Where(r => !string.IsNullOrWhiteSpace(r.Word)).ToList();
            var section = new PhonicsBookMatchSection { StepNo = s.StepNo, Direction = s.Direction ?? "" };
            SplitDirectionEn(s.StudyType, out var before, out var key, out var after);
            section.DirectionEnBefore = before;
            section.DirectionEnKey = key;
            section.DirectionEnAfter = after;

            // WordChoice가 1..n의 중복 없는 숫자면 그 자리에 철자(WordRed)를 놓고,
            // 아니면 등록 순서대로 둔다.
            int n = rows.Count;
            var matchAnswer = new int[n];
            var numericSeen = new bool[n];
            bool numeric = true;
            for (int i = 0; i < n && numeric; i++)
            {
                // numericSeen stops two rows from claiming the same slot, so when the numeric path
                // succeeds every entry of letters is filled.
                if (!int.TryParse((rows[i].WordChoice ?? "").Trim(), out var num) || num < 1 || num > n || numericSeen[num - 1])
                    numeric = false;
                else { numericSeen[num - 1] = true; matchAnswer[i] = num - 1; }
            }
            if (!numeric) for (int i = 0; i < n; i++) matchAnswer[i] = i;

            var letters = new string[n];
            for (int i = 0; i < n; i++)
            {
                var w = new PhonicsBookWordItem { No = rows[i].WordNo, Word = rows[i].Word };
                section.Pictures.Add(w);
                page.Words.Add(w);
                // Pictures stay in row order; only the letters column is reordered by matchAnswer.
                letters[matchAnswer[i]] = (rows[i].WordRed ?? "").Trim();
            }
            section.Letters.AddRange(letters.Select(l => l ?? ""));
            page.MatchSections.Add(section);
        }
        return page;
    }

    /// <summary>디자인 4: 모음 동그라미 실습 — 단어마다 WordChoice를 선택지 글자로 나눠 단다.</summary>
    private static PhonicsBookPageItem BuildVowelPractice(
        List<PhonicsStep> steps, List<List<PhonicsData>> rowsList, int unitNo)
    {
        // Design is fixed to 4 here, whichever practice design PhonicsBookPageDesign reported.
        var first = steps[0];
        var page = new PhonicsBookPageItem
        {
            StepId = first.StepId,
            StepNo = first.StepNo,
            StepNoText = string.Join("·", steps.Select(s => s.StepNo)),
            StudyType = first.StudyType,
            Page = first.Page,
            Direction = string.Join(" / ", steps.Select(s => s.Direction ?? "")),
            UnitNo = unitNo,
            Design = 4
        };

        for (int idx = 0; idx < steps.Count; idx++)
        {
            var s = steps[idx];
            var rows = rowsList[idx].Where(r => !string.IsNullOrWhiteSpace(r.Word)).ToList();
            var section = new PhonicsBookMatchSection { StepNo = s.StepNo, Direction = s.Direction ?? "" };
            SplitDirectionEn(s.StudyType, out var pBefore, out var pKey, out var pAfter);
            section.DirectionEnBefore = pBefore;
            section.DirectionEnKey = pKey;
            section.DirectionEnAfter = pAfter;
            foreach (var r in rows)
            {
                // Choices come from WordChoice split by SplitChoiceLetters, so "qu" stays as one
                // token.
                var w = new PhonicsBookWordItem { No = r.WordNo, Word = r.Word, ChoiceLetters = SplitChoiceLetters(r.WordChoice ?? "") };
                section.Pictures.Add(w);
                page.Words.Add(w);
            }
            page.MatchSections.Add(section);
        }
        return page;
    }

    /// <summary>디자인 5·7: 체크박스 실습 — 단어마다 WordRed(^ 구분)를 보기로 달고,
    /// 디자인 7은 긴 밴드로 표시한다. phonicsCheck2b는 장·단모음 체크, 그 외는 단어 체크.</summary>
    private static PhonicsBookPageItem BuildCheck(
        List<PhonicsStep> steps, List<List<PhonicsData>> rowsList, int unitNo, int design)
    {
        var first = steps[0];
        // Design 7 gets long-band words; design 5 does not.
        bool longBand = design == 7;
        var page = new PhonicsBookPageItem
        {
            StepId = first.StepId,
            StepNo = first.StepNo,
            StepNoText = string.Join("·", steps.Select(s => s.StepNo)),
            StudyType = first.StudyType,
            Page = first.Page,
            Direction = string.Join(" / ", steps.Select(s => s.Direction ?? "")),
            UnitNo = unitNo,
            Design = design
        };

        for (int idx = 0; idx < steps.Count; idx++)
        {
            var s = steps[idx];
            var rows = rowsList[idx].Where(r => !string.IsNullOrWhiteSpace(r.Word)).ToList();
            var section = new PhonicsBookMatchSection
            {
                StepNo = s.StepNo,
                Direction = s.Direction ?? "",
                IsCheckVowel = s.StudyType.Equals("phonicsCheck2b", StringComparison.OrdinalIgnoreCase),
            };
            // A section is exactly one of vowel check or word check.
            section.IsCheckWord = !section.IsCheckVowel;
            foreach (var r in rows)
            {
                var w = new PhonicsBookWordItem { No = r.WordNo, Word = r.Word, ChoiceLetters = SplitCaret(r.WordRed), IsLongBand = longBand };
                section.Pictures.Add(w);
                page.Words.Add(w);
            }
            if (section.IsCheckVowel)
            {
                // Takes the first choice of the first picture. WordRed "a^a_e" gives "a", so the
                // text reads "Listen and check short a or long a."; an empty section gets the
                // generic sentence.
                var q = section.Pictures.FirstOrDefault()?.ChoiceLetters.FirstOrDefault() ?? ""; // 예: a
                section.DirectionEnBefore = q.Length > 0 ? $"Listen and check short {q} or long {q}." : "Listen and check the short or long vowel.";
            }
            else
                section.DirectionEnBefore = longBand ? "Listen and check the correct word." : "Listen and check the word.";
            page.MatchSections.Add(section);
        }
        return page;
    }

    /// <summary>
    /// Splits the template at its first two asterisks. "Listen and write the *first* or *last*
    /// letter." gives before "Listen and write the ", key "first" and after " or last letter.",
    /// with the extra asterisks removed. An unknown type leaves all three empty, and a single
    /// asterisk is stripped into before.
    /// </summary>
    private static void SplitDirectionEn(string studyType, out string before, out string key, out string after)
    {
        before = "";
        key = "";
        after = "";
        if (!DirectionEnByType.TryGetValue(studyType, out var main)) return;
        int a = main.IndexOf('*');
        int b = a >= 0 ? main.IndexOf('*', a + 1) : -1;
        if (a >= 0 && b > a)
        {
            before = main[..a];
            key = main[(a + 1)..b];
            after = main[(b + 1)..].Replace("*", "");
        }
        else
            before = main.Replace("*", "");
    }

    /// <summary>
    /// The key is case-insensitive. Asterisks mark the word to emphasize, and only the first marked
    /// pair becomes DirectionEnKey.
    /// </summary>
    private static readonly Dictionary<string, string> DirectionEnByType = new(StringComparer.OrdinalIgnoreCase)
    {
        ["phonicsBlank1f"] = "Listen and write the *first* letter.",
        ["phonicsBlank1b"] = "Listen and write the *last* letter.",
        ["phonicsBlankforb"] = "Listen and write the *first* or *last* letter.",
        ["phonicsBlankFb"] = "Listen and write the *first* and *last* letters.",
        ["phonicsBlankAll"] = "Listen and write the *word*.",
        ["phonicsBlankAll2"] = "Listen and write the *word*.",
        ["phonicsBlankAll3"] = "Listen and write the *word*.",
        ["phonicsBlankAll4"] = "Listen, choose and write the *word*.",
        ["phonicsBlankBb"] = "Listen and *complete* the word.",
        ["phonicsBlankBb2"] = "Listen and *complete* the word.",
        ["phonicsBlankBb3"] = "Listen and *complete* the word with the letters.",
        ["phonicsBlankBb4"] = "Listen and *complete* the word with the letters.",
        ["phonicsBlankBb5"] = "Listen and *complete* the word with the letters.",
        ["phonicsBlankBb6"] = "Listen and *complete* the word with the letters.",
        ["phonicsBlankBb7"] = "Listen and *complete* the word with the letters.",
        ["phonicsBlankBb7b"] = "Listen and *complete* the word with the letters.",
        ["phonicsBlankBb7c"] = "Listen and *complete* the word with the letters.",
        ["phonicsCheck2"] = "Listen and *choose* the correct word.",
        ["phonicsCheck2b"] = "Listen and *choose* the short or long vowel.",
        ["phonicsCheck2c"] = "Listen and *choose* the correct sound.",
        ["phonicsCheck3"] = "Listen and *choose* the correct word.",
        ["phonicsCheck3b"] = "Listen and *choose* the correct word.",
        ["phonicsChoice4Lf"] = "Listen and *circle* the first letter.",
        ["phonicsChoice5Lf"] = "Listen and circle the vowel letter.",
        ["phonicsDraw4Lb"] = "Click the picture, listen and *connect* to the last letter.",
        ["phonicsDraw4Lf"] = "Click the picture, listen and *connect* to the first letter.",
    };

    /// <summary>
    /// Decides IsBlankType in Build. BuildSegments matches these names with a case-sensitive
    /// switch, so a type that matches here only when case is ignored gets the default masking rule.
    /// </summary>
    private static readonly HashSet<string> BlankTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "phonicsBlank1f", "phonicsBlank1b", "phonicsBlankforb", "phonicsBlankFb",
        "phonicsBlankAll", "phonicsBlankAll2", "phonicsBlankAll3", "phonicsBlankAll4",
        "phonicsBlankBb", "phonicsBlankBb2", "phonicsBlankBb3", "phonicsBlankBb4",
        "phonicsBlankBb5", "phonicsBlankBb6", "phonicsBlankBb7", "phonicsBlankBb7b", "phonicsBlankBb7c"
    };

    /// <summary>
    /// The rotation types phonicsRotation43a and phonicsRotation5a are handled in AddIntroSteps
    /// before this lookup is tried.
    /// </summary>
    private static readonly Dictionary<string, string> IntroEnByType = new(StringComparer.OrdinalIgnoreCase)
    {
        ["phonicsWatch"] = "Watch and repeat.",
        ["phonicsRotation1"] = "Listen and repeat.",
        ["phonicsRotation3a"] = "Practice with the letter cube.",
    };

    /// <summary>
    /// Neither Design nor UnitNo is set here; callers assign them after Build returns.
    /// </summary>
    public static PhonicsBookPageItem Build(PhonicsStep step, List<PhonicsData> rows)
    {
        var page = new PhonicsBookPageItem
        {
            StepId = step.StepId,
            StepNo = step.StepNo,
            StepNoText = step.StepNo.ToString(),
            StudyType = step.StudyType,
            Page = step.Page,
            Direction = step.Direction ?? "",
            Example = (step.Example ?? "").Trim(),
            IsBlankType = BlankTypes.Contains(step.StudyType)
        };
        SplitDirectionEn(step.StudyType, out var before, out var key, out var after);
        page.DirectionEnBefore = before;
        page.DirectionEnKey = key;
        page.DirectionEnAfter = after;
        foreach (var r in rows)
        {
            var w = new PhonicsBookWordItem
            {
                No = r.WordNo,
                Word = r.Word,
                // Example가 있으면 공통 Example만 출력 — 행별 선택지는 비운다
                RowChoice = page.HasExample ? "" : (r.WordChoice ?? "").Trim().Replace(" ", " · ")
            };
            if (page.IsBlankType)
                w.Segments = BuildSegments(step.StudyType, r.Word, r.WordRed?.Trim() ?? "");
            page.Words.Add(w);
        }

        // Runs after every word is added, so the groups see the final Columns value.
        if (page.IsBlankType)
            page.BuildGroups();
        return page;
    }

    /// <summary>"글자(시작~끝번)" 형식의 범위 조각 — "/"로 나뉜 Example의 그룹 분할.</summary>
    private static readonly System.Text.RegularExpressions.Regex RangeExample = new(@"^(?<letters>.*?)\(\s*(?<from>\d+)\s*~\s*(?<to>\d+)\s*번\s*\)\s*$");

    private void BuildGroups()
    {
        Groups.Clear();
        // Range mode is tried only when Example has both a slash and the 번 marker; otherwise there
        // is a single group.
        if (Example.Contains('/') && Example.Contains('번'))
        {
            var parts = Example.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var ranges = new List<(PhonicsBookGroup Group, int From, int To)>();
            foreach (var part in parts)
            {
                var m = RangeExample.Match(part);
                // If any one part fails to match, all ranges are dropped and the single-group path
                // below is used.
                if (!m.Success) { ranges.Clear(); break; }
                ranges.Add((new PhonicsBookGroup(m.Groups["letters"].Value.Trim(), Columns),
                    int.Parse(m.Groups["from"].Value), int.Parse(m.Groups["to"].Value)));
            }
            if (ranges.Count > 0)
            {
                foreach (var w in Words)
                {
                    // When no range holds the word number, FirstOrDefault returns a default tuple
                    // with a null Group, so the word goes to the last group. Where ranges overlap,
                    // the first one wins.
                    var target = ranges.FirstOrDefault(x => w.No >= x.From && w.No <= x.To).Group
                                 ?? ranges[^1].Group;
                    target.Words.Add(w);
                }
                Groups.AddRange(ranges.Select(x => x.Group));
                return;
            }
        }

        // The single group is titled by the whole Example, which may be empty.
        var group = new PhonicsBookGroup(Example, Columns);
        foreach (var w in Words)
            group.Words.Add(w);
        Groups.Add(group);
    }

    /// <summary>
    /// 쓰기 타입별 가림 규칙.
    /// blank1f: 첫 조각(red) 또는 첫 글자 / blank1b: 끝 조각(red) 또는 마지막 글자 / forb: ^ 표시로 고른 앞·끝 조각 /
    /// Fb: 첫·끝 조각 둘 다(red = 첫,끝) / All~: 단어 전체 / Bb5: red에 나열된 글자(공백 구분) /
    /// 그 외: 단어에서 찾은 red 조각, 없으면 첫 글자.
    /// </summary>
    private static List<PhonicsBookSegment> BuildSegments(string studyType, string word, string red)
    {
        var segs = new List<PhonicsBookSegment>();
        var w = word;
        // An empty word gives no segments at all.
        if (w.Length == 0) return segs;
        var blank = new bool[w.Length];

        // Clamps to the word's bounds, so a negative start or an overlong length cannot throw: on
        // "cat", MarkRange(-1, 3) marks indices 0 and 1.
        void MarkRange(int start, int len)
        {
            for (int k = Math.Max(0, start); k < Math.Min(w.Length, start + len); k++)
                blank[k] = true;
        }

        switch (studyType)
        {
            case "phonicsBlank1f":
                // "ship" with red "sh" blanks "sh"; with red "ch", which is not a prefix, only "s"
                // is blanked.
                MarkRange(0, red.Length > 0 && w.StartsWith(red, StringComparison.OrdinalIgnoreCase) ? red.Length : 1);
                break;
            case "phonicsBlank1b":
            {
                // "fish" with red "sh" gives len 2 and starts marking at index 2.
                var len = red.Length > 0 && w.EndsWith(red, StringComparison.OrdinalIgnoreCase) ? red.Length : 1;
                MarkRange(w.Length - len, len);
                break;
            }
            case "phonicsBlankforb":
                // red 끝의 ^ = 앞 조각, red 앞의 ^ = 끝 조각
                if (red.EndsWith('^') && red.Length > 1 && w.StartsWith(red[..^1], StringComparison.OrdinalIgnoreCase))
                    MarkRange(0, red.Length - 1);
                else if (red.StartsWith('^') && red.Length > 1 && w.EndsWith(red[1..], StringComparison.OrdinalIgnoreCase))
                    MarkRange(w.Length - (red.Length - 1), red.Length - 1);
                else
                    MarkRange(0, 1);
                break;
            case "phonicsBlankAll2":
            case "phonicsBlankAll3":
            case "phonicsBlankAll4":
            case "phonicsBlankAll":
                MarkRange(0, w.Length);
                break;
            case "phonicsBlankFb": // red = 첫 조각,끝 조각
            {
                // Head and tail fall back to one letter each if they do not match. On a short word
                // they can overlap, and then the union is blanked.
                var parts = red.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                var head = parts.Length > 0 ? parts[0] : "";
                var tail = parts.Length > 1 ? parts[1] : "";
                MarkRange(0, head.Length > 0 && w.StartsWith(head, StringComparison.OrdinalIgnoreCase) ? head.Length : 1);
                var tailLen = tail.Length > 0 && w.EndsWith(tail, StringComparison.OrdinalIgnoreCase) ? tail.Length : 1;
                MarkRange(w.Length - tailLen, tailLen);
                break;
            }
            case "phonicsBlankBb5":
            {
                // Only single-character tokens count, and case is ignored. "a e" on "cake" blanks
                // the a and the e; if no letter is found, the first letter is blanked.
                var listed = red.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .Where(t => t.Length == 1).Select(t => char.ToLowerInvariant(t[0])).ToHashSet();
                bool any = false;
                for (int k = 0; k < w.Length; k++)
                {
                    if (listed.Contains(char.ToLowerInvariant(w[k])))
                    {
                        blank[k] = true;
                        any = true;
                    }
                }
                if (!any) MarkRange(0, 1);
                break;
            }
            default: // red 조각을 단어에서 찾아 가리고, 없으면 첫 글자
            {
                // Only the first case-insensitive occurrence of red is blanked.
                var idx = red.Length > 0 ? w.IndexOf(red, StringComparison.OrdinalIgnoreCase) : -1;
                if (idx >= 0) MarkRange(idx, red.Length);
                else MarkRange(0, 1);
                break;
            }
        }

        // Merges neighboring letters with the same blank state into one segment: "ship" with "sh"
        // blanked gives "sh" (blank) and "ip", and "cake" with a and e blanked gives four
        // segments.
        int start = 0;
        for (int k = 1; k <= w.Length; k++)
        {
            if (k == w.Length || blank[k] != blank[start])
            {
                segs.Add(new PhonicsBookSegment { Text = w[start..k], IsBlank = blank[start] });
                start = k;
            }
        }
        return segs;
    }
}
