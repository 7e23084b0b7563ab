/*
 * Builds the Korean tutor lines for a sentence-structure lesson from a Plan, whose chunks carry a
 * role (S, V, O, SC, OC, M), a kind, and English and Korean text. The public methods produce the
 * ask, tell, explain and conclude lines. ExplainOf picks an explanation tier by version and grade,
 * and the tiers fall back on each other: Explain3 to Explain2 to Explain12V2. Korean verb-form
 * helpers (IsPastKor, Adnominal, Clause) rebuild a verb's Korean reading into the forms the
 * templates need. They return null for endings they cannot handle, and that null travels up so the
 * whole line is dropped instead of printing broken Korean. The class holds no mutable state, only
 * three static lookup tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selmelin.Learning.Syntax.Services;

/// <summary>
/// 안내 줄 — 묻기(Ask)·들려주기(Tell)·풀이(Explain)·맺기(Conclude), 그리고 여는 말(Opening).
/// 학년 수준에 따라 정해진 글을 고른다.
/// </summary>
public static class SyntaxGuideLines
{
    // 목적의 to부정사 안내. 다른 분기에도 같은 말이 들어간다.
    private const string PurposeToNote =
        " 이렇게 to 뒤에 동사가 온 것을 to부정사라고 하는데, '~하기 위해'라고 목적을 말하는 to부정사를 목적의 to라고 해.";

    /// <summary>
    /// Trims whitespace first, then only the listed trailing punctuation, so "먹었다." becomes "먹었다"
    /// before any ending check. Every suffix test in this class depends on this step.
    /// </summary>
    private static string Clean(string s) => s.Trim().TrimEnd('.', '!', '?', ',');

    /// <summary>
    /// 자리 이름에 조사 '로'를 붙인다. 받침이 없거나 ㄹ이면 '로', 나머지는 '으로'.
    /// </summary>
    private static string WithRo(string word)
    {
        // An empty or null word simply gets "로" appended, so the empty Pattern details still yield
        // a string.
        if (string.IsNullOrEmpty(word)) return word + "로";
        char last = word[^1];
        // Uses standard Unicode Hangul composition: (syllable − 0xAC00) % 28 is the
        // final-consonant index. A character that is not a Hangul syllable counts as having no
        // final consonant.
        int jong = last is >= '가' and <= '힣' ? (last - 0xAC00) % 28 : 0;
        // Index 0 (no final consonant) or 8 (ㄹ) takes "로", and anything else takes "으로". For
        // example, "주어, 동사, 목적어" ends in 어, which has index 0, so the result is "주어, 동사, 목적어로".
        return word + (jong is 0 or 8 ? "로" : "으로");
    }

    /// <summary>묻는 줄 — 긴 소절이면 길게, 아니면 짧게 묻는다.</summary>
    public static string Ask(SyntaxGuide g, SyntaxDemoScript.Chunk c, SyntaxDemoScript.Plan p) =>
        g.IsLong(c.Role) ? AskLong(g.Band, c, p) : AskShort(g.Band, c, p);

    /// <summary>들려주는 줄 — 긴 소절이면 길게, 아니면 짧게 답을 알려 준다.</summary>
    public static string Tell(SyntaxGuide g, SyntaxDemoScript.Chunk c, SyntaxDemoScript.Plan p) =>
        g.IsLong(c.Role) ? TellLong(g.Band, c, p) : TellShort(g.Band, c, p);

    /// <summary>여는 말.</summary>
    public static string Opening(SyntaxGuide g, SyntaxDemoScript.Plan p) =>
        "다음 문장의 구문을 알아보자.";

    /// <summary>풀이 줄 — version 2 부터 학년 수준별로 나눈다.</summary>
    public static Explain ExplainOf(SyntaxGuide g, SyntaxDemoScript.Chunk c, SyntaxDemoScript.Plan p,
                                    int version = 1)
    {
        // Version 1 always uses Explain12, whatever the grade. From version 2, grade 3 and up uses
        // Explain3, grade 2 uses Explain2, and lower grades use Explain12V2. A null result means
        // no explanation line is shown.
        return version >= 2
            ? (g.FromGrade3 ? Explain3(c, p) : g.FromGrade2 ? Explain2(c, p) : Explain12V2(c, p))
            : Explain12(c, p);
    }

    /// <summary>3학년 이상의 풀이.</summary>
    private static Explain Explain3(SyntaxDemoScript.Chunk c, SyntaxDemoScript.Plan p)
    {
        // The case guards are tried top to bottom and the first match wins. The specific object,
        // complement and modifier cases must therefore stay above the plain "SC" case and the
        // default.
        switch (c.Role)
        {
            // A noun-clause object. With two objects, this reuses the grade-2 direct/indirect line
            // and appends the noun-clause note. Otherwise it builds the line from the verb's
            // adnominal form.
            case "O" when c.Kind == "NCL":
                {
                    // 목적어가 둘이면 2학년 풀이에 명사절 설명을 덧붙인다.
                    if (p.Chunks.Count(x => x.Role == "O") == 2)
                    {
                        // Any null from Explain2 is passed on unchanged, so a line that cannot be
                        // explained at grade 2 is also dropped here.
                        var fallback = Explain2(c, p);
                        return fallback == null ? null
                            : new Explain(fallback.Text + " that절이 직접 목적어 자리에 온 명사절이야.");
                    }
                    var v = p.Find("V");
                    if (v == null) return null;
                    var adnominal = Adnominal(v.Kor);
                    if (adnominal == null) return null;
                    return new Explain(
                        $"주어인 {SubjectKorGa(p)} {adnominal} 내용이니까 목적어야. 이렇게 that 뒤에 주어와 동사가 있는 절이 목적어 자리에 오면 명사절이라고 해.");
                }
            // Only reached when the object is not a noun clause. It fires when the sentence has an
            // object complement and exactly one object. Objects without an OC fall through to the
            // default.
            case "O" when p.Find("OC") is not null && p.Chunks.Count(x => x.Role == "O") == 1:
                {
                    var v3 = p.Find("V");
                    if (v3 == null) return null;
                    var adnominal3 = Adnominal(v3.Kor);
                    if (adnominal3 == null) return null;
                    return new Explain($"주어인 {SubjectKorGa(p)} {adnominal3} 대상이니까 목적어야.");
                }
            case "OC":
                return ObjectComplementLine(c, p);
            // Comparatives ("더 …") and superlatives are matched before the plain "SC" case, so
            // they get their own wording instead of the grade-2 line.
            case "SC" when IsComparative(c):
                {
                    // 정도·비교 부사 '더·가장'은 품사로 나누지 않고 보어로 본다.
                    var what = ComplementWhat(p.ScKind);
                    return what == null ? null
                        : new Explain($"비교급이고, 주어인 {SubjectKorGa(p)} {what} 보충 설명해 주는 말이니까 주격 보어야.");
                }
            case "SC" when IsSuperlative(c):
                {
                    // 최상급 '가장 M' 도 보어다.
                    var what = ComplementWhat(p.ScKind);
                    return what == null ? null
                        : new Explain($"최상급이고, 주어인 {SubjectKorGa(p)} {what} 보충 설명해 주는 말이니까 주격 보어야.");
                }
            // Takes the grade-2 complement line and renames "보어" to "주격 보어" by text replacement.
            // If the grade-2 wording ever changes, this Replace quietly stops matching.
            case "SC":
                {
                    var fallback = Explain2(c, p);
                    return fallback == null ? null
                        : new Explain(fallback.Text.Replace("말이니까 보어야.", "말이니까 주격 보어야."));
                }
            case "M" when c.Kind == "TOV":
                // 목적의 to부정사 수식어.
                return PurposeToLine(c, p);
            case "M" when c.Kind == "ADVCL":
                return AdverbClauseLine(c, p);
            // A "X보다" modifier after a comparative complement is explained as what the subject is
            // compared with. AdjStem supplies the adjective part, so the result reads "무엇보다 …지".
            case "M" when p.Find("SC") is { } sc && IsComparative(sc)
                                         && Clean(c.Kor).EndsWith("보다"):
                // 비교급 다음의 비교 대상(X보다)은 수식어다.
                return new Explain($"주어인 {SubjectKorGa(p)} 무엇보다 {AdjStem(sc, p)}지 덧붙여 주는 말이니까 수식어야.");
            // For a prepositional phrase after a superlative, a Korean reading that ends in "중에서"
            // is asked as "무엇 중에서" and any other reading as "어디에서".
            case "M" when p.Find("SC") is { } sc && IsSuperlative(sc) && c.Kind == "PREP":
                // 최상급 다음의 전치사구(X(중)에서)는 어디에서 나타나는지 덧붙인다.
                return new Explain(
                    $"주어인 {SubjectKorGa(p)} {(Clean(c.Kor).EndsWith("중에서") ? "무엇 중에서" : "어디에서")} {AdjStem(sc, p)}지 덧붙여 주는 말이니까 수식어야.");
            // Applies only in units whose title contains "4형식 → 3형식", and only to a
            // prepositional-phrase modifier when the verb has a Clause form. A Korean reading
            // ending in neither "에게" nor "위해" falls back to Explain2.
            case "M" when p.UnitTitle.Contains("4형식 → 3형식", StringComparison.Ordinal)
                          && c.Kind == "PREP" && p.Find("V") is { } vch && Clause(vch.Kor) is { } cl:
                {
                    // 4형식의 수여형이 3형식으로 바뀌면 간접 목적어가 '전치사+명사'로 남는다.
                    var askPrep = Clean(c.Kor).EndsWith("에게") ? "누구에게"
                        : Clean(c.Kor).EndsWith("위해") ? "누구를 위해" : null;
                    return askPrep == null ? Explain2(c, p)
                        : new Explain(
                            $"주어인 {SubjectKorGa(p)} {askPrep} {cl} 덧붙여 주는 말이니까 수식어야. 4형식에서 간접 목적어였던 말이 {FirstWord(c)}와 함께 뒤로 가면 수식어가 돼.");
                }
            default:
                return Explain2(c, p);
        }
    }

    /// <summary>
    /// Needs both an object and a verb whose Clause form resolves. If either is missing, no line is
    /// produced.
    /// </summary>
    private static Explain ObjectComplementLine(SyntaxDemoScript.Chunk c, SyntaxDemoScript.Plan p)
    {
        var o = p.Find("O");
        var v = p.Find("V");
        if (o == null || v == null) return null;
        var clause = Clause(v.Kor);
        if (clause == null) return null;
        var particle = Clean(c.Kor);
        // ScKind and the complement's Korean ending choose the question word. For example, PERSON
        // with "반장으로" gives "누구로", and PERSON with "…라고" gives "어떤 사람이라고". STATE is always "어떻게".
        // An unknown or null ScKind returns null.
        string ask = (p.ScKind ?? "").Trim() switch
        {
            "PERSON" => particle.EndsWith("라고") ? "어떤 사람이라고"
                      : particle.EndsWith("로") ? "누구로" : "어떻게",
            "THING" => particle.EndsWith("라고") ? "무엇이라고"
                      : particle.EndsWith("로") ? "무엇으로" : "어떻게",
            "STATE" => "어떻게",
            _ => null
        };
        return ask == null ? null
            : new Explain($"목적어인 {Clean(o.Kor)} {ask} {clause}를 보충 설명해 주는 말이니까 목적격 보어야.");
    }

    /// <summary>
    /// The trailing space in "더 " and "가장 " means only a separate word counts, so a reading like
    /// "더러운" does not match.
    /// </summary>
    private static bool IsComparative(SyntaxDemoScript.Chunk sc) =>
        sc.Role == "SC" && Clean(sc.Kor).StartsWith("더 ", StringComparison.Ordinal);

    private static bool IsSuperlative(SyntaxDemoScript.Chunk sc) =>
        sc.Role == "SC" && Clean(sc.Kor).StartsWith("가장 ", StringComparison.Ordinal);

    /// <summary>보어 자락의 뼈대 — 사람·물건 보어는 끝 낱말을 뺀다.</summary>
    private static string AdjStem(SyntaxDemoScript.Chunk sc, SyntaxDemoScript.Plan p)
    {
        // For PERSON or THING complements of three or more words, the last word (the noun) is
        // dropped. For example, "가장 키가 큰 학생" becomes "가장 키가 큰". Shorter complements and STATE
        // complements are kept whole.
        var words = Clean(sc.Kor).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return ((p.ScKind ?? "").Trim() is "PERSON" or "THING") && words.Length >= 3
            ? string.Join(" ", words[..^1])
            : string.Join(" ", words);
    }

    /// <summary>목적의 to부정사 수식어: 문장 첫머리에 오면 짧게, 그 밖에는 물음말로 푼다.</summary>
    private static Explain PurposeToLine(SyntaxDemoScript.Chunk c, SyntaxDemoScript.Plan p)
    {
        // A purpose infinitive at the very start of the sentence gets the short form. Indexing
        // Chunks[0] requires the plan to have at least one chunk.
        if (ReferenceEquals(c, p.Chunks[0]))
            return new Explain("목적을 말해 주는 to부정사로 수식어야." + PurposeToNote);
        var v = p.Find("V");
        if (v == null) return null;
        var clause = Clause(v.Kor);
        if (clause == null) return null;
        // A Korean reading ending in "도록" asks "무엇을 하도록", and any other ending asks "무엇을 하기 위해".
        var askPurpose = Clean(c.Kor).EndsWith("도록") ? "무엇을 하도록" : "무엇을 하기 위해";
        return new Explain($"주어인 {SubjectKorGa(p)} {askPurpose} {clause} 덧붙여 주는 말이니까 수식어야.{PurposeToNote}");
    }

    /// <summary>부사절(because·when·if·though): 그 뜻으로 나뉜 물음말과 '~지'를 말한다.</summary>
    private static Explain AdverbClauseLine(SyntaxDemoScript.Chunk c, SyntaxDemoScript.Plan p)
    {
        var v = p.Find("V");
        if (v == null) return null;
        // The subordinator is the first English word of the clause. It is compared in lowercase,
        // but the closing sentence prints it as written.
        var sub = FirstWord(c);
        string askPurpose;
        // Though and although use the verb's adnominal form ("…는 것과 반대되는 사정"). The other
        // subordinators use a question word plus the verb's Clause form.
        if (sub.ToLowerInvariant() is "though" or "although")
        {
            // 대조(양보)의 부사절은 반대되는 사정을 덧붙인다고 푼다.
            var cl = Adnominal(v.Kor);
            if (cl == null) return null;
            askPurpose = $"주어인 {SubjectKorGa(p)} {cl} 것과 반대되는 사정을 덧붙여 주는 말이니까 수식어야.";
        }
        else
        {
            // Only the listed subordinators are supported. Any other word, such as "since", makes
            // the method return null, so the clause gets no explanation.
            var ask = sub.ToLowerInvariant() switch
            {
                "when" or "before" or "after" or "while" or "until" => "언제",
                "because" => "왜",
                "if" => "어떤 경우에",
                _ => null
            };
            if (ask == null) return null;
            var clause = Clause(v.Kor);
            if (clause == null) return null;
            askPurpose = $"주어인 {SubjectKorGa(p)} {ask} {clause} 덧붙여 주는 말이니까 수식어야.";
        }
        return new Explain(askPurpose +
            " 이렇게 " + sub + " 뒤에 주어와 동사가 있는 절을 부사절이라고 해.");
    }

    private static Explain Explain2(SyntaxDemoScript.Chunk c, SyntaxDemoScript.Plan p)
    {
        switch (c.Role)
        {
            // Tested before the general subject case, so an impersonal It is explained by what it
            // talks about (time, day, weather, and so on) instead of as a protagonist.
            case "S" when IsImpersonalIt(c):
                // 비인칭 It은 무엇을 말할 때 쓰는지로 푼다.
                return new Explain(WithEul(ItTopic(p)) + " 말할 때 쓰는 비인칭 주어야.");
            case "S":
                return new Explain($"문장의 주인공인 '{SubjectAsk(p)}'에 해당하는 말이니까 주어야.");
            // The "is string" pattern fails on null, so when VerbLine2 cannot explain the verb,
            // control moves to the next case and Explain12V2.
            case "V" when VerbLine2(c, p) is string verbLine2:
                return new Explain(verbLine2);
            case "V": return Explain12V2(c, p);
            // With two objects, the chunk kind "IO" chooses "누구에게 … 간접", and every other kind is
            // treated as the direct object. The verb's Clause form is required.
            case "O" when p.Chunks.Count(x => x.Role == "O") == 2:
                {
                    if (p.Find("S") == null) return null;
                    var clause = Clause(p.Find("V")?.Kor);
                    if (clause == null) return null;
                    bool io = c.Kind == "IO";
                    return new Explain(
                        $"주어인 {SubjectKorGa(p)} {(io ? "누구에게" : "무엇을")} {clause} 말하니까 {(io ? "간접" : "직접")} 목적어야.");
                }
            case "O": return p.Find("S") == null ? null : Explain12V2(c, p);
            case "SC" when p.Find("S") is { } subj && IsImpersonalIt(subj):
                return new Explain(ItComplementWhat(p) + " 설명해 주는 말이니까 보어야.");
            case "SC": return p.Find("S") == null ? null : Explain12V2(c, p);
            // A sentence-initial modifier is explained by what it tells (time or place) and by its
            // part of speech. Both the Ask value and the kind must be in the small maps, or the
            // result is null.
            case "M" when ReferenceEquals(c, p.Chunks[0]):
                {
                    // 문장 첫머리의 시간·장소 수식어('At 8 o'clock, ~', 'Outside, ~'): 무엇을 말하는지와 품사로 푼다.
                    string askThing = c.Ask switch { "언제" => "시간을", "어디에" or "어디에서" or "어디로" => "장소를", _ => null };
                    string kind = c.Kind switch { "ADV" => "부사로", "PREP" => "전치사구로", "ADVP" => "부사구로", _ => null };
                    return askThing == null || kind == null ? null
                        : new Explain(askThing + " 말해 주는 " + kind + " 수식어야.");
                }
            // Used for subjectless sentences, such as imperatives, that have exactly one place or
            // time modifier. The verb is turned into its quoted form by Quote, and an unlisted
            // imperative yields null.
            case "M" when p.Find("S") == null:
                {
                    // 주어가 없는 문장에 혼자 덧붙는 장소·시간 수식어는 동사의 인용 꼴로 푼다.
                    if (p.Chunks.Count(x => x.Role == "M") != 1
                        || c.Ask is not ("어디에" or "어디에서" or "어디로" or "언제")) return null;
                    var adverb = p.Find("V")?.Kor;
                    var q = Quote(adverb);
                    return q == null ? null : new Explain($"{c.Ask} {q}는 건지 덧붙여 주는 말이니까 수식어야.");
                }
            default:
                return Explain12V2(c, p);
        }
    }

    /// <summary>
    /// 2학년 이상의 동사 풀이 — 시제·조동사·감각동사로 푼다. 풀 수 없으면 null.
    /// </summary>
    private static string VerbLine2(SyntaxDemoScript.Chunk c, SyntaxDemoScript.Plan p)
    {
        // The checks run in priority order: There-be form, then base form, then a plain be verb,
        // then tense and modal kinds, and finally sense verbs. The first one that applies decides
        // the wording.
        var kor = Clean(c.Kor);
        if (p.Form?.Kind == "THERE_BE") return "'" + kor + "'라는 동사야.";
        if (c.Kind == "BASE") return EndsWithBe(c) ? "be동사야." : ("'" + kor + "'라는 동사야.");
        if (IsBeVerb(c)) return "be동사야.";
        var subj = SubjectKorGa(p);
        switch (c.Kind)
        {
            case "PRES_PROG": return $"현재진행형이고, 주어인 {subj} 지금 하고 있는 동작을 말하니까 동사야.";
            case "PAST_PROG": return $"과거진행형이고, 주어인 {subj} 과거에 하고 있던 동작을 말하니까 동사야.";
            case "FUT":
                if (EndsWithBe(c)) return "미래형이고, be동사야.";
                // FutureStem needs the Korean reading to end in " 것이다". For example, "TV를 볼 것이다"
                // gives "TV를 볼", printed as "앞으로 TV를 볼 거라는". Any other ending returns null here
                // and does not go on to the sense-verb check.
                var stem = FutureStem(kor);
                return stem == null ? null : $"미래형이고, 주어인 {subj} 앞으로 {stem} 거라는 동작을 말하니까 동사야.";
            case "MODAL":
                // The modal is the first English word. For "can swim" the head becomes "조동사 can이
                // 붙은 형태이고,". A modal that is not in ModalMeanings makes the line null unless the
                // phrase ends in "be".
                var modal = FirstWord(c);
                var head = "조동사 " + modal + ModalGa(modal) + " 붙은 형태이고,";
                if (EndsWithBe(c)) return head + " be동사야.";
                return ModalMeanings.TryGetValue(modal, out var mean)
                    ? $"{head} 주어인 {subj} {mean} 동작을 말하니까 동사야." : null;
        }
        // 감각동사 뒤에 보어가 오면 어떤 감각인지로 푼다.
        if (SenseHow(c) is { } how && p.Find("SC") is not null)
            return $"감각동사이고, 주어인 {subj} {how} 말하니까 동사야.";
        return null;
    }

    /// <summary>조사 이/가. 'can'은 '이', 나머지 조동사는 '가'.</summary>
    private static string ModalGa(string modal) =>
        modal.ToLowerInvariant() == "can" ? "이" : "가";

    /// <summary>감각동사(look·sound·smell·taste·feel)를 물음말로 푼다. 감각동사가 아니면 null.</summary>
    private static string SenseHow(SyntaxDemoScript.Chunk c)
    {
        // The last English word identifies the sense verb, and the Korean reading decides past or
        // present wording. For example, "looked" with "보였다" gives "어떻게 보였는지".
        var lastEng = Clean(c.Eng).Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.ToLowerInvariant() ?? "";
        bool past = IsPastKor(c.Kor);
        return lastEng switch
        {
            "look" or "looks" or "looked" => past ? "어떻게 보였는지" : "어떻게 보이는지",
            "sound" or "sounds" or "sounded" => past ? "어떻게 들렸는지" : "어떻게 들리는지",
            "smell" or "smells" or "smelled" => past ? "어떤 냄새가 났는지" : "어떤 냄새가 나는지",
            "taste" or "tastes" or "tasted" => past ? "어떤 맛이 났는지" : "어떤 맛이 나는지",
            "feel" or "felt" or "feels" => past ? "어떻게 느껴졌는지" : "어떻게 느껴지는지",
            _ => null
        };
    }

    /// <summary>맺는 줄 머리에 영어 동사를 그대로 쓸 동사인가.</summary>
    private static bool EngHeadVerb(SyntaxDemoScript.Chunk c, SyntaxDemoScript.Plan p) =>
        c.Role == "V" && (IsBeVerb(c) || VerbLine2(c, p) != null);

    /// <summary>비인칭 It(해석 안 함).</summary>
    private static bool IsImpersonalIt(SyntaxDemoScript.Chunk c) =>
        Clean(c.Eng).Equals("It", StringComparison.OrdinalIgnoreCase) && Clean(c.Kor) == "해석 안 함";

    /// <summary>비인칭 It 풀이에서 들어가는 표현. 시각('8 o'clock·noon·midnight·time')·요일·날짜·계절·날씨.</summary>
    private static string ItTopic(SyntaxDemoScript.Plan p)
    {
        // A missing complement yields an empty string and no words, so the method falls through to
        // the weather default.
        var sc = Clean(p.Find("SC")?.Eng ?? "").ToLowerInvariant();
        var words = sc.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The topic checks run in order: time, weekday, date, season, then weather as the
        // catch-all. Time matches "o'clock" anywhere in the text, or a whole word noon, midnight
        // or time.
        if (sc.Contains("o'clock") || words.Any(w => w is "noon" or "midnight" or "time")) return "시간";
        if (words.Any(w => w is "monday" or "friday" or "sunday" or "tuesday"
            or "wednesday" or "thursday" or "saturday")) return "요일";
        if (words.Any(w => w is "january" or "october" or "february" or "november" or "december"
            or "march" or "april" or "may" or "june" or "july" or "august" or "september"))
            if (words.Any(w => char.IsDigit(w[0]))) return "날짜";
        // A season counts only when it is the entire complement, for example "spring". A longer
        // phrase is treated as weather.
        if (words.Length == 1 && words[0] is "spring" or "summer" or "fall" or "autumn" or "winter") return "계절";
        return "날씨";
    }

    private static string ItComplementWhat(SyntaxDemoScript.Plan p) => ItTopic(p) switch
    {
        "시간" => IsPastBe(p) ? "몇 시인지를" : "지금 몇 시인지를",
        "요일" => "무슨 요일인지를",
        "날짜" => "며칠인지를",
        "계절" => "무슨 계절인지를",
        _ => "날씨가 어떤지를"
    };

    /// <summary>동사가 was/were 인가 — 'It was 8 o'clock'은 '몇 시인지를'.</summary>
    private static bool IsPastBe(SyntaxDemoScript.Plan p)
    {
        // The English verb must be exactly was or were after trimming, so a longer phrase is not
        // seen as past.
        var w = Clean(p.Find("V")?.Eng ?? "").ToLowerInvariant();
        return w is "was" or "were";
    }

    /// <summary>
    /// 명령형 동사를 인용 꼴로 바꾼다('봐라' → '보라'). 사전에 없는 꼴은 null.
    /// </summary>
    private static string Quote(string verbKor)
    {
        string k = Clean(verbKor ?? ""), pre;
        // A negative imperative keeps everything before "마라" and adds "말라". For example, "먹지 마라"
        // becomes "먹지 말라". A "자" suggestion is returned unchanged.
        if (k.EndsWith("마라")) return k[..^2] + "말라";   // 부정 명령: 인용은 '~말라'
        if (k.EndsWith('자')) return k;                   // '하자'는 그대로 인용한다
        // Only the last word is looked up, and the words before it are kept. For example, "문을 닫아라"
        // splits into "문을 " and "닫아라" and becomes "문을 닫으라". An unlisted last word returns null.
        int cut = k.LastIndexOf(' ');
        pre = cut >= 0 ? k[..(cut + 1)] : "";
        string word = cut < 0 ? k : k[(cut + 1)..];
        return ImperativeQuotes.TryGetValue(word, out var q) ? pre + q : null; // 사전 외 꼴은 안 낸다
    }

    /// <summary>미래형(~할 것이다, will)의 뜻 풀이용 줄기('TV를 볼 것이다' → 'TV를 볼'). 미래형이 아니면 null.</summary>
    private static string FutureStem(string verbKor)
    {
        var k = Clean(verbKor);
        // Cuts the four characters " 것이다", space included, so "볼 것이다" leaves "볼".
        return k.EndsWith(" 것이다") ? k[..^4] : null;
    }

    /// <summary>
    /// True when the last English word is "be" in any case, as in "will be" or "must be". Callers
    /// then describe the phrase as a be verb.
    /// </summary>
    private static bool EndsWithBe(SyntaxDemoScript.Chunk c) =>
        Clean(c.Eng).Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?
            .Equals("be", StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>
    /// Returns the first English word with trailing punctuation removed from the whole chunk, or ""
    /// for an empty chunk.
    /// </summary>
    private static string FirstWord(SyntaxDemoScript.Chunk c) =>
        Clean(c.Eng).Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";

    /// <summary>받침 기준의 을/를.</summary>
    private static string WithEul(string word) =>
        word + (SyntaxDemoScript.KorEndsClosed(word) ? "을" : "를");

    /// <summary>형식 풀이 — 권유문·There be 구문·명령문.</summary>
    public static string FormExplain(SyntaxGuide g, SyntaxDemoScript.Plan p) =>
        p.Form?.Kind switch
        {
            "SUGGEST" => "이 문장은 Let's로 시작해서 같이 하자고 하니까 권유문이야.",
            "THERE_BE" => "이 문장은 There로 시작하니까 There be 구문이야. There be 구문에서는 주어가 동사 뒤에 와.",
            _ => FirstWord(p.Chunks[0]).Equals("Don't", StringComparison.OrdinalIgnoreCase) || FirstWord(p.Chunks[0]).Equals("Don’t", StringComparison.OrdinalIgnoreCase)
                ? "이 문장은 주어 없이 Don't 로 시작하니까 '~하지 마라'라는 명령문이야."
                : "이 문장은 주어 없이 바로 동사로 시작하니까 명령문이야."
        };

    public static string FormConcludeLead(SyntaxGuide g, SyntaxDemoScript.Plan p) => "그래서 이 문장은";
    /// <summary>
    /// If the plan has no Form, the label is null and the result is just ".".
    /// </summary>
    public static string FormConcludeTail(SyntaxGuide g, SyntaxDemoScript.Plan p) => p.Form?.Label + ".";
    public static string FormLeadNote(SyntaxGuide g, SyntaxDemoScript.Plan p) =>
        p.Form?.Kind == "THERE_BE" && p.Lead != null ? p.Lead.Eng + "는 해석하지 않아." : null;

    private static string PatternSubject(SyntaxDemoScript.Plan p) => p.Form?.Kind switch
    {
        "IMPERATIVE" => "이 명령문은",
        "SUGGEST" => "이 권유문은",
        "THERE_BE" => "이 There be 구문은",
        _ => "이 문장은",
    };

    /// <summary>성분 이름. 2학년부터 목적어가 둘이면 직접·간접으로 나누고, 3학년부터 '보어'를 '주격 보어'로 나눈다.</summary>
    private static string PatternName(SyntaxGuide g, SyntaxDemoScript.Plan p, SyntaxDemoScript.Chunk c)
    {
        // Uses the same grade rules as Explain2 and Explain3, so the summary and the per-chunk
        // lines name the roles the same way.
        if (g.FromGrade2 && c.Role == "O" && p.Chunks.Count(x => x.Role == "O") == 2)
            return c.Kind == "IO" ? "간접 목적어" : "직접 목적어";
        return g.FromGrade3 && c.Role == "SC" ? "주격 보어" : SyntaxDemoScript.RoleName(c.Role);
    }

    /// <summary>version 2 의 기본 풀이.</summary>
    private static Explain Explain12V2(SyntaxDemoScript.Chunk c, SyntaxDemoScript.Plan p)
    {
        switch (c.Role)
        {
            case "S":
                {
                    var ask = SubjectAsk(p);
                    return new Explain($"문장의 주인공인 '{ask}'에 해당하는 말이니까 주어야.");
                }
            // A be verb without a complement is only explained when IsBePlace holds ("어딘가에 있다"),
            // and otherwise yields null. With a complement it is described as a linking verb.
            case "V" when IsBeVerb(c):
                {
                    // 보어 없이 장소 수식어가 오는 be 문장은 '~에 있다'는 걸 말해 준다.
                    if (p.Find("SC") == null)
                        return IsBePlace(c, p)
                            ? new Explain($"주어인 {SubjectKorGa(p)} 어딘가에 {Was(p)}다는 걸 말해 주는 be동사야.")
                            : null;
                    return new Explain($"주어인 {SubjectKorWa(p)} 뒤의 말을 이어주는 be동사야.");
                }
            // This have/has/had case sits above the general STATE case, so a state verb of
            // possession gets the possession wording instead of the state wording.
            case "V" when p.VKind == "STATE" && IsHaveVerb(c):
                // 가진 것('have'의 뜻)은 '가지고 있다는'이지 '한'이 아니다.
                return new Explain($"주어인 {SubjectKorGa(p)} 무언가를 가지고 있다는 걸 말하니까 동사야.");
            case "V" when p.VKind == "STATE":
                // 상태 동사는 주어의 마음이나 상태를 말한다.
                return new Explain($"주어인 {SubjectKorUi(p)} 마음이나 상태를 말하니까 동사야.");
            case "V":
                // The Korean tense chooses "한" (past, for example "먹었다") or "하는" (anything else).
                return new Explain($"주어인 {SubjectKorGa(p)} {(IsPastKor(c.Kor) ? "한" : "하는")} 동작을 말하니까 동사야.");
            case "SC":
                {
                    var what = ComplementWhat(p.ScKind);
                    return what == null ? null
                        : new Explain($"주어인 {SubjectKorGa(p)} {what} 보충 설명해 주는 말이니까 보어야.");
                }
            // Only for a sentence with one object and no object complement. Two-object and OC
            // sentences are handled at the higher grades or yield null here.
            case "O" when IsSingleObject(p):
                {
                    var v = p.Find("V");
                    string k = v == null ? null : v.Kor;
                    var adnominal = Adnominal(k);
                    return adnominal == null ? null
                        : new Explain($"주어인 {SubjectKorGa(p)} {adnominal} 대상이니까 목적어야.");
                }
            // The printed question word is the chunk's own Ask value, even when it was an adverb
            // kind that let IsPlainModifier accept the chunk.
            case "M" when IsPlainModifier(c, p):
                {
                    var v = p.Find("V");
                    var clause = Clause(v == null ? null : v.Kor);
                    return clause == null ? null
                        : new Explain($"주어인 {SubjectKorGa(p)} {c.Ask} {clause} 덧붙여 주는 말이니까 수식어야.");
                }
            // Reached only when IsPlainModifier failed, which in practice means a be verb. Just
            // the first modifier is explained as the place where the subject is.
            case "M" when IsPlaceAsk(c.Ask) && ReferenceEquals(c, p.Find("M")):
                {
                    // be동사로만 쓰이는 문장의 어디(is/are+어디에)는 있는 곳을 콕 집어 주는 말이다 — 동작 장소가 아니다.
                    var be = p.Find("V");
                    return be == null || !IsBePlace(be, p) ? null
                        : new Explain($"주어인 {SubjectKorGa(p)} 어디에 {Was(p)}는지 덧붙여 주는 말이니까 수식어야.");
                }
            // A time modifier only gets a line in a be-plus-place sentence ("언제 거기에 있는지").
            // Otherwise it is null.
            case "M" when c.Ask == "언제":
                {
                    var be = p.Find("V");
                    return be == null || !IsBePlace(be, p) ? null
                        : new Explain($"주어인 {SubjectKorGa(p)} 언제 거기에 {Was(p)}는지 덧붙여 주는 말이니까 수식어야.");
                }
            default:
                return null;   // 자리를 잡지 못한 말조각은 풀이하지 않는다
        }
    }

    /// <summary>'주어가 누구인가' — 사람이 쓸 자리면 '누가', 물건이 쓸 자리면 '무엇이'.</summary>
    public static string SubjectAsk(SyntaxDemoScript.Plan p) => p.SKind == "THING" ? "무엇이" : "누가";

    /// <summary>be 문장이 장소를 말하는가: 보어 없이 be동사 뒤에 장소를 묻는 수식어가 온다.</summary>
    private static bool IsBePlace(SyntaxDemoScript.Chunk v, SyntaxDemoScript.Plan p) =>
        IsBeVerb(v) && (Clean(v.Eng).ToLowerInvariant() is "is" or "am" or "are" or "was" or "were")
        && p.Find("SC") == null && p.Chunks.Count(x => x.Role == "M") is >= 1 and <= 2
        && IsPlaceAsk(p.Find("M").Ask);

    /// <summary>장소를 묻는 물음말인가('어디에서'·'어디에').</summary>
    private static bool IsPlaceAsk(string ask) => ask is "어디에서" or "어디에";

    /// <summary>be 동사의 뜻 줄기: 과거형이면 '있었', 아니면 '있'.</summary>
    private static string Was(SyntaxDemoScript.Plan p)
    {
        var v = p.Find("V");
        return v != null && Clean(v.Eng).ToLowerInvariant() is "was" or "were" ? "있었" : "있";
    }

    private static bool IsPlainModifier(SyntaxDemoScript.Chunk c, SyntaxDemoScript.Plan p)
    {
        bool only = p.Chunks.Count(x => x.Role == "M") == 1;
        // A modifier qualifies if it asks about place or time, or if it is an adverb (phrase) for
        // which AdverbAskOf finds a question word. There must be exactly one modifier, and the
        // verb must not be a be verb.
        bool askMatches = c.Ask is "어디에서" or "어디에" or "언제"
            || (c.Kind is "ADV" or "ADVP" && SyntaxDemoScript.AdverbAskOf(c.Eng, c.Kor) != null);
        if (!(only && askMatches)) return false;
        var v = p.Find("V");
        return v != null && !IsBeVerb(v);
    }

    /// <summary>목적어가 딱 하나이고 목적격 보어가 없는 문장인가.</summary>
    private static bool IsSingleObject(SyntaxDemoScript.Plan p) =>
        p.Chunks.Count(x => x.Role == "O") == 1 && p.Find("OC") == null;

    /// <summary>과거형으로 끝나는 말인가 — '다' 앞 글자의 받침이 ㅆ이면 과거형이다. '있다'는 과거형이 아니다.</summary>
    public static bool IsPastKor(string verbKor)
    {
        var k = Clean(verbKor ?? "");
        // "있다" is excluded explicitly because its 있 also ends in ㅆ and would otherwise look past.
        if (k.Length < 2 || !k.EndsWith('다') || k.EndsWith("있다")) return false;
        int code = k[^2];
        // Index 20 is the ㅆ final consonant. For example, "먹었다" has 었 before 다 and counts as past,
        // while "먹는다" does not.
        return code is >= 0xAC00 and <= 0xD7A3 && (code - 0xAC00) % 28 == 20;
    }

    private static string PastAdnominal(string v)
    {
        int cut = v.LastIndexOf(' ');
        string pre = cut >= 0 ? v[..(cut + 1)] : "";
        string word = cut < 0 ? v : v[(cut + 1)..];
        // Looks up only the last word, keeping any words before it. For example, "사과를 먹었다" becomes
        // "사과를 먹은".
        if (PastAdnominals.TryGetValue(word, out var rule)) return pre + rule;
        // If the last word is not in the table, "…했다" becomes "…한". Any other past form drops 다
        // and adds 던, for example "놀았다" becomes "놀았던".
        if (word.EndsWith("했다")) return pre + word[..^2] + "한";   // '~했다' → '~한'
        return v[..^1] + "던";   // 사전에 없는 과거형은 '~던'
    }

    /// <summary>동사의 한국말 꼴을 물음말에 잇는 꼴로 바꾼다: '먹었다'→'먹었는지', '볼 것이다'→'볼지', '먹는다'→'먹는지'. 못 푸는 어미는 null.</summary>
    public static string Clause(string verbKor)
    {
        // The checks run in order: past, future, "…지도 모른다", then adnominal plus 지. For example,
        // "먹었다" gives "먹었는지", "볼 것이다" gives "볼지", "올지도 모른다" gives "올지", and "간다" gives "가는지".
        if (IsPastKor(verbKor))
        {
            var past = Clean(verbKor);
            return past[..^1] + "는지";
        }
        var k = Clean(verbKor ?? "");
        var future = FutureStem(k);
        if (future != null) return future + "지";
        if (k.EndsWith("지도 모른다")) return k[..^"도 모른다".Length];
        var adnominal = Adnominal(verbKor);
        return adnominal == null ? null : adnominal + "지";
    }

    /// <summary>동사의 한국말 꼴을 수식 꼴로 바꾼다: '먹었다'→'먹은', '볼 것이다'→'볼', '먹는다'→'먹는', '간다'→'가는'.
    /// 못 푸는 어미는 null — 엉뚱한 수식 꼴을 내는 것보다 풀이를 뺀다.</summary>
    public static string Adnominal(string verbKor)
    {
        var k = Clean(verbKor ?? "");
        // Past is checked first, because a past form like "먹었다" must take the table or 던 route
        // instead of the plain-ending rules below.
        if (IsPastKor(k)) return PastAdnominal(k);
        var future = FutureStem(k);
        if (future != null) return future;
        if (k.EndsWith("는다")) return k[..^2] + "는";          // '먹는다' → '먹는'
        // 있다 and 없다 take 는 directly, so "있다" becomes "있는". Endings such as "크다" reach the final
        // null.
        if (k.EndsWith("있다") || k.EndsWith("없다")) return k[..^1] + "는";    // '있다' → '있는'
        if (k.Length >= 2 && k.EndsWith('다'))
        {
            int code = k[^2];
            // Index 4 is the ㄴ final consonant. Subtracting 4 removes it, so "간다" becomes 가 plus
            // 는, giving "가는".
            if (code is >= 0xAC00 and <= 0xD7A3 && (code - 0xAC00) % 28 == 4)
                return k[..^2] + (char)(code - 4) + "는";   // 받침 ㄴ('간다') → '가는'
        }
        return null;
    }

    public static string KorHead(SyntaxDemoScript.Chunk c)
    {
        // A noun-clause object gets a topic particle added. Other subjects and objects appear
        // bare, a be verb appears in English, and every remaining role gets 은/는 chosen by its
        // final consonant.
        if (c.Role == "O" && c.Kind == "NCL") return Clean(c.Kor) + KorNeun(c);   // 명사절 목적어는 은/는을 붙인다
        return c.Role is "S" or "O" ? Clean(c.Kor)
            : c.Role == "V" && IsBeVerb(c) ? SyntaxDemoScript.WithEngNeun(Clean(c.Eng))   // be동사는 영어 그대로
              : Clean(c.Kor) + KorNeun(c);
    }

    private static string SubjectKorGa(SyntaxDemoScript.Plan p)
    {
        var s = p.Find("S");
        // 비인칭 It의 주격은 'It이'다.
        if (s != null && IsImpersonalIt(s)) return "It이";
        // With no subject it prints the generic "주어가". The pronouns 나, 너 and 저 take their special
        // subject forms (내가, 네가, 제가), and other words go through WithGa.
        return s == null ? "주어가"
            : SyntaxDemoScript.StripParticle(s.Kor) switch
            {
                "나" => "내가",
                "너" => "네가",
                "저" => "제가",
                var w => SyntaxDemoScript.WithGa(w)
            };
    }

    /// <summary>소유격 '주어의'.</summary>
    private static string SubjectKorUi(SyntaxDemoScript.Plan p)
    {
        var s = p.Find("S");
        // Same order as SubjectKorGa: impersonal It first, then missing subject, then the Korean
        // subject with its particle stripped plus 의.
        return s != null && IsImpersonalIt(s) ? "It의" : s == null ? "주어의" : SyntaxDemoScript.StripParticle(s.Kor) + "의";
    }

    private static bool IsHaveVerb(SyntaxDemoScript.Chunk c) =>
        Clean(c.Eng).Split(' ', StringSplitOptions.RemoveEmptyEntries) is { Length: > 0 } w
        && w[^1].ToLowerInvariant() is "have" or "has" or "had";

    private static string SubjectKorWa(SyntaxDemoScript.Plan p)
    {
        var s = p.Find("S");
        if (s != null && IsImpersonalIt(s)) return "It과";
        // Uses 과 for It, "주어와" when there is no subject, and otherwise WithWa on the stripped
        // Korean subject.
        return s == null ? "주어와" : SyntaxDemoScript.WithWa(SyntaxDemoScript.StripParticle(s.Kor));
    }

    // ───────── 반응 해석 ─────────

    public static string SayEng(SyntaxDemoScript.Chunk c) => Clean(c.Eng);
    public static string SayKor(SyntaxDemoScript.Chunk c) => Clean(c.Kor);

    /// <summary>맺는 줄 ─ 구조를 한 줄로.</summary>
    public static string Pattern(SyntaxGuide g, SyntaxDemoScript.Plan p)
    {
        _ = g.Band;
        string subject = PatternSubject(p);   // '이 문장은'/'이 명령문은'/'이 권유문은'/'이 There be 구문은'.
        // Modifiers are left out because they are not sentence elements. The role names are joined
        // with ", ", and WithRo picks the particle from the last name only.
        string details = string.Join(", ",
            p.Chunks.Where(c => c.Role != "M")
                    .Select(c => PatternName(g, p, c)));
        return $"정리하면, {subject} {WithRo(details)} 이루어진 {SyntaxDemoScript.PatternOf(p)}형식 문장이야.";
    }

    /// <summary>수식어가 있으면 덧붙여 설명한다.</summary>
    public static string ModifierNote(SyntaxGuide g, SyntaxDemoScript.Plan p)
    {
        // Returns null when the sentence has no modifier, so the note is only shown when there is
        // one.
        if (p.Find("M") == null) return null;
        _ = g.Band;
        return "수식어는 문장의 성분에 포함되지 않아.";
    }

    /// <summary>맺는 줄 머리(Ex. '그래서').</summary>
    public static string ConcludeLead(SyntaxGuide g, SyntaxDemoScript.Chunk c, SyntaxDemoScript.Plan p) =>
        (g.Band, c) switch { _ => "그래서" };

    public static string ConcludeHead(SyntaxGuide g, SyntaxDemoScript.Chunk c, SyntaxDemoScript.Plan p,
                                      int version = 1)
    {
        // Version 1 always heads with the English words plus 은/는. From version 2, grade 2 and up
        // keeps English only for verbs VerbLine2 can explain, be verbs and an impersonal It, and
        // uses KorHead for everything else.
        return version >= 2
            ? (g.FromGrade2 && (EngHeadVerb(c, p) || (c.Role == "S" && IsImpersonalIt(c)))
                ? SyntaxDemoScript.WithEngNeun(Clean(c.Eng)) : KorHead(c))
            : SyntaxDemoScript.WithEngNeun(Clean(c.Eng));
    }

    public static string ConcludeTail(SyntaxGuide g, SyntaxDemoScript.Chunk c, SyntaxDemoScript.Plan p) =>
        (g.Band, c) switch { _ => PatternName(g, p, c) + "." };

    // ────────────────────── 1·2학년 표현 ──────────────────────

    private static Explain Explain12(SyntaxDemoScript.Chunk c, SyntaxDemoScript.Plan p)
    {
        // The version-1 wording refers to the subject by its English form. Objects, object
        // complements and modifiers get no line here, only a null.
        switch (c.Role)
        {
            case "S":
                return new Explain($"{Quoted(c)} '누가'에 해당하는 말이니까 주어야.");

            case "V" when IsBeVerb(c):
                {
                    // A be verb is explained only when the complement is a person or a thing. A
                    // STATE complement makes the verb line null.
                    var what = NounComplementWhat(p.ScKind);
                    return what == null ? null
                        : new Explain($"{QuotedEng(c)} 주어인 {SubjectGa(p)} {what} 이어주는 말로 동사야.");
                }
            case "V":
                return new Explain($"{Quoted(c)}{KorNeun(c)} 주어인 {SubjectGa(p)} 무엇을 하는지 말하는 말이니까 동사야.");

            case "SC":
                {
                    var what = ComplementWhat(p.ScKind);
                    return what == null ? null
                        : new Explain($"{Quoted(c)}{KorNeun(c)} 주어인 {SubjectGa(p)} {what} 보충 설명해 주는 말이니까 보어야.");
                }
            default:
                return null;
        }
    }

    /// <summary>be동사(am/is/are/was/were 등)인가.</summary>
    public static bool IsBeVerb(SyntaxDemoScript.Chunk c) => SyntaxChunkKind.IsBeVerb(c.Eng);

    /// <summary>보어가 사람·물건일 때만 '어떤 사람인지를'·'무엇인지를'을 낸다 — 그 밖은 null.</summary>
    private static string NounComplementWhat(string scKind) =>
        (scKind ?? "").Trim() is "PERSON" or "THING" ? ComplementWhat(scKind) : null;

    private static string Quoted(SyntaxDemoScript.Chunk c) => "'" + Clean(c.Kor) + "'";
    /// <summary>
    /// Chooses 은 or 는 after the quoted English by whether the English word ends closed, as judged
    /// by EngEndsClosed.
    /// </summary>
    private static string QuotedEng(SyntaxDemoScript.Chunk c) => "'" + Clean(c.Eng) + "'" + (SyntaxDemoScript.EngEndsClosed(c.Eng) ? "은" : "는");

    public static string ComplementWhat(string scKind) => (scKind ?? "").Trim() switch
    {
        "PERSON" => "어떤 사람인지를",
        "THING" => "무엇인지를",
        "STATE" => "어떤지를",
        _ => null
    };

    private static string KorNeun(SyntaxDemoScript.Chunk c) =>
        SyntaxDemoScript.KorEndsClosed(Clean(c.Kor)) ? "은" : "는";   // 받침에 따라 은·는

    private static string SubjectGa(SyntaxDemoScript.Plan p)
    {
        var s = p.Find("S");
        // Unlike SubjectKorGa, this uses the subject's English text with an English-aware 이/가.
        return s == null ? "주어가" : SyntaxDemoScript.WithEngGa(Clean(s.Eng));
    }

    // ────────────────────── 안내 줄: 긴 소절(1·2학년) ──────────────────────

    private static string AskLong(int band, SyntaxDemoScript.Chunk c, SyntaxDemoScript.Plan p) => AskLong12(c, p);
    /// <summary>
    /// The band argument is not consulted, so every band gets the grade-1/2 ask and tell texts.
    /// </summary>
    private static string TellLong(int band, SyntaxDemoScript.Chunk c, SyntaxDemoScript.Plan p) => TellLong12(c, p);
    private static string AskShort(int band, SyntaxDemoScript.Chunk c, SyntaxDemoScript.Plan p) => AskShort12(c, p);
    private static string TellShort(int band, SyntaxDemoScript.Chunk c, SyntaxDemoScript.Plan p) => TellShort12(c, p);

// ── 1·2학년 ──

    private static string AskLong12(SyntaxDemoScript.Chunk c, SyntaxDemoScript.Plan p)
    {
        // The default branch covers modifiers and any other role, and prints the chunk's Ask value
        // as the question.
        switch (c.Role)
        {
            case "S":
                return "이 문장에서 주어는 무엇일까? 주어는 문장의 주인공이야. 이 내용은 누구에 대한 이야기일까? 잘 생각해 봐.";

            case "V":
                return $"이번에는 동사를 찾아보자. {KorOf(p, "S")} 무엇을 하지? 하는 일을 나타내는 말을 찾아 봐.";

            case "O":
                return $"다음은 목적어. {KorOf(p, "V")}, 무엇을? \"무엇을\"에 해당하는 말을 찾아 봐.";

            case "SC":
                return $"다음은 보어. {KorOf(p, "S")} 어떠하다, 무엇이다를 채워 주는 말을 찾아 봐.";

            case "OC":
                return $"다음은 목적격 보어. {KorOf(p, "O")} 어떠하다, 무엇이다를 채워 주는 말을 찾아 봐.";

            default:
                return $"마지막으로 수식어. {c.Ask}인지 덧붙이는 말이 있을까? 빼도 문장이 되는 말이야.";
        }
    }

    private static string TellLong12(SyntaxDemoScript.Chunk c, SyntaxDemoScript.Plan p)
    {
        string eng = Clean(c.Eng), kor = Clean(c.Kor);
        switch (c.Role)
        {
            case "S":
                // Strips the particle from the Korean subject to name the topic, then ends with
                // the English and Korean subject.
                return $"맞아. 이 문장은 {eng}, {SyntaxDemoScript.StripParticle(c.Kor)}에 대한 이야기야. {SyntaxDemoScript.WithGa(SyntaxDemoScript.StripParticle(c.Kor))} 무엇을 한다는 이야기니까, 주어는 {eng}, {kor}";
            case "V":
                return $"맞아. {KorOf(p, "S")} {kor}. 하는 일을 나타내는 말이니까, 동사는 {eng}, {kor}";
            case "O":
                return $"맞아. {KorOf(p, "V")}, {kor}. 그러니까 목적어는 {eng}, {kor}";
            case "SC":
                return $"맞아. {KorOf(p, "S")} {kor}. 주어를 채워 주는 말이니까, 보어는 {eng}, {kor}";
            case "OC":
                return $"맞아. {KorOf(p, "O")} {kor}. 목적어를 채워 주는 말이니까, 목적격 보어는 {eng}, {kor}";
            default: // 수식어
                // The Ask value is printed with "를" attached as it stands, whatever its final
                // consonant.
                return $"맞아. {kor}. {c.Ask}를 덧붙이는 말이고 빼도 문장이 서니까, 수식어는 {eng}, {kor}";
        }
    }

    /// <summary>
    /// Short form: for example, "주어는?" for a subject. The matching short answer is "English,
    /// Korean".
    /// </summary>
    private static string AskShort12(SyntaxDemoScript.Chunk c, SyntaxDemoScript.Plan p) => SyntaxDemoScript.RoleName(c.Role) + "는?";
    private static string TellShort12(SyntaxDemoScript.Chunk c, SyntaxDemoScript.Plan p) => Clean(c.Eng) + ", " + Clean(c.Kor);

    /// <summary>그 성분의 한국말(없으면 빈 글).</summary>
    private static string KorOf(SyntaxDemoScript.Plan p, string role) => Clean(p.Find(role)?.Kor ?? "");

    /// <summary>
    /// Case-insensitive, so "Can" and "can" find the same meaning. It is used only by the MODAL
    /// branch of VerbLine2.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> ModalMeanings = // the sense of each modal auxiliary
        new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["can"] = "할 수 있는", ["could"] = "할 수 있는", ["must"] = "해야 하는",
        ["may"] = "할지도 모르는", ["might"] = "할지도 모르는", ["should"] = "하는 게 좋은"
    };

    /// <summary>명령형 동사의 인용 꼴('봐라' → '보라').</summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> ImperativeQuotes = new()
    {
        ["와라"]= "오라", ["가져와라"]= "가져오라", ["받아라"]= "받으라", ["감아라"]= "감으라", ["닫아라"]= "닫으라",
        ["해라"]= "하라", ["두어라"]= "두라", ["펴라"]= "펴라", ["골라라"]= "고르라", ["밀어라"]= "밀라",
        ["놓아라"]= "놓으라", ["앉아라"]= "앉으라", ["서라"]= "서라", ["머물러라"]= "머무르라", ["기다려라"]= "기다리라",
        ["씻어라"]= "씻으라", ["가라"]= "가라", ["봐라"]= "보라"
    };

    /// <summary>
    /// Exact past-to-adnominal pairs, used before the "했다" and 던 rules. They cover irregular stems
    /// such as "팔았다" to "판" and "열었다" to "연" that those rules would get wrong.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> PastAdnominals = new()
    {
        ["봤다"] = "본", ["떴다"] = "뜬", ["떨어뜨렸다"] = "떨어뜨린", ["마셨다"] = "마신",
        ["먹었다"] = "먹은", ["불렀다"] = "부른", ["팔았다"] = "판", ["씻었다"] = "씻은",
        ["만들었다"] = "만든", ["잤다"] = "잔", ["샀다"] = "산", ["썼다"] = "쓴", ["읽었다"] = "읽은",
        ["찼다"] = "찬", ["쳤다"] = "친", ["열었다"] = "연", ["닫았다"] = "닫은", ["찾았다"] = "찾은",
        ["잡았다"] = "잡은", ["받았다"] = "받은", ["보냈다"] = "보낸", ["줬다"] = "준", ["가졌다"] = "가진",
        ["입었다"] = "입은", ["그렸다"] = "그린", ["배웠다"] = "배운", ["도왔다"] = "도운",
        ["좋아했다"] = "좋아한", ["끝냈다"] = "끝낸", ["멈추었다"] = "멈춘", ["멈췄다"] = "멈춘",
        ["지었다"] = "지은", ["뽑았다"] = "뽑은", ["두었다"] = "둔", ["잘랐다"] = "자른", ["남겼다"] = "남긴"
    };

    /// <summary>풀이 한 줄.</summary>
    public sealed record Explain(string Text);
}
