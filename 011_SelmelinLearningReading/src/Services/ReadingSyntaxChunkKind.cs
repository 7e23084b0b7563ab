using System;
using System.Collections.Generic;
using System.Linq;
using Selmelin.WPF.Common.Models.Content.Syntax;

namespace Selmelin.Learning.Reading.Services;

/// <summary>
/// 구문 청크의 세부 종류(동사·보어·목적어·수식어) 분류 — 역할별 메뉴와 레벨별 결정론 판정 규칙.
/// 레벨이 올라갈수록 메뉴가 세분된다(L1 기본, L2 시제/목적어, L3 보어·절).
/// </summary>
public static class ReadingSyntaxChunkKind {
    public sealed record Item(string Kind, string Label, string Short);

    #region 표준 값 목록

    public const string VerbBe = "BE";
    public const string VerbGeneral = "GEN";
    public const string NounComplement = "NOUN";
    public const string AdjComplement = "ADJ";
    public const string PrepPhrase = "PREP";
    public const string AdverbPhrase = "ADVP";
    public const string Adverb = "ADV";

    /// <summary>수식어 판정 입력에서 절(종속 접속사)을 뜻하는 값 — L3 에서 부사절로 환산한다.</summary>
    public const string ClauseMark = "CLAUSE";

    // L3 종류

    /// <summary>L3 주격 보어.</summary>
    public const string SubjectComplement = "SUBJ_C";

    /// <summary>L3 목적격 보어.</summary>
    public const string ObjectComplement = "OBJ_C";

    /// <summary>L3 명사절 — 'that' 으로 시작하는 목적어.</summary>
    public const string NounClause = "NCL";

    /// <summary>L3 목적의 to.</summary>
    public const string PurposeTo = "TOV";

    /// <summary>L3 부사절.</summary>
    public const string AdverbClause = "ADVCL";

    // L2 동사 시제/어법

    /// <summary>L2 V(현재형)</summary>
    public const string VerbPresent = "PRES";

    /// <summary>L2 V(과거형)</summary>
    public const string VerbPast = "PAST";

    /// <summary>L2 V(미래형)</summary>
    public const string VerbFuture = "FUT";

    /// <summary>L2 V(현재진행형)</summary>
    public const string VerbPresentProgressive = "PRES_PROG";

    /// <summary>L2 V(과거진행형)</summary>
    public const string VerbPastProgressive = "PAST_PROG";

    /// <summary>L2 V(조동사)</summary>
    public const string VerbModal = "MODAL";

    /// <summary>L2 V(동사원형)</summary>
    public const string VerbBase = "BASE";

    // L2 목적어 종류

    /// <summary>L2 목적어(간접)</summary>
    public const string IndirectObject = "IO";

    /// <summary>L2 목적어(직접)</summary>
    public const string DirectObject = "DO";

    /// <summary>L1 역할별 종류 메뉴.</summary>
    static readonly IReadOnlyDictionary<string, IReadOnlyList<Item>> Menus =
        new Dictionary<string, IReadOnlyList<Item>> (StringComparer.Ordinal) {
            ["V"] = new[] {
                new Item (VerbBe, "be동사", "be"),
                new Item (VerbGeneral, "일반동사", "일반")
            },
            ["SC"] = new[] {
                new Item (NounComplement, "보어(명사)", "명사"),
                new Item (AdjComplement, "보어(형용사)", "형용사")
            },
            ["M"] = new[] {
                new Item (PrepPhrase, "전치사구", "전치사구"),
                new Item (AdverbPhrase, "부사구", "부사구"),
                new Item (Adverb, "부사", "부사")
            }
        };

    /// <summary>L2 역할별 종류 메뉴(V: 시제/어법, O: 간접/직접).</summary>
    static readonly IReadOnlyDictionary<string, IReadOnlyList<Item>> MenusFrom2 =
        new Dictionary<string, IReadOnlyList<Item>> (StringComparer.Ordinal) {
            ["V"] = new[] {
                new Item (VerbPresent, "V(현재형)", "현재형"),
                new Item (VerbPast, "V(과거형)", "과거형"),
                new Item (VerbFuture, "V(미래형)", "미래형"),
                new Item (VerbPresentProgressive, "V(현재진행형)", "현재진행형"),
                new Item (VerbPastProgressive, "V(과거진행형)", "과거진행형"),
                new Item (VerbModal, "V(조동사)", "조동사"),
                new Item (VerbBase, "V(동사원형)", "동사원형")
            },
            ["O"] = new[] {
                new Item (IndirectObject, "목적어(간접)", "간접"),
                new Item (DirectObject, "목적어(직접)", "직접")
            }
        };

    /// <summary>L3 역할별 종류 메뉴(SC: 주격/목적격 보어, O: 명사절 추가, M: 목적의 to·부사절 추가).</summary>
    static readonly IReadOnlyDictionary<string, IReadOnlyList<Item>> MenusFrom3 =
        new Dictionary<string, IReadOnlyList<Item>> (StringComparer.Ordinal) {
            ["SC"] = new[] {
                new Item (SubjectComplement, "주격 보어", ""),
                new Item (ObjectComplement, "목적격 보어", "")
            },
            ["O"] = new[] {
                new Item (IndirectObject, "목적어(간접)", "간접"),
                new Item (DirectObject, "목적어(직접)", "직접"),
                new Item (NounClause, "명사절", "명사절")
            },
            ["M"] = new[] {
                new Item (PrepPhrase, "전치사구", "전치사구"),
                new Item (AdverbPhrase, "부사구", "부사구"),
                new Item (Adverb, "부사", "부사"),
                new Item (PurposeTo, "목적의 to", "목적의 to"),
                new Item (AdverbClause, "부사절", "부사절")
            }
        };

    /// <summary>
    /// Roles without a menu get this shared empty list, never null.
    /// </summary>
    static readonly IReadOnlyList<Item> None = [];

    /// <summary>be동사 형들.</summary>
    public static readonly IReadOnlySet<string> BeForms = new HashSet<string> (StringComparer.OrdinalIgnoreCase) {
        "am", "is", "are", "was", "were", "be", "been", "being"
    };

    /// <summary>조동사 형들 — V 청크의 첫 단어가 이들이면 MODAL 로 판정.</summary>
    public static readonly IReadOnlySet<string> Modals = new HashSet<string> (StringComparer.OrdinalIgnoreCase) {
        "can", "could", "may", "might", "must", "should", "would"
    };
    #endregion

    /// <summary>L3 부터는 목적격 보어(OC) 역할을 보어(SC) 버튼으로 합친다.</summary>
    public static string ButtonOf(string role, int level) =>
        level >= 3 && role == "OC" ? "SC" : role;

    /// <summary>해당 역할의 버튼 메뉴(레벨에 맞는 L3 → L2 → L1 메뉴). 문장 형식(F)은 L2 부터 문장 형식 메뉴를 낸다.</summary>
    public static IReadOnlyList<Item> MenuOf(string role, int level = 1) {
        // Below L3, "OC" stays as it is and no table has that key, so it gets the empty menu.
        if (role == "OC") role = ReadingSyntaxChunkKind.ButtonOf (role, level);

        // The sentence-form role is checked before the tables; at L1 it has no menu.
        if (role == "F") return level < 2 ? None : ReadingSyntaxSentenceForm.Menu;
        // The lookup falls through per role, not per level: at L3 the V menu still comes from
        // MenusFrom2, and at L2 SC still gets the L1 menu.
        return
            level >= 3 && MenusFrom3.TryGetValue (role, out var m3) ? m3
            : level >= 2 && MenusFrom2.TryGetValue (role, out var m2) ? m2
            : Menus.TryGetValue (role, out var m) ? m
            : None;
    }

    /// <summary>해당 역할의 버튼 메뉴가 있는지 — kind 가 지정되면 그 종류가 어느 레벨의 메뉴에 속하는지까지 판정.</summary>
    public static bool HasMenu(string role, string kind = null) {
        if (kind != null) {
            return AllItemsOf (role).Any (x => x.Kind == kind);
        }

        // Without a kind, "OC" gives false because no table has its key, even though MenuOf gives
        // it the SC menu at L3.
        return Menus.ContainsKey (role) || MenusFrom2.ContainsKey (role) || MenusFrom3.ContainsKey (role) || role == "F";
    }

    /// <summary>해당 역할의 L1+L2+L3 메뉴 전체.</summary>
    static IEnumerable<Item> AllItemsOf(string role) =>
        MenuOf (role, 1).Concat (MenuOf (role, 2)).Concat (MenuOf (role, 3));

    /// <summary>that-절 판정 — 'that' 으로 시작하는 두 단어 이상의 청크.</summary>
    public static bool IsThatClause(string eng) {
        string[] w = Clean (eng).Split (' ', StringSplitOptions.RemoveEmptyEntries);
        // Two words are required, so a bare "that" is not a clause; Clean has already removed
        // trailing punctuation.
        return w is { Length: > 1 } && w[0].Equals ("that", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>to-부정사 판정 — 'to' 로 시작하는 두 단어 이상의 청크.</summary>
    public static bool IsToInfinitive(string eng) {
        string[] w = Clean (eng).Split (' ', StringSplitOptions.RemoveEmptyEntries);
        return w is { Length: > 1 } && w[0].Equals ("to", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>be동사 판정 — 청크의 모든 단어가 be동사 형(BeForms)인지.</summary>
    public static bool IsBeVerb(string eng) {
        string[] w = Clean (eng).Split (' ', StringSplitOptions.RemoveEmptyEntries);
        // An empty chunk is not a be verb, and neither is "has been", because "has" is not a be
        // form.
        return w is { Length: > 0 } && w.All (BeForms.Contains);
    }

    /// <summary>
    /// 청크별 종류 열 생성(결정론) — 역할(roles)에 따라 종류를 정한다.
    /// V 는 L1 에서 be/일반, L2 부터 시제/어법(<see cref="VerbFormOf"/>), O 는 L2 부터 간접/직접(목적어가 둘이면 첫째가 간접),
    /// L3 에서 'that' 으로 시작하면 명사절. SC 는 L3 미만에서 scKind(PERSON/THING → 명사, STATE → 형용사), L3 부터 주격 보어,
    /// OC 는 L3 부터 목적격 보어. M 은 mKind(쉼표 구분) 값을 차례로 쓰되 L3 에서는 절 표지를 부사절로, to-부사구를 목적의 to 로 환산한다.
    /// 그 외 역할은 빈 문자열.
    /// </summary>
    public static string[] KindsOf(
        string[] engChunks, string[] roles, string scKind, string mKind,
        string[] korChunks = null, int level = 1) {

        // A null mKind reads as no entries, and TrimEntries lets "PREP, ADV" match.
        string[] klist = (mKind ?? "").Split (',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        int mi = 0;
        // A single S anywhere in the sentence counts as the subject for every V chunk.
        bool S = roles.Contains ("S");
        int No = roles.Count (r => r == "O"); // 목적어가 둘이면 첫째를 간접, 나머지를 직접 목적어로 본다.
        int oi = 0;

        // The counter moves only when there are two or more O chunks. It moves even when the
        // that-clause check wins, so a that-clause that comes first of two objects still uses up
        // the indirect slot. Example: roles S V O O give IO then DO, and a single O gives DO.
        string ObjectKind (string c) => (No >= 2 && oi++ == 0 ? IndirectObject : DirectObject, level >= 3 && IsThatClause (c)) switch {
            (_, true) => NounClause,
            (var k, _) => k
        };

        string NextModifierKind (string c) {
            string t = mi < klist.Length ? klist[mi] : "";
            // The index moves on for every M chunk, matched or not, so mKind entries line up with
            // M chunks by position and missing entries give "".
            mi++;
            if (level >= 3) {
                if (t == ClauseMark) return AdverbClause;
                if (t == AdverbPhrase && IsToInfinitive (c)) return PurposeTo;
            }
            // Only L1 modifier kinds pass through; CLAUSE below L3 and any unknown value become
            // "".
            return Menus["M"].Any (x => x.Kind == t) ? t : "";
        }

        // ObjectKind and NextModifierKind advance counters inside this lambda, so the results
        // depend on one pass in chunk order, which ToArray below provides.
        return roles.Select ((role, i) => {
            // Roles past the end of the chunk arrays read an empty chunk; an empty V chunk gives
            // BASE at L2 and GEN at L1.
            string eng = i < engChunks.Length ? engChunks[i] : "";
            string kor = korChunks != null && i < korChunks.Length ? korChunks[i] : "";
            return role switch {
                "V" => level < 2 ? (IsBeVerb (eng) ? VerbBe : VerbGeneral) : VerbFormOf (eng, kor, S),

                "O" => level >= 2 ? ObjectKind (eng) : "",

                "SC" => level < 3
                    ? (scKind ?? "").Trim () switch { "PERSON" or "THING" => NounComplement, "STATE" => AdjComplement, _ => "" }
                    : SubjectComplement,

                "OC" => level >= 3 ? ObjectComplement : "",

                "M" => NextModifierKind (eng),

                _ => ""
            };
        }).ToArray ();
    }

    /// <summary>문장 단위 단축 — KindsOf(s.GetEngChunks(), s.GetSyntaxChunks(), ...).</summary>
    public static string[] KindsOf(Selmelin.WPF.Common.Models.Content.Syntax.SyntaxSentence s, int level = 1) =>
        KindsOf (s.GetEngChunks (), s.GetSyntaxChunks (), s.ScKind, s.MKind, s.GetKorChunks (), level);

    /// <summary>
    /// V 역할 청크의 시제/어법 종류 결정론 판정.
    /// 우선순위: 주어 없음 → BASE, 'will' 시작 → FUT, 조동사 시작 → MODAL, be + V-ing → PRES_PROG/PAST_PROG,
    /// 모두 be 형 → PRES/PAST, 그 외는 한글 청크가 과거 톤이면 PAST, 아니면 PRES.
    /// </summary>
    public static string VerbFormOf (string eng, string kor, bool hasSubject) {
        List<string> w = Clean (eng).Split (' ', StringSplitOptions.RemoveEmptyEntries).Select (x => x.ToLowerInvariant ()).ToList ();
        if (w.Count is > 1 && w[0] is "there" or "let's" or "let’s") w.RemoveAt (0); // 'There is' / "Let's go" 의 앞말은 동사 판정에서 뺀다.
        if (!hasSubject || w.Count == 0) return ReadingSyntaxChunkKind.VerbBase; // 주어 없는 동사(명령문 등)는 동사원형

        // "will" is not in Modals, so without this check "will go" would fall through to the
        // Korean tense check.
        if (w[0] == "will") return ReadingSyntaxChunkKind.VerbFuture;
        if (Modals.Contains (w[0])) return VerbModal;

        bool am = w[0] == "am" || w[0] == "is" || w[0] == "are";
        bool pa = w[0] == "was" || w[0] == "were";
        // Only the last word is checked, and only when am/is/are/was/were comes first: "is
        // running" gives PRES_PROG, "were eating" gives PAST_PROG.
        bool prog = w.Count > 1 && w[^1].EndsWith ("ing");
        if (prog && (am || pa)) return am ? VerbPresentProgressive : VerbPastProgressive;
        // The first word decides the tense here: "was" gives PAST, while "is" or "been" gives
        // PRES.
        if (w.All (BeForms.Contains)) return pa ? VerbPast : VerbPresent;
        if (ReadingSyntaxGuideLines.IsPastKor (kor)) return VerbPast;
        return VerbPresent;
    }

    #region 표시 기호/라벨

    /// <summary>청크의 짧은 표기 — 'role(short)', 짧은 표기가 없으면 role 그대로.</summary>
    public static string Symbol (string role, string kind) => ShortOf (role, kind) is var s and not "" ? $"{role}({s})" : role;
    /// <summary>
    /// AllItemsOf lists L1, then L2, then L3, and the first match wins, so a kind repeated across
    /// levels takes the earliest Short. The L3 complements have an empty Short, so Symbol returns
    /// the bare role: Symbol("SC", "SUBJ_C") is "SC", while Symbol("O", "IO") is "O(간접)".
    /// </summary>
    public static string ShortOf (string role, string kind) => string.IsNullOrEmpty (kind) ? "" : AllItemsOf (role).FirstOrDefault (x => x.Kind == kind)?.Short ?? "";

    /// <summary>청크 종류의 표시 라벨 — 메뉴 항목(Item.Label), 메뉴에 없으면 kind 그대로.</summary>
    public static string LabelOf (string role, string kind) => AllItemsOf (role).FirstOrDefault (x => x.Kind == kind)?.Label ?? kind ?? "";
    #endregion

    /// <summary>앞뒤 공백과 끝의 문장 부호('.'/'!'/'?'/',')를 떼어낸다 — 'I am a student.' → 'I am a student'.</summary>
    static string Clean (string eng) => eng.Trim ().TrimEnd ('.', '!', '?', ',');
}
