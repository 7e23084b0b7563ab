namespace Selmelin.Learning.Syntax.Services;

/// <summary>
/// 역할별 종류 라벨(동작 어휘). V()/O()/SC()/M()의 () 안에 들어간다 — 예: V(현재형), O(간접), M(목적의 to).
/// 역할별 독립 목록(해당 없는 역할은 빈 목록)이며 단계가 올라갈수록 메뉴가 세분된다.
/// Short는 라벨 칸 값, Label은 서술 라벨.
/// </summary>
public static class SyntaxChunkKind
{
    public const string VerbBe = "BE";
    public const string VerbGeneral = "GEN";
    public const string NounComplement = "NOUN";
    public const string AdjComplement = "ADJ";

    public const string PrepPhrase = "PREP";
    public const string AdverbPhrase = "ADVP";
    public const string Adverb = "ADV";
    /// <summary>
    /// Appears only in mKind input, never as a stored kind.
    /// </summary>
    public const string ClauseMark = "CLAUSE";

    public const string SubjectComplement = "SUBJ_C";
    public const string ObjectComplement = "OBJ_C";

    public const string NounClause = "NCL";
    public const string PurposeTo = "TOV";
    public const string AdverbClause = "ADVCL";

    public const string VerbPresent = "PRES";
    public const string VerbPast = "PAST";
    public const string VerbFuture = "FUT";
    public const string VerbPresentProgressive = "PRES_PROG";
    public const string VerbPastProgressive = "PAST_PROG";
    public const string VerbModal = "MODAL";
    public const string VerbBase = "BASE";

    public const string IndirectObject = "IO";
    public const string DirectObject = "DO";

    public sealed record Item(string Kind, string Label, string Short);

    private static readonly IReadOnlyDictionary<string, IReadOnlyList<Item>> Menus = new Dictionary<string, IReadOnlyList<Item>>(StringComparer.Ordinal)
    {
        ["V"] = [new(VerbBe, "be동사", "be"), new(VerbGeneral, "일반동사", "일반")],
        ["SC"] = [new(NounComplement, "보어(명사)", "명사"), new(AdjComplement, "보어(형용사)", "형용사")],
        ["M"] = [new(PrepPhrase, "전치사구", "전치사구"), new(AdverbPhrase, "부사구", "부사구"), new(Adverb, "부사", "부사")]
    };

    // 2단계 이상: 동사 시제·목적어 종류 추가 — MenusFrom3가 있으면 그게 우선
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<Item>> MenusFrom2 = new Dictionary<string, IReadOnlyList<Item>>(StringComparer.Ordinal)
    {
        ["V"] = [new(VerbPresent, "V(현재형)", "현재형"), new(VerbPast, "V(과거형)", "과거형"), new(VerbFuture, "V(미래형)", "미래형"), new(VerbPresentProgressive, "V(현재진행형)", "현재진행형"), new(VerbPastProgressive, "V(과거진행형)", "과거진행형"), new(VerbModal, "V(조동사)", "조동사"), new(VerbBase, "V(동사원형)", "동사원형")],
        ["O"] = [new(IndirectObject, "목적어(간접)", "간접"), new(DirectObject, "목적어(직접)", "직접")]
    };

    // 3단계부터: 보어를 주격/목적격으로 나누고 O·M 종류를 추가
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<Item>> MenusFrom3 = new Dictionary<string, IReadOnlyList<Item>>(StringComparer.Ordinal)
    {
        ["SC"] = [new(SubjectComplement, "주격 보어", ""), new(ObjectComplement, "목적격 보어", "")],
        ["O"] = [new(IndirectObject, "목적어(간접)", "간접"), new(DirectObject, "목적어(직접)", "직접"), new(NounClause, "명사절", "명사절")],
        ["M"] = [new(PrepPhrase, "전치사구", "전치사구"), new(AdverbPhrase, "부사구", "부사구"), new(Adverb, "부사", "부사"), new(PurposeTo, "목적의 to", "목적의 to"), new(AdverbClause, "부사절", "부사절")]
    };

    private static readonly IReadOnlyList<Item> None = [];

    public static readonly IReadOnlySet<string> BeForms = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "am", "is", "are", "was", "were", "be", "been", "being" };
    public static readonly IReadOnlySet<string> Modals = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "can", "could", "may", "might", "must", "should", "would" };

    /// <summary>
    /// 3단계부터 OC(목적격 보어)는 SC 버튼(주격/목적격 보어 메뉴)을 함께 쓴다. 그 외에는 역할 그대로.
    /// </summary>
    public static string ButtonOf(string role, int level)
    {
        // Below level 3, OC keeps its own role, which has no menu.
        if (level < 3 || role != "OC")
            return role;

        return "SC";
    }

    public static IReadOnlyList<Item> MenuOf(string role, int level = 1)
    {
        // "F"(구조)는 완성 학습 전용 — 완성이 선택한 표층 형태의 주어/동사 라벨 메뉴(명료화부터)
        if (role == "F")
            return level >= 2 ? SyntaxSentenceForm.Menu : None;

        role = ButtonOf(role, level);

        // Lookup falls back per role: at level 3, V has no level-3 menu and gets the level-2 tense
        // menu.
        if (level >= 3 && MenusFrom3.TryGetValue(role, out var from3))
            return from3;
        if (level >= 2 && MenusFrom2.TryGetValue(role, out var from2))
            return from2;

        return Menus.TryGetValue(role, out var basic) ? basic : None;
    }

    /// <summary>
    /// 역할에 종류 메뉴가 있는지 — kind 있으면 그 종류가 메뉴 어디에든 있나, 없으면 그 역할에 메뉴가 있나.
    /// </summary>
    public static bool HasMenu(string role, string? kind = null)
    {
        if (kind is not null)
            return AllItemsOf(role).Any(x => x.Kind == kind);
        // Without a kind this checks only the keys at each level. With a kind, OC is checked
        // through the level-3 SC menu.
        return Menus.ContainsKey(role) || MenusFrom2.ContainsKey(role) || MenusFrom3.ContainsKey(role) || role == "F";
    }

    /// <summary>
    /// PREP, ADVP, ADV and IO, DO appear at more than one level; FirstOrDefault callers get the
    /// lower level's item first.
    /// </summary>
    private static IEnumerable<Item> AllItemsOf(string role) => MenuOf(role, 1).Concat(MenuOf(role, 2)).Concat(MenuOf(role, 3));

    /// <summary>
    /// that으로 시작하는 두 단어 이상의 덩어리(That she can do this is important). "that" 한 토큰만이면 해당 없음.
    /// </summary>
    public static bool IsThatClause(string eng)
    {
        var words = Clean(eng).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // "that" alone has one word and is not a clause.
        return words is { Length: > 1 } && words[0].Equals("that", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// to로 시작하는 두 단어 이상의 덩어리 — 전치사구("to the gym")와 형태로는 구별되지 않는다("to do something").
    /// </summary>
    public static bool IsToInfinitive(string eng)
    {
        var words = Clean(eng).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words is { Length: > 1 } && words[0].Equals("to", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 모든 단어가 be동사 형태(am, is, was, been …)인지
    /// </summary>
    public static bool IsBeVerb(string eng)
    {
        var words = Clean(eng).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // An empty chunk is not a be verb.
        return words is { Length: > 0 } && words.All(BeForms.Contains);
    }

    /// <summary>
    /// 역할(roles)별 종류값을 단계(level)에 맞춰 정한다.
    /// - V: 1단계는 be동사/일반동사, 2단계부터 VerbFormOf로 시제 판단
    /// - O: 2단계부터. 목적어가 둘 이상이면 첫 O=간접, 나머지=직접, 하나면 직접. 3단계부터 "that…"은 명사절
    /// - SC: 1·2단계는 scKind(PERSON/THING=보어(명사), STATE=보어(형용사)), 3단계부터 주격 보어
    /// - OC: 3단계부터 목적격 보어
    /// - M: mKind는 쉼표구분 — 순서대로 M에 배정. 3단계부터 CLAUSE=부사절, "to…" 부사구=목적의 to
    /// </summary>
    public static string[] KindsOf(string[] engChunks, string[] roles, string scKind, string mKind, string[]? korChunks = null, int level = 1)
    {
        // A blank entry between commas is dropped, so it never holds a place for its M; "PREP,
        // ,ADV" gives PREP then ADV.
        var mk = (mKind ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var mi = 0;
        var hasSubject = roles.Contains("S");
        var objects = roles.Count(r => r == "O");
        var oi = 0; // 목적어가 둘 이상일 때의 순서 — 첫 O=간접, 나머지=직접
        // oi only advances when there are two or more objects, so with O O the first is IO and the
        // second DO, and a lone O is DO. A that-clause still takes its place in the order.
        string ObjectKind(string m) { var k = objects >= 2 && oi++ == 0 ? IndirectObject : DirectObject; return level >= 3 && IsThatClause(m) ? NounClause : k; }

        string NextModifierKind(string t)
        {
            var kind = mi < mk.Length ? mk[mi++] : "";
            // 3단계부터: ClauseMark=부사절, to로 시작하는 부사구=목적의 to
            if (level >= 3)
            {
                // CLAUSE is in no menu, so it has to be mapped before the menu check below.
                if (kind == SyntaxChunkKind.ClauseMark) return SyntaxChunkKind.AdverbClause;
                if (kind == SyntaxChunkKind.AdverbPhrase && IsToInfinitive(t)) return SyntaxChunkKind.PurposeTo;
            }
            // Only level-1 M kinds pass. A missing, unknown or below-level-3 CLAUSE entry gives ""
            // but still uses up its entry.
            return Menus["M"].Any(x => x.Kind == kind) ? kind : "";
        }

        var result = new string[roles.Length];
        for (var i = 0; i < roles.Length; i++)
        {
            // Chunk arrays shorter than roles read as "", so the result always has roles.Length
            // entries.
            var eng = i < engChunks.Length ? engChunks[i] : "";
            var kor = korChunks is not null && i < korChunks.Length ? korChunks[i] : "";

            // Guarded arms must stay above their plain arm. O below level 2 and OC below level 3
            // fall through to "".
            result[i] = roles[i] switch
            {
                "V" when level >= 2 => VerbFormOf(eng, kor, hasSubject),
                "V" => IsBeVerb(eng) ? VerbBe : VerbGeneral,
                "O" when level >= 2 => ObjectKind(eng),
                "SC" when level >= 3 => SyntaxChunkKind.SubjectComplement,
                "SC" => (scKind ?? "").Trim() switch
                {
                    "PERSON" or "THING" => SyntaxChunkKind.NounComplement,
                    "STATE" => SyntaxChunkKind.AdjComplement,
                    _ => ""
                },
                "OC" when level >= 3 => SyntaxChunkKind.ObjectComplement,
                "M" => NextModifierKind(eng),
                _ => ""
            };
        }
        return result;
    }

    public static string[] KindsOf(Selmelin.WPF.Common.Models.Content.Syntax.SyntaxSentence s, int level = 1) => KindsOf(s.GetEngChunks(), s.GetSyntaxChunks(), s.ScKind, s.MKind, s.GetKorChunks(), level);

    /// <summary>
    /// 본동사 청크('V')의 세부 종류.
    /// - 앞의 there/let's는 떼고 본다. 주어가 없거나 단어가 없으면 동사원형.
    /// - will=미래형, 그 밖의 조동사=조동사.
    /// - am/is/are·was/were + …ing는 현재진행형/과거진행형, be동사만이면 현재형/과거형.
    /// - 그 밖에는 한국어 라벨(kor)이 과거면 과거형, 아니면 현재형.
    /// </summary>
    public static string VerbFormOf(string eng, string kor, bool hasSubject)
    {
        var words = Clean(eng).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => x.ToLowerInvariant()).ToList();
        // The lead word is dropped only if more words follow, so "there" alone is kept.
        if (words.Count > 1 && (words[0] is "there" or "let's" or "let’s"))
            words.RemoveAt(0);
        // A verb with no subject in the sentence, or no words, is taken as the base form.
        if (!hasSubject || words.Count == 0)
            return VerbBase;
        if (words[0] == "will")
            return VerbFuture;
        if (Modals.Contains(words[0]))
            return VerbModal;

        var present = words[0] is "am" or "is" or "are";
        var past = words[0] is "was" or "were";
        // Needs an am/is/are/was/were start and a last word ending in "ing": "was running" is
        // PAST_PROG and "is being" is PRES_PROG.
        if (words.Count > 1 && words[^1].EndsWith("ing") && (present || past))
            return past ? VerbPastProgressive : VerbPresentProgressive;
        // Reached only with no -ing ending, so "is" alone is PRES and "were" alone is PAST. "been"
        // alone is neither present nor past and gives PRES.
        if (words.All(BeForms.Contains))
            return past ? VerbPast : VerbPresent;
        return SyntaxGuideLines.IsPastKor(kor) ? VerbPast : VerbPresent;
    }

    /// <summary>
    /// 역할 약칭 + 종류 약칭. 종류 없으면 역할만
    ///
    /// ex) ("V","PAST")→"V(과거형)",("SC","NOUN")→"SC(명사)",("O","DO")→"O(직접)",("V",null)→"V"
    /// </summary>
    public static string Symbol(string role, string kind)
    {
        var shortLabel = ShortOf(role, kind);
        // SUBJ_C and OBJ_C have an empty Short, so ("SC","SUBJ_C") gives just "SC".
        return shortLabel.Length > 0 ? role + "(" + shortLabel + ")" : role;
    }

    /// <summary>
    /// 라벨 칸에 들어가는 짧은 표현(cf. Label은 서술 라벨). 종류가 없거나 메뉴에 없으면 빈 문자열.
    /// </summary>
    public static string ShortOf(string role, string kind) => string.IsNullOrEmpty(kind)
        ? ""
        : AllItemsOf(role).FirstOrDefault(x => x.Kind == kind)?.Short ?? "";

    /// <summary>
    /// A kind not found in any menu is returned as its own label.
    /// </summary>
    public static string LabelOf(string role, string kind) => AllItemsOf(role).FirstOrDefault(x => x.Kind == kind)?.Label ?? kind ?? "";

    /// <summary>
    /// Only trailing . ! ? , are removed, so inner punctuation stays part of a word.
    /// </summary>
    private static string Clean(string eng) => eng.Trim().TrimEnd('.', '!', '?', ',');
}
