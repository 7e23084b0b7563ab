/*
 * Builds the Korean teacher lines for the sentence-structure reading lessons: a question and an
 * answer for each chunk of a parsed sentence, an optional explanation of the chunk's role, and
 * closing lines that name the sentence form and pattern. Every public method reads a
 * ReadingSyntaxGuide, which supplies the grade band, and a ReadingSyntaxScript.Plan holding the
 * sentence's chunks with their role, kind, English and Korean text. Explanations run through a
 * fallback chain: Explain3 hands cases it does not cover to Explain2, Explain2 hands its leftovers
 * to Explain12V2, and a null result means no explanation line for that chunk. Most wording is
 * built by reshaping the Korean verb text with Hangul syllable arithmetic and small lookup tables.
 */
namespace Selmelin.Learning.Reading.Services;

/// <summary>
/// 구문배열 학습 패턴의 단락별 한국어 대사
/// </summary>
public static class ReadingSyntaxGuideLines
{
    /// <summary>
    /// Appended to every purpose-to explanation in PurposeToLine, so the text begins with a space
    /// to follow the sentence before it.
    /// </summary>
    private const string PurposeToNote = " 이렇게 to 뒤에 동사가 온 것을 to부정사라고 하는데," +
                                         " '~하기 위해'라고 목적을 말하는 to부정사를 목적의 to라고 해.";

    /// <summary>
    /// Ask value for a modifier that describes a noun. IsPlainModifier skips it when the ask comes
    /// from the book, and the long paragraphs use noun-describing wording for it instead of an
    /// AskIs question.
    /// </summary>
    private const string NounAsk = "어떤";

    /// <summary>
    /// Picks the long or short question depending on whether the guide treats this role as long.
    /// Tell below makes the same choice, so a chunk's question and its answer always come in
    /// matching lengths.
    /// </summary>
    public static string Ask(ReadingSyntaxGuide g, ReadingSyntaxScript.Chunk c, ReadingSyntaxScript.Plan p)
    {
        return g.IsLong(c.Role) ? AskLong(g.Band, c, p) : AskShort(g.Band, c, p);
    }

    public static string Tell(ReadingSyntaxGuide g, ReadingSyntaxScript.Chunk c, ReadingSyntaxScript.Plan p)
    {
        return g.IsLong(c.Role) ? TellLong(g.Band, c, p) : TellShort(g.Band, c, p);
    }

    public static string Opening(ReadingSyntaxGuide g, ReadingSyntaxScript.Plan p)
    {
        _ = g.Band;
        return "다음 문장의 구문을 알아보자.";
    }

    /// <summary>
    /// Version 1 always uses Explain12. From version 2 the grade decides the entry point: grade 3
    /// and up starts at Explain3, grade 2 at Explain2, lower grades at Explain12V2. A null result
    /// means the chunk gets no explanation line.
    /// </summary>
    public static Explain ExplainOf(ReadingSyntaxGuide g, ReadingSyntaxScript.Chunk c,
                                    ReadingSyntaxScript.Plan p, int version = 1)
    {
        _ = g.Band;
        if (version >= 2)
        {
            if (g.FromGrade3)
                return Explain3(c, p);
            return g.FromGrade2 ? Explain2(c, p) : Explain12V2(c, p);
        }
        return Explain12(c, p);
    }

    /// <summary>
    /// Grade-3 explanations add terms such as noun clause, subject complement, comparative,
    /// superlative, purpose to-infinitive and adverb clause on top of the grade-2 wording. Any case
    /// left unhandled falls through to Explain2 at the end.
    /// </summary>
    private static Explain? Explain3(ReadingSyntaxScript.Chunk c, ReadingSyntaxScript.Plan p)
    {
        var v = p.Find("V");
        switch (c.Role)
        {
            case "O":
                // A that-clause object. With two objects it reuses the grade-2 indirect/direct
                // wording and adds a note. Otherwise it needs an adnominal form of the verb; if
                // none can be made, no line is produced.
                if (c.Kind == "NCL")
                {
                    int oCount = p.Chunks.Count(x => x.Role == "O");
                    if (oCount == 2)
                    {
                        var prev = Explain2(c, p);
                        return prev is null ? null : new Explain(prev.Text + " that절이 직접 목적어 자리에 온 명사절이야.");
                    }
                    if (v is not null && Adnominal(v.Kor) is { } thatNec)
                        return new Explain(
                            "주어인 " + SubjectKorGa(p) + " " + thatNec + " 내용이니까 목적어야." +
                            " 이렇게 that 뒤에 주어와 동사가 있는 절이 목적어 자리에 오면 명사절이라고 해.");
                    return null;
                }
                // An object followed by an object complement, when the sentence has exactly one
                // object, is described as the thing the subject's action is aimed at.
                if (p.Find("OC") is not null && p.Chunks.Count(x => x.Role == "O") == 1)
                {
                    if (v is not null && Adnominal(v.Kor) is { } nec)
                        return new Explain("주어인 " + SubjectKorGa(p) + " " + nec + " 대상이니까 목적어야.");
                    return null;
                }
                break;

            case "OC":
                return ObjectComplementLine(c, p);

            case "SC":
                // Comparative and superlative complements are recognised only by their Korean
                // starting with "더 " or "가장 ". Both need a known ScKind, or there is no line.
                if (IsComparative(c))
                {
                    var asks = ComplementWhat(p.ScKind);
                    return asks is null ? null
                        : new Explain("비교급이고, 주어인 " + SubjectKorGa(p) + " " + asks
                                               + " 보충 설명해 주는 말이니까 주격 보어야.");
                }
                if (IsSuperlative(c))
                {
                    var asks = ComplementWhat(p.ScKind);
                    return asks is null ? null
                        : new Explain("최상급이고, 주어인 " + SubjectKorGa(p) + " " + asks
                                               + " 보충 설명해 주는 말이니까 주격 보어야.");
                }
                // Other complements take the grade-2 line and rename "보어" to "주격 보어". This only
                // happens when that line contains the exact phrase "말이니까 보어야.", which the SC lines
                // of Explain2 and Explain12V2 do.
                var grade3Sc = Explain2(c, p);
                return grade3Sc is null ? null
                    : new Explain(grade3Sc.Text.Replace("말이니까 보어야.", "말이니까 주격 보어야."));

            case "M":
                if (c.Kind == "TOV")
                    return PurposeToLine(c, p);
                if (c.Kind == "ADVCL")
                    return AdverbClauseLine(c, p);
                // A modifier whose Korean ends in "보다" next to a comparative complement is the
                // thing being compared against, for example "주어인 그가 무엇보다 더 큰지".
                var grade3Sc2 = p.Find("SC");
                if (grade3Sc2 is not null && IsComparative(grade3Sc2) &&
                    Clean(c.Kor).EndsWith("보다"))
                {
                    return new Explain("주어인 " + SubjectKorGa(p) + " 무엇보다 " + AdjStem(grade3Sc2, p)
                                               + "지 덧붙여 주는 말이니까 수식어야.");
                }
                var grade3Sc3 = p.Find("SC");
                // Next to a superlative complement, a prepositional modifier ending in "중에서" is
                // asked as "무엇 중에서"; any other ending is asked as "어디에서".
                if (grade3Sc3 is not null && IsSuperlative(grade3Sc3) && c.Kind == "PREP")
                {
                    var place = Clean(c.Kor).EndsWith("중에서") ? "무엇 중에서" : "어디에서";
                    return new Explain("주어인 " + SubjectKorGa(p) + " " + place + " "
                                               + AdjStem(grade3Sc3, p) + "지 덧붙여 주는 말이니까 수식어야.");
                }
                // Only applies in units whose title contains the fourth-to-third pattern marker. A
                // prepositional phrase there is the former indirect object moved behind its
                // preposition.
                if (p.UnitTitle.Contains("4형식 → 3형식", StringComparison.Ordinal) && c.Kind == "PREP" && v is not null)
                {
                    var clause = Clause(v.Kor);
                    if (clause is not null)
                    {
                        var kor3 = Clean(c.Kor);
                        // "에게" maps to "누구에게" and "위해" to "누구를 위해". Any other ending falls back to
                        // the grade-2 line.
                        var ask3 = kor3.EndsWith("에게") ? "누구에게" : kor3.EndsWith("위해") ? "누구를 위해" : null;
                        return ask3 is null ? Explain2(c, p)
                            : new Explain("주어인 " + SubjectKorGa(p) + " " + ask3 + " " + clause + " 덧붙여 주는 말이니까 수식어야."
                                        + " 4형식에서 간접 목적어였던 말이 " + FirstWord(c) + "와 함께 뒤로 가면 수식어가 돼.");
                    }
                }
                break;
        }

        // Reached by every role and branch above that breaks out of the switch.
        return Explain2(c, p);
    }

    /// <summary>
    /// Builds the object-complement line from the object's Korean and the verb's question form.
    /// With no object, no verb or no question form, there is no line.
    /// </summary>
    private static Explain? ObjectComplementLine(ReadingSyntaxScript.Chunk c,
                                                 ReadingSyntaxScript.Plan p)
    {
        var o = p.Find("O");
        var v = p.Find("V");
        if (o is null || v is null || Clause(v.Kor) is not { } clause) return null;
        var kor = Clean(c.Kor);
        // The question word depends on ScKind and on the complement's Korean ending. For example,
        // THING with "회장으로" ends in "로" and gives "무엇으로". An unknown or missing ScKind gives null.
        var ask = (p.ScKind ?? "").Trim() switch
        {
            "PERSON" when kor.EndsWith("라고") => "어떤 사람이라고",
            "PERSON" when kor.EndsWith("로") => "누구로",
            "PERSON" => "어떻게",
            "THING" when kor.EndsWith("라고") => "무엇이라고",
            "THING" when kor.EndsWith("로") => "무엇으로",
            "THING" => "어떻게",
            "STATE" => "어떻게",
            _ => null
        };
        return ask is null ? null
            : new Explain("목적어인 " + Clean(o.Kor) + " " + ask + " " + clause
                                   + "를 보충 설명해 주는 말이니까 목적격 보어야.");
    }

    /// <summary>
    /// Both checks read only the Korean text, so the leading word must be followed by a space. "더큰"
    /// does not count.
    /// </summary>
    private static bool IsComparative(ReadingSyntaxScript.Chunk sc)
        => sc.Role == "SC" && Clean(sc.Kor).StartsWith("더 ", StringComparison.Ordinal);

    private static bool IsSuperlative(ReadingSyntaxScript.Chunk sc)
        => sc.Role == "SC" && Clean(sc.Kor).StartsWith("가장 ", StringComparison.Ordinal);

    /// <summary>
    /// For PERSON or THING complements of three or more words, the last word (the noun) is dropped
    /// to keep the adjective part. For example, "더 빠른 선수" becomes "더 빠른". Shorter complements and
    /// other kinds keep every word, rejoined with single spaces.
    /// </summary>
    private static string AdjStem(ReadingSyntaxScript.Chunk sc, ReadingSyntaxScript.Plan p)
    {
        var toks = Clean(sc.Kor).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var kind = (p.ScKind ?? "").Trim();
        bool hasPrefix = kind == "PERSON" || kind == "THING";
        return hasPrefix && toks.Length >= 3
            ? string.Join(" ", toks[..^1])
            : string.Join(" ", toks);
    }

    /// <summary>
    /// A to-infinitive that opens the sentence gets a fixed line, because no question can be built
    /// around a verb that comes after it. Otherwise the verb must yield a clause form, or there is
    /// no line.
    /// </summary>
    private static Explain? PurposeToLine(ReadingSyntaxScript.Chunk c, ReadingSyntaxScript.Plan p)
    {
        if (ReferenceEquals(c, p.Chunks[0]))
            return new Explain("목적을 말해 주는 to부정사로 수식어야."
                                        + PurposeToNote);
        var v = p.Find("V");
        if (v is null || Clause(v.Kor) is not { } clause) return null;
        var kor = Clean(c.Kor).EndsWith("도록") ? "무엇을 하도록" : "무엇을 하기 위해";
        return new Explain("주어인 " + SubjectKorGa(p) + " " + kor + " " + clause + " 덧붙여 주는 말이니까 수식어야." + PurposeToNote);
    }

    /// <summary>
    /// Splits adverb clauses by their first English word. Concession words describe the opposite
    /// circumstance through the adnominal verb form. Time, reason and condition words become 언제, 왜
    /// and 어떤 경우에. Any other conjunction yields no line.
    /// </summary>
    private static Explain? AdverbClauseLine(ReadingSyntaxScript.Chunk c, ReadingSyntaxScript.Plan p)
    {
        var v = p.Find("V");
        if (v is null) return null;
        var first = FirstWord(c);
        string? head;
        if (first.ToLowerInvariant() is "though" or "although")
        {
            var need = Adnominal(v.Kor);
            if (need is null) return null;
            head = "주어인 " + SubjectKorGa(p) + " " + need + " 것과 반대되는 사정을 덧붙여 주는 말이니까 수식어야.";
        }
        else
        {
            string? ask = first.ToLowerInvariant() switch
            {
                "when" or "before" or "after" or "while" or "until" => "언제",
                "because" => "왜",
                "if" => "어떤 경우에",
                _ => null
            };
            if (ask is null) return null;
            if (Clause(v.Kor) is not { } clause) return null;
            head = "주어인 " + SubjectKorGa(p) + " " + ask + " " + clause + " 덧붙여 주는 말이니까 수식어야.";
        }

        // The closing note repeats the conjunction as written in the English chunk, with its
        // original capitalisation.
        return new Explain(head
                                    + " 이렇게 " + first
                                    + " 뒤에 주어와 동사가 있는 절을 부사절이라고 해.");
    }

    /// <summary>
    /// Grade-2 explanations: impersonal It, verb forms, indirect and direct objects, It-complements
    /// and fronted or subjectless modifiers. Roles that break out of the switch continue to
    /// Explain12V2. Some subjectless cases return null instead.
    /// </summary>
    private static Explain? Explain2(ReadingSyntaxScript.Chunk c, ReadingSyntaxScript.Plan p)
    {
        var noS = p.Find("S") == null;

        switch (c.Role)
        {
            case "S":
                if (IsImpersonalIt(c))
                    return new Explain(WithEul(ItTopic(p)) + " 말할 때 쓰는 비인칭 주어야.");
                break;
            case "V":
                if (VerbLine2(c, p) is { } impersonal)
                    return new Explain(impersonal);
                return Explain12V2(c, p);
            case "O":
                // With two objects, the chunk kind IO picks "누구에게" and "간접"; any other kind picks
                // "무엇을" and "직접". Without a subject or a clause form of the verb there is no line.
                if (p.Chunks.Count(x => x.Role == "O") == 2)
                {
                    if (noS) return null;
                    var what = Clause(p.Find("V")?.Kor);
                    if (what is null) return null;
                    var io = c.Kind == "IO";
                    return new Explain("주어인 " + SubjectKorGa(p) + " "
                                               + (io ? "누구에게" : "무엇을") + " " + what
                                               + " 말하니까 " + (io ? "간접" : "직접") + " 목적어야.");
                }
                // With a subject present, a single object goes on to Explain12V2. Without a
                // subject, it gets no line.
                if (!noS)
                    break;
                return null;

            case "SC":
                var sub = p.Find("S");
                if (sub is not null && IsImpersonalIt(sub))
                    return new Explain(ItComplementWhat(p) + " 설명해 주는 말이니까 보어야.");
                if (!noS) break;
                return null;

            // A modifier that opens the sentence is described by what it tells (time or place) and
            // by its grammatical kind. Any other ask or kind gives null.
            case "M" when ReferenceEquals(c, p.Chunks[0]):
                string? ask = c.Ask switch { "언제" => "시간을", "어디에" or "어디에서" or "어디로" => "장소를", _ => null };
                string? kind = c.Kind switch { "ADV" => "부사로", "PREP" => "전치사구로", "ADVP" => "부사구로", _ => null };
                if (ask is null || kind is null) return null;
                return new Explain(ask + " 말해 주는 " + kind + " 수식어야.");

            // Subjectless sentences, such as commands, explain only a lone place or time modifier.
            // The line uses the quoted imperative from Quote, for example "어디에 앉으라는 건지".
            case "M" when noS:
                var oneM = p.Chunks.Count(x => x.Role == "M") == 1;
                // The "is" pattern with "or" applies to c.Ask as a whole, so this reads: exactly
                // one modifier and an ask that is one of the four place or time words.
                oneM = oneM && c.Ask is "어디에" or "어디에서" or "어디로" or "언제";
                if (!oneM)
                    return null;
                if (Quote(p.Find("V")?.Kor) is not { } q) return null;
                return new Explain(c.Ask + " " + q + "는 건지 덧붙여 주는 말이니까 수식어야.");
        }

        return Explain12V2(c, p);
    }

    /// <summary>
    /// Returns a grade-2 verb line, or null when the verb form is not one it recognises. The checks
    /// run in a fixed order: There-be, BASE, be verb, then the chunk kind. A be verb is therefore
    /// always just "be동사야." before tense is looked at.
    /// </summary>
    private static string? VerbLine2(ReadingSyntaxScript.Chunk c, ReadingSyntaxScript.Plan p)
    {
        var kor = Clean(c.Kor);
        if (p.Form?.Kind == "THERE_BE")
            return "'" + kor + "'라는 동사야.";
        if (c.Kind == "BASE")
            return EndsWithBe(c) ? "be동사야." : "'" + kor + "'라는 동사야.";
        if (IsBeVerb(c)) return "be동사야.";
        var subj = SubjectKorGa(p);
        switch (c.Kind)
        {
            case "PRES_PROG":
                return "현재진행형이고, 주어인 " + subj + " 지금 하고 있는 동작을 말하니까 동사야.";
            case "PAST_PROG":
                return "과거진행형이고, 주어인 " + subj + " 과거에 하고 있던 동작을 말하니까 동사야.";
            case "FUT":
                if (EndsWithBe(c)) return "미래형이고, be동사야.";
                var stem = FutureStem(kor);
                // FUT needs Korean ending in " 것이다". For example, "먹을 것이다" gives "앞으로 먹을 거라는".
                // Without that ending there is no line.
                return stem is null ? null : $"미래형이고, 주어인 {subj} 앞으로 {stem} 거라는 동작을 말하니까 동사야.";
            case "MODAL":
                var modal = FirstWord(c);
                var head = "조동사 " + modal + ModalGa(modal) + " 붙은 형태이고,";
                if (EndsWithBe(c)) return head + " be동사야.";
                // Modals missing from ModalMeanings give null rather than a line with no meaning.
                return !ModalMeanings.TryGetValue(modal, out var meaning) ? null
                    : $"{head} 주어인 {subj} {meaning} 동작을 말하니까 동사야.";
            default:
                // Any other kind is treated as a sense verb only when SenseHow knows the last
                // English word and the sentence has a subject complement.
                var how = SenseHow(c);
                return how is null || p.Find("SC") is null ? null : $"감각동사이고, 주어인 {subj} {how} 말하니까 동사야.";
        }
    }

    /// <summary>
    /// Only "can" takes "이". Every other modal takes "가".
    /// </summary>
    private static string ModalGa(string modal)
        => modal.ToLowerInvariant() == "can" ? "이" : "가";

    /// <summary>
    /// Uses the last English word to choose the sense and the Korean tense to choose past or
    /// present wording. For example, "looked" with "보였다" is past, which gives "어떻게 보였는지".
    /// </summary>
    private static string? SenseHow(ReadingSyntaxScript.Chunk c)
    {
        var eng = Clean(c.Eng).Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()
                            ?.ToLowerInvariant() ?? "";
        var past = IsPastKor(c.Kor);
        string? result = eng switch
        {
            "look" or "looks" or "looked" => past ? "어떻게 보였는지" : "어떻게 보이는지",
            "sound" or "sounds" or "sounded" => past ? "어떻게 들렸는지" : "어떻게 들리는지",
            "smell" or "smells" or "smelled" => past ? "어떤 냄새가 났는지" : "어떤 냄새가 나는지",
            "taste" or "tastes" or "tasted" => past ? "어떤 맛이 났는지" : "어떤 맛이 나는지",
            "feel" or "felt" or "feels" => past ? "어떻게 느껴졌는지" : "어떻게 느껴지는지",
            _ => null
        };
        return result;
    }

    /// <summary>
    /// True for be verbs and for verbs VerbLine2 can describe. ConcludeHead uses this to decide
    /// whether to name the verb in English.
    /// </summary>
    private static bool EngHeadVerb(ReadingSyntaxScript.Chunk c, ReadingSyntaxScript.Plan p)
    {
        return c.Role == "V" && (IsBeVerb(c) || VerbLine2(c, p) is not null);
    }

    /// <summary>
    /// An impersonal It is marked by its Korean being the fixed text "해석 안 함", not by the English
    /// alone.
    /// </summary>
    private static bool IsImpersonalIt(ReadingSyntaxScript.Chunk c)
        => Clean(c.Eng).Equals("It", StringComparison.OrdinalIgnoreCase) && Clean(c.Kor) == "해석 안 함";

    /// <summary>
    /// Classifies the It-complement by its English words, in order: time, weekday, date, season,
    /// and weather as the default. A date needs both a month name and a word starting with a digit.
    /// For example, "May 5" is a date, while "May" alone falls to weather.
    /// </summary>
    private static string ItTopic(ReadingSyntaxScript.Plan p)
    {
        var comp = Clean(p.Find("SC")?.Eng ?? "").ToLowerInvariant();
        var words = comp.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (comp.Contains("o'clock") || words.Any(w => w is "noon" or "midnight" or "time"))
            return "시간";
        if (words.Any(w => w is "monday" or "friday" or "sunday" or "tuesday" or "wednesday"
                          or "thursday" or "saturday"))
            return "요일";
        if (words.Any(w => w is "january" or "october" or "february" or "november" or "december"
                          or "march" or "april" or "may" or "june" or "july" or "august" or "september")
            && words.Any(w => char.IsDigit(w[0])))
            return "날짜";
        // The pattern with "or" applies to words[0], so a season counts only when it is the whole
        // complement.
        if (words.Length == 1 && words[0] is "spring" or "summer" or "fall" or "autumn" or "winter")
            return "계절";
        return "날씨";
    }

    private static string ItComplementWhat(ReadingSyntaxScript.Plan p) => ItTopic(p) switch
    {
        "시간" => IsPastBe(p) ? "몇 시인지를" : "지금 몇 시인지를",
        "요일" => "무슨 요일인지를",
        "날짜" => "며칠인지를",
        "계절" => "무슨 계절인지를",
        _ => "날씨가 어떤지를",
    };

    /// <summary>
    /// The tense comes from the whole English verb chunk, so only a bare "was" or "were" counts as
    /// past.
    /// </summary>
    private static bool IsPastBe(ReadingSyntaxScript.Plan p)
    {
        var be = Clean(p.Find("V")?.Eng ?? "").ToLowerInvariant();
        return be == "was" || be == "were";
    }

    /// <summary>
    /// Converts an imperative verb into quoted form for "~는 건지". For example, "뛰지 마라" becomes "뛰지
    /// 말라", and "문을 닫아라" becomes "문을 닫으라" because the last word is looked up. Suggestions ending in
    /// "자" stay unchanged. Unlisted last words give null.
    /// </summary>
    private static string? Quote(string? verbKor)
    {
        var kor = Clean(verbKor ?? "");
        if (kor.EndsWith("마라")) return kor[..^2] + "말라";
        if (kor.EndsWith('자')) return kor;
        int cut = kor.LastIndexOf(' ');
        var head = cut >= 0 ? kor[..(cut + 1)] : "";
        var tail = cut >= 0 ? kor[(cut + 1)..] : kor;
        return ImperativeQuotes.TryGetValue(tail, out var q) ? head + q : null;
    }

    /// <summary>
    /// For example, "갈 것이다" becomes "갈". Returns null when the exact ending " 것이다" is missing.
    /// </summary>
    private static string? FutureStem(string? verbKor)
    {
        var k = Clean(verbKor ?? "");
        return k.EndsWith(" 것이다") ? k[..^(" 것이다".Length)] : null;
    }

    /// <summary>
    /// True when the last English word is "be", as in "will be" or "can be".
    /// </summary>
    private static bool EndsWithBe(ReadingSyntaxScript.Chunk c)
        => Clean(c.Eng).Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()
                        ?.Equals("be", StringComparison.OrdinalIgnoreCase) ?? false;

    private static string FirstWord(ReadingSyntaxScript.Chunk c)
        => Clean(c.Eng).Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";

    private static string WithEul(string word)
        => word + (ReadingSyntaxScript.KorEndsClosed(word) ? "을" : "를");

    /// <summary>
    /// Picks the form line from Form.Kind. Anything other than a suggestion or There-be counts as a
    /// command, and it is split by whether the first chunk starts with Don't. Both the straight and
    /// the typographic apostrophe are accepted.
    /// </summary>
    public static string FormExplain(ReadingSyntaxGuide g, ReadingSyntaxScript.Plan p)
    {
        return p.Form?.Kind switch
        {
            "SUGGEST" => "이 문장은 Let's로 시작해서 같이 하자고 하니까 권유문이야.",
            "THERE_BE" => "이 문장은 There로 시작하니까 There be 구문이야. There be 구문에서는 주어가 동사 뒤에 와.",
            _ when FirstWord(p.Chunks[0]).Equals("Don't", StringComparison.OrdinalIgnoreCase) ||
                   FirstWord(p.Chunks[0]).Equals("Don’t", StringComparison.OrdinalIgnoreCase)
                => "이 문장은 주어 없이 Don't 로 시작하니까 '~하지 마라'라는 명령문이야.",
            _ => "이 문장은 주어 없이 바로 동사로 시작하니까 명령문이야."
        };
    }

    public static string FormConcludeLead(ReadingSyntaxGuide g, ReadingSyntaxScript.Plan p)
        => "그래서 이 문장은";

    /// <summary>
    /// A null Form adds an empty string, so the tail is just ".".
    /// </summary>
    public static string FormConcludeTail(ReadingSyntaxGuide g, ReadingSyntaxScript.Plan p)
        => p.Form?.Label + ".";

    /// <summary>
    /// Only There-be sentences with a lead chunk get this note, which names the lead's English as
    /// left untranslated.
    /// </summary>
    public static string? FormLeadNote(ReadingSyntaxGuide g, ReadingSyntaxScript.Plan p)
    {
        if (p.Form?.Kind != "THERE_BE" || p.Lead is null) return null;
        return p.Lead.Eng + "는 해석하지 않아.";
    }

    private static string PatternSubject(ReadingSyntaxScript.Plan p) => p.Form?.Kind switch
    {
        "IMPERATIVE" => "이 명령문은",
        "SUGGEST" => "이 권유문은",
        "THERE_BE" => "이 There be 구문은",
        _ => "이 문장은"
    };

    /// <summary>
    /// From grade 2, a sentence with two objects names them by chunk kind. Otherwise grade 3
    /// renames SC to "주격 보어", and every other case uses the shared role name.
    /// </summary>
    private static string PatternName(ReadingSyntaxGuide g, ReadingSyntaxScript.Plan p, ReadingSyntaxScript.Chunk c)
    {
        if (!g.FromGrade2 || c.Role != "O" || p.Chunks.Count(x => x.Role == "O") != 2)
            return g.FromGrade3 && c.Role == "SC" ? "주격 보어" : ReadingSyntaxScript.RoleName(c.Role);
        return c.Kind == "IO" ? "간접 목적어" : "직접 목적어";
    }

    /// <summary>
    /// Base explanations shared by every grade from version 2. Returns null when a role has no
    /// applicable wording, for example a be verb with neither a complement nor a place modifier.
    /// </summary>
    private static Explain? Explain12V2(ReadingSyntaxScript.Chunk c, ReadingSyntaxScript.Plan p)
    {
        switch (c.Role)
        {
            case "S":
                return new Explain("문장의 주인공인 '" + SubjectAsk(p) + "'에 해당하는 말이니까 주어야.");
            case "V":
                // A be verb with a complement is described as linking. A bare be verb with a place
                // modifier is described as existence, using Was for tense.
                if (IsBeVerb(c))
                {
                    if (p.Find("SC") is not null)
                        return new Explain("주어인 " + SubjectKorWa(p) + " 뒤의 말을 이어주는 be동사야.");
                    if (IsBePlace(c, p))
                        return new Explain("주어인 " + SubjectKorGa(p) + " 어딘가에 " + Was(p) + "다는 걸 말해 주는 be동사야.");
                    break;
                }
                // STATE verbs ending in have, has or had are described as possession. Other STATE
                // verbs are described as feeling or state, using the "의" form of the subject.
                if (p.VKind == "STATE" && IsHaveVerb(c))
                    return new Explain("주어인 " + SubjectKorGa(p) + " 무언가를 가지고 있다는 걸 말하니까 동사야.");
                if (p.VKind == "STATE")
                    return new Explain("주어인 " + SubjectKorUi(p) + " 마음이나 상태를 말하니까 동사야.");
                // Action verbs pick "한" or "하는" from the Korean tense. For example, "먹었다" gives
                // "한".
                return new Explain("주어인 " + SubjectKorGa(p)
                                          + " " + (IsPastKor(c.Kor) ? "한" : "하는")
                                          + " 동작을 말하니까 동사야.");
            case "O":
                // Only a sentence with exactly one object and no object complement gets an object
                // line here.
                if (!IsSingleObject(p)) break;
                var vObj = p.Find("V");
                var clauseObj = vObj is null ? null : Adnominal(vObj.Kor);
                if (clauseObj is null) break;
                return new Explain("주어인 " + SubjectKorGa(p) + " " + clauseObj + " 대상이니까 목적어야.");
            case "SC":
                var asks = ComplementWhat(p.ScKind);
                if (asks is null) break;
                return new Explain("주어인 " + SubjectKorGa(p) + " " + asks
                                          + " 보충 설명해 주는 말이니까 보어야.");
            // The cases are tested in order, so a plain modifier wins over the place and time
            // wordings below.
            case "M" when IsPlainModifier(c, p):
                var v = p.Find("V");
                var clause = v is null ? null : Clause(v.Kor);
                if (clause is null) break;
                return new Explain("주어인 " + SubjectKorGa(p) + " " + c.Ask + " " + clause
                                          + " 덧붙여 주는 말이니까 수식어야.");
            // Only the modifier that Find returns for M, next to a place-type be verb, gets the
            // "어디에 있는지" line.
            case "M" when IsPlaceAsk(c.Ask):
                if (ReferenceEquals(c, p.Find("M")) && p.Find("V") is { } vb && IsBePlace(vb, p))
                    return new Explain("주어인 " + SubjectKorGa(p) + " 어디에 " + Was(p) + "는지 덧붙여 주는 말이니까 수식어야.");
                break;
            case "M" when c.Ask == "언제":
                if (p.Find("V") is { } vt && IsBePlace(vt, p))
                    return new Explain("주어인 " + SubjectKorGa(p) + " 언제 거기에 " + Was(p) + "는지 덧붙여 주는 말이니까 수식어야.");
                break;
        }

        return null;
    }

    public static string SubjectAsk(ReadingSyntaxScript.Plan p)
        => p.SKind == "THING" ? "무엇이" : "누가";

    /// <summary>
    /// A single-word be verb, no complement, one or two modifiers, and a place ask on Find's
    /// modifier together make an "is somewhere" sentence.
    /// </summary>
    private static bool IsBePlace(ReadingSyntaxScript.Chunk v, ReadingSyntaxScript.Plan p)
    {
        bool place = IsBeVerb(v) && Clean(v.Eng).ToLowerInvariant() is "is" or "am" or "are" or "was" or "were";
        return place && p.Find("SC") is null && p.Chunks.Count(x => x.Role == "M") is 1 or 2
                      && IsPlaceAsk(p.Find("M").Ask);
    }

    /// <summary>
    /// Asks ending in "위해" or "통해" gain "서". For example, "누구를 위해" becomes "누구를 위해서인지", and "왜"
    /// becomes "왜인지".
    /// </summary>
    private static string AskIs(string ask) => ask.EndsWith("위해") || ask.EndsWith("통해") ? ask + "서인지" : ask + "인지";

    /// <summary>
    /// Time, place and manner words take "를" directly, for example "언제를". Every other ask goes
    /// through AskIs first.
    /// </summary>
    private static string AskWhat(string ask) => ask == "언제" || ask == "어디에서" || ask is ("어디에" or "어디로") || ask == "어떻게" ? ask + "를" : AskIs(ask) + "를";

    private static bool IsPlaceAsk(string ask) => ask is "어디에서" or "어디에";

    private static string Was(ReadingSyntaxScript.Plan p)
    {
        var v = p.Find("V");
        return v is not null && Clean(v.Eng).ToLowerInvariant() is ("was" or "were") ? "있었" : "있";
    }

    /// <summary>
    /// True for a sentence's only modifier when there is no complement, the verb is not be, and the
    /// ask is usable. A usable ask is a book ask other than the noun marker, a place or time word,
    /// or an adverb ask that AdverbAskOf can find.
    /// </summary>
    private static bool IsPlainModifier(ReadingSyntaxScript.Chunk c, ReadingSyntaxScript.Plan p)
    {
        bool okay = p.Chunks.Count(x => x.Role == "M") == 1 && p.Find("SC") is null
                    && ((p.AskFromBook && c.Ask != NounAsk || c.Ask is "어디에서" or "어디에" or "언제")
                    || (c.Kind is "ADV" or "ADVP") && ReadingSyntaxScript.AdverbAskOf(c.Eng, c.Kor) != null);
        return okay && p.Find("V") is { } v && !IsBeVerb(v);
    }

    private static bool IsSingleObject(ReadingSyntaxScript.Plan p)
        => p.Chunks.Count(x => x.Role == "O") == 1 && p.Find("OC") is null;

    /// <summary>
    /// A verb is past when its last character is "다" and the syllable before it has the final
    /// consonant ㅆ. Index 20 in the Unicode Hangul syllable layout of 28 finals per block is ㅆ. For
    /// example, "먹었다" is past. "있다" is excluded because ㅆ is part of the verb stem there.
    /// </summary>
    public static bool IsPastKor(string? verbKor)
    {
        var k = Clean(verbKor ?? "");
        if (k.Length < 2 || !k.EndsWith('다') || k.EndsWith("있다"))
            return false;
        int c = k[^2];
        return c is >= 44032 and <= 55203 && (c - 44032) % 28 == 20;
    }

    /// <summary>
    /// Swaps only the last word, using the table or the "했다" rule. For example, "숙제를 했다" becomes
    /// "숙제를 한". Otherwise the whole text loses "다" and gains "던", as in "갔다" becoming "갔던".
    /// </summary>
    private static string PastAdnominal(string v)
    {
        int cut = v.LastIndexOf(' ');
        var head = cut >= 0 ? v[..(cut + 1)] : "";
        var verb = cut >= 0 ? v[(cut + 1)..] : v;
        if (PastAdnominals.TryGetValue(verb, out var adn)) return head + adn;
        if (verb.EndsWith("했다")) return head + verb[..^2] + "한";
        return v[..^1] + "던";
    }

    /// <summary>
    /// Turns a Korean verb into an embedded question. Past: "먹었다" becomes "먹었는지". Future: "먹을 것이다"
    /// becomes "먹을지". Possibility: "올지도 모른다" becomes "올지". Otherwise the adnominal form gains "지",
    /// so "먹는다" becomes "먹는지". Returns null when none of these apply.
    /// </summary>
    public static string? Clause(string? verbKor)
    {
        if (IsPastKor(verbKor)) return Clean(verbKor)[..^1] + "는지";
        var k = Clean(verbKor ?? "");

        if (FutureStem(k) is { } stem)
            return stem + "지";
        if (k.EndsWith("지도 모른다"))
            return k[..^("도 모른다".Length)];

        return Adnominal(verbKor) is { } adn ? adn + "지" : null;
    }

    /// <summary>
    /// Gives the noun-modifying form of a Korean verb, or null when no rule matches. The ㄴ-final
    /// rule at the end removes the final ㄴ, which is index 4, and adds "는". For example, "간다"
    /// becomes "가는" and "산다" becomes "사는".
    /// </summary>
    public static string? Adnominal(string? verbKor)
    {
        var k = Clean(verbKor ?? "");
        if (IsPastKor(k))
            return PastAdnominal(k);

        if (FutureStem(k) is { } stem)
            return stem;
        // For example, "먹는다" becomes "먹는", "있다" becomes "있는", and "없다" becomes "없는".
        if (k.EndsWith("는다")) return k[..^2] + "는";
        if (k.EndsWith("있다") || k.EndsWith("없다")) return k[..^1] + "는";
        if (k.Length >= 2 && k.EndsWith('다'))
        {
            int c = k[^2];
            if (c is >= 44032 and <= 55203 && (c - 44032) % 28 == 4)
                return k[..^2] + (char)(c - 4) + "는";
        }

        return null;
    }

    /// <summary>
    /// Chooses the head word for the closing line. Subjects and plain objects keep bare Korean, be
    /// verbs are named in English with a topic particle, and every other chunk gets "은" or "는"
    /// after its Korean.
    /// </summary>
    public static string KorHead(ReadingSyntaxScript.Chunk c)
    {
        return c switch
        {
            { Role: "O", Kind: "NCL" } => Clean(c.Kor) + KorNeun(c),
            { Role: "S" or "O" } => Clean(c.Kor),
            { Role: "V" } when IsBeVerb(c) => ReadingSyntaxScript.WithEngNeun(Clean(c.Eng)),
            _ => Clean(c.Kor) + KorNeun(c)
        };
    }

    /// <summary>
    /// Subjects 나, 너 and 저 take the contracted forms 내가, 네가 and 제가, which a regular particle rule
    /// would not produce. With no subject chunk the word "주어가" is used instead.
    /// </summary>
    private static string SubjectKorGa(ReadingSyntaxScript.Plan p)
    {
        var s = p.Find("S");
        if (s != null && IsImpersonalIt(s))
            return "It이";
        if (s == null)
            return "주어가";
        var noun = ReadingSyntaxScript.StripParticle(s.Kor);
        return noun switch
        {
            "나" => "내가",
            "너" => "네가",
            "저" => "제가",
            _ => ReadingSyntaxScript.WithGa(noun)
        };
    }

    /// <summary>
    /// SubjectKorUi and SubjectKorWa follow the same order as SubjectKorGa: impersonal It first,
    /// then the bare subject noun, then the generic word "주어".
    /// </summary>
    private static string SubjectKorUi(ReadingSyntaxScript.Plan p)
    {
        var s = p.Find("S");
        if (s != null && IsImpersonalIt(s))
            return "It의";
        return s != null ? ReadingSyntaxScript.StripParticle(s.Kor) + "의" : "주어의";
    }

    private static bool IsHaveVerb(ReadingSyntaxScript.Chunk c)
    {
        var toks = Clean(c.Eng).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var last = toks is { Length: > 0 } ? toks[^1].ToLowerInvariant() : "";
        return last == "have" || last == "has" || last == "had";
    }

    private static string SubjectKorWa(ReadingSyntaxScript.Plan p)
    {
        var s = p.Find("S");
        if (s != null && IsImpersonalIt(s))
            return "It과";
        return s != null
            ? ReadingSyntaxScript.WithWa(ReadingSyntaxScript.StripParticle(s.Kor))
            : "주어와";
    }

    public static string SayEng(ReadingSyntaxScript.Chunk c) => Clean(c.Eng);
    public static string SayKor(ReadingSyntaxScript.Chunk c) => Clean(c.Kor);

    /// <summary>
    /// Lists the names of every chunk except modifiers, in chunk order, and joins them with "로" or
    /// "으로". For example, "주어, 동사, 목적어로 이루어진", followed by the number from PatternOf.
    /// </summary>
    public static string Pattern(ReadingSyntaxGuide g, ReadingSyntaxScript.Plan p)
    {
        _ = g.Band;
        var names = string.Join(", ", p.Chunks.Where(c => c.Role != "M").Select(c => PatternName(g, p, c)));
        return $"정리하면, {PatternSubject(p)} {WithRo(names)} 이루어진 {ReadingSyntaxScript.PatternOf(p)}형식 문장이야.";
    }

    public static string? ModifierNote(ReadingSyntaxGuide g, ReadingSyntaxScript.Plan p)
    {
        if (p.Find("M") == null) return null;
        _ = g.Band;
        return "수식어는 문장의 성분에 포함되지 않아.";
    }

    public static string ConcludeLead(ReadingSyntaxGuide g, ReadingSyntaxScript.Chunk c, ReadingSyntaxScript.Plan p)
    {
        _ = g.Band;
        return "그래서";
    }

    /// <summary>
    /// Version 1 always names the chunk in English. From grade 2, verbs that IsBeVerb or VerbLine2
    /// recognise and impersonal It subjects also stay in English. Everything else uses KorHead.
    /// </summary>
    public static string ConcludeHead(ReadingSyntaxGuide g, ReadingSyntaxScript.Chunk c,
                                     ReadingSyntaxScript.Plan p, int version = 1)
    {
        _ = g.Band;
        if (version < 2 || g.FromGrade2 && (EngHeadVerb(c, p) || (c.Role == "S" && IsImpersonalIt(c))))
            return ReadingSyntaxScript.WithEngNeun(Clean(c.Eng));
        return KorHead(c);
    }

    public static string ConcludeTail(ReadingSyntaxGuide g, ReadingSyntaxScript.Chunk c, ReadingSyntaxScript.Plan p)
    {
        _ = g.Band;
        return PatternName(g, p, c) + ".";
    }

    /// <summary>
    /// Version-1 explanations cover only subject, verb and subject complement; every other role
    /// gets null. A be verb gets a line only when the complement is PERSON or THING.
    /// </summary>
    private static Explain? Explain12(ReadingSyntaxScript.Chunk c, ReadingSyntaxScript.Plan p)
    {
        switch (c.Role)
        {
            case "S":
                return new Explain(Quoted(c) + " '누가'에 해당하는 말이니까 주어야.");
            case "V" when IsBeVerb(c):
                if (NounComplementWhat(p.ScKind) is not { } verbAsks) return null;
                return new Explain(QuotedEng(c) + " 주어인 " + SubjectGa(p) + " "
                                            + verbAsks + " 이어주는 말로 동사야.");
            case "V":
                return new Explain(Quoted(c) + KorNeun(c) + " 주어인 " + SubjectGa(p)
                                           + " 무엇을 하는지 말하는 말이니까 동사야.");
            case "SC":
                if (ComplementWhat(p.ScKind) is not { } asks) return null;
                return new Explain(Quoted(c) + KorNeun(c) + " 주어인 " + SubjectGa(p)
                                           + " " + asks + " 보충 설명해 주는 말이니까 보어야.");
            default: return null;
        }
    }

    public static bool IsBeVerb(ReadingSyntaxScript.Chunk c) => ReadingSyntaxChunkKind.IsBeVerb(c.Eng);

    /// <summary>
    /// Limits the be-verb line in Explain12 to noun complements. STATE complements give null here,
    /// even though ComplementWhat handles them.
    /// </summary>
    private static string? NounComplementWhat(string? scKind)
    {
        var code = (scKind ?? "").Trim();
        return code is "PERSON" or "THING" ? ComplementWhat(scKind) : null;
    }

    private static string Quoted(ReadingSyntaxScript.Chunk c) => "'" + Clean(c.Kor) + "'";
    /// <summary>
    /// The choice between "은" and "는" follows whether ReadingSyntaxScript.EngEndsClosed reports the
    /// English as ending in a closed sound.
    /// </summary>
    private static string QuotedEng(ReadingSyntaxScript.Chunk c) => "'" + Clean(c.Eng) + "'" + (ReadingSyntaxScript.EngEndsClosed(c.Eng) ? "은" : "는");

    /// <summary>
    /// SC 역할의 「무엇을」에 해당하는 말. scKind에 따라 보어가 답하는 물음이 달라진다.
    /// </summary>
    public static string? ComplementWhat(string? scKind) => (scKind ?? "").Trim() switch { "PERSON" => "어떤 사람인지를", "THING" => "무엇인지를", "STATE" => "어떤지를", _ => null };

    /// <summary>
    /// Chooses the topic particle from the chunk's Korean ending, as decided by
    /// ReadingSyntaxScript.KorEndsClosed.
    /// </summary>
    private static string KorNeun(ReadingSyntaxScript.Chunk c)
        => ReadingSyntaxScript.KorEndsClosed(Clean(c.Kor)) ? "은" : "는";

    /// <summary>
    /// Names the subject by its English text with a subject particle, which the version-1 lines use
    /// in place of Korean.
    /// </summary>
    private static string SubjectGa(ReadingSyntaxScript.Plan p)
        => p.Find("S") is { } s ? ReadingSyntaxScript.WithEngGa(Clean(s.Eng)) : "주어가";

    // ── 단락 생성부 ─────────────────────────────────────────

    private static string AskLong(int band, ReadingSyntaxScript.Chunk c, ReadingSyntaxScript.Plan p)
    {
        return AskLong12(c, p);
    }

    private static string TellLong(int band, ReadingSyntaxScript.Chunk c, ReadingSyntaxScript.Plan p)
    {
        return TellLong12(c, p);
    }

    private static string AskShort(int band, ReadingSyntaxScript.Chunk c, ReadingSyntaxScript.Plan p)
    {
        return AskShort12(c, p);
    }

    private static string TellShort(int band, ReadingSyntaxScript.Chunk c, ReadingSyntaxScript.Plan p)
    {
        return TellShort12(c, p);
    }

    /// <summary>
    /// Long questions, chosen by role. Each one quotes a neighbouring chunk's Korean through KorOf,
    /// which gives an empty string when that role is missing. Modifiers are asked through AskIs
    /// unless they describe a noun.
    /// </summary>
    private static string AskLong12(ReadingSyntaxScript.Chunk c, ReadingSyntaxScript.Plan p) => c.Role switch
    {
        "S" => "이 문장에서 주어는 무엇일까? 주어는 문장의 주인공이야. 이 내용은 누구에 대한 이야기일까? 잘 생각해 봐.",
        "V" => "이번에는 동사를 찾아보자. " + KorOf(p, "S") + " 무엇을 하지? 하는 일을 나타내는 말을 찾아 봐.",
        "O" => "다음은 목적어. " + KorOf(p, "V") + ", 무엇을? \"무엇을\"에 해당하는 말을 찾아 봐.",
        "SC" => "다음은 보어. " + KorOf(p, "S") + " 어떠하다, 무엇이다를 채워 주는 말을 찾아 봐.",
        "OC" => "다음은 목적격 보어. " + KorOf(p, "O") + " 어떠하다, 무엇이다를 채워 주는 말을 찾아 봐.",
        _ when c.Ask == NounAsk => "마지막으로 수식어. 앞의 말이 어떤지 꾸며 주는 말이 있을까? 빼도 문장이 되는 말이야.",
        _ => "마지막으로 수식어. " + AskIs(c.Ask) + " 덧붙이는 말이 있을까? 빼도 문장이 되는 말이야.",
    };

    /// <summary>
    /// Long answers confirm the chunk and end with its English and Korean. The S line builds both
    /// the "에 대한" and "이/가" forms from the subject noun with its particle removed.
    /// </summary>
    private static string TellLong12(ReadingSyntaxScript.Chunk c, ReadingSyntaxScript.Plan p)
    {
        var e = Clean(c.Eng);
        var k = Clean(c.Kor);
        return c.Role switch
        {
            "S" => $"맞아. 이 문장은 {e}, {ReadingSyntaxScript.StripParticle(c.Kor)}에 대한 이야기야."
                                 + $" {ReadingSyntaxScript.WithGa(ReadingSyntaxScript.StripParticle(c.Kor))} 무엇을 한다는 이야기니까, 주어는 {e}, {k}",
            "V" => $"맞아. {KorOf(p, "S")} {k}. 하는 일을 나타내는 말이니까, 동사는 {e}, {k}",
            "O" => $"맞아. {KorOf(p, "V")}, {k}. 그러니까 목적어는 {e}, {k}",
            "SC" => $"맞아. {KorOf(p, "S")} {k}. 주어를 채워 주는 말이니까, 보어는 {e}, {k}",
            "OC" => $"맞아. {KorOf(p, "O")} {k}. 목적어를 채워 주는 말이니까, 목적격 보어는 {e}, {k}",
            _ when c.Ask == NounAsk => $"맞아. {k}. 앞의 말이 어떤지 꾸며 주는 말이고 빼도 문장이 서니까, 수식어는 {e}, {k}",
            _ => $"맞아. {k}. {AskWhat(c.Ask)} 덧붙이는 말이고 빼도 문장이 서니까, 수식어는 {e}, {k}",
        };
    }

    /// <summary>
    /// The short question and answer only name the role, or repeat the chunk as "English, Korean".
    /// </summary>
    private static string AskShort12(ReadingSyntaxScript.Chunk c, ReadingSyntaxScript.Plan p) => ReadingSyntaxScript.RoleName(c.Role) + "는?";

    private static string TellShort12(ReadingSyntaxScript.Chunk c, ReadingSyntaxScript.Plan p) => Clean(c.Eng) + ", " + Clean(c.Kor);

    /// <summary>
    /// Removes surrounding whitespace and trailing sentence punctuation only. Callers pass ?? ""
    /// wherever the text may be null.
    /// </summary>
    private static string Clean(string s) => s.Trim().TrimEnd('.', '!', '?', ',');
    /// <summary>
    /// "로" follows a vowel or ㄹ, which are final index 0 or 8, and "으로" follows any other final.
    /// For example, "목적어" takes "로". A non-Hangul last character is treated as having no final, and
    /// empty input simply becomes "로".
    /// </summary>
    private static string WithRo(string word)
    {
        if (string.IsNullOrEmpty(word))
            return word + "로";
        int c = word[^1];
        int jong = (c >= 0xAC00 && c <= 0xD7A3) ? (c - 0xAC00) % 28 : 0;
        return word + (jong is 0 or 8 ? "로" : "으로");
    }

    private static string KorOf(ReadingSyntaxScript.Plan p, string role)
    {
        return Clean(p.Find(role)?.Kor ?? "");
    }
    /// <summary>
    /// Keys are compared without regard to case, so "Can" and "CAN" match as well. The values are
    /// adnominal meanings placed before "동작".
    /// </summary>
    private static readonly Dictionary<string, string> ModalMeanings = new(StringComparer.OrdinalIgnoreCase)
    {
        ["can"]    = "할 수 있는",
        ["could"]  = "할 수 있는",
        ["must"]   = "해야 하는",
        ["may"]    = "할지도 모르는",
        ["might"]  = "할지도 모르는",
        ["should"] = "하는 게 좋은",
    };

    /// <summary>
    /// Maps the last word of an imperative to its quoted form. Keys must match exactly, after
    /// Clean.
    /// </summary>
    private static readonly Dictionary<string, string> ImperativeQuotes = new()
    {
        ["와라"] = "오라", ["가져와라"] = "가져오라", ["받아라"] = "받으라", ["감아라"] = "감으라",
        ["닫아라"] = "닫으라", ["해라"] = "하라", ["두어라"] = "두라", ["펴라"] = "펴라",
        ["골라라"] = "고르라", ["밀어라"] = "밀라", ["놓아라"] = "놓으라", ["앉아라"] = "앉으라",
        ["서라"] = "서라", ["머물러라"] = "머무르라", ["기다려라"] = "기다리라", ["씻어라"] = "씻으라",
        ["가라"] = "가라", ["봐라"] = "보라"
    };

    /// <summary>
    /// Irregular or contracted past forms that the "했다" and "던" fallbacks in PastAdnominal would
    /// get wrong. Only the last word is looked up.
    /// </summary>
    private static readonly Dictionary<string, string> PastAdnominals = new()
    {
        ["봤다"] = "본", ["떴다"] = "뜬", ["떨어뜨렸다"] = "떨어뜨린", ["마셨다"] = "마신",
        ["먹었다"] = "먹은", ["불렀다"] = "부른", ["팔았다"] = "판", ["씻었다"] = "씻은",
        ["만들었다"] = "만든", ["잤다"] = "잔", ["샀다"] = "산", ["썼다"] = "쓴",
        ["읽었다"] = "읽은", ["찼다"] = "찬", ["쳤다"] = "친", ["열었다"] = "연",
        ["닫았다"] = "닫은", ["찾았다"] = "찾은", ["잡았다"] = "잡은", ["받았다"] = "받은",
        ["보냈다"] = "보낸", ["줬다"] = "준", ["가졌다"] = "가진", ["입었다"] = "입은",
        ["그렸다"] = "그린", ["배웠다"] = "배운", ["도왔다"] = "도운", ["좋아했다"] = "좋아한",
        ["끝냈다"] = "끝낸", ["멈추었다"] = "멈춘", ["멈췄다"] = "멈춘", ["지었다"] = "지은",
        ["뽑았다"] = "뽑은", ["두었다"] = "둔", ["잘랐다"] = "자른", ["남겼다"] = "남긴",
    };

    /// <summary>
    /// 단락별 안내의 짝 (해설은 한 줄)
    /// </summary>
    public sealed record Explain(string Text);
}
