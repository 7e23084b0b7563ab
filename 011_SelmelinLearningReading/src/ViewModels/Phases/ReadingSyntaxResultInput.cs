using System.Collections.Generic;
using static Selmelin.Learning.Reading.Services.ReadingSyntaxRule;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Reading.ViewModels.Phases;

/// <summary>
/// One sentence's grading input: its text, the answer's chunk strings, the tag code and the result
/// judged for it.
/// </summary>
public class ReadingSyntaxResultInput {

    /// <summary>원본 문장 id</summary>
    public int SentenceId { get; set; }

    /// <summary>단계 종류</summary>
    public int StepType { get; set; }

    /// <summary>영어 원문</summary>
    public string EngText { get; set; } = "";

    /// <summary>영어 청크</summary>
    public string EngChunk { get; set; } = "";

    /// <summary>한글 청크</summary>
    public string KorChunk { get; set; } = "";

    /// <summary>구문 청크</summary>
    public string SyntaxChunk { get; set; } = "";

    /// <summary>태그 코드</summary>
    public string TagCode { get; set; } = "";

    /// <summary>리스트 구분(기본 '-')</summary>
    public string ListType { get; set; } = "-";

    /// <summary>판정 결과</summary>
    public ReadingSyntaxSentenceResult Result { get; set; } = new();
}

// ── 펼쳐 보기 줄의 모양 ───────────────────────────────────────────────────────

/// <summary>문장 하나의 펼쳐 보기 줄.</summary>
public class ReadingSyntaxResultLine : BaseViewModel {

    /// <summary>행 머리의 차례 번호</summary>
    public int Number { get; set; }


    /// <summary>
    /// Tells the view whether this line has a form row; FormAnswer and FormMine only matter when it
    /// is set.
    /// </summary>
    public bool HasForm { get; set; }

    /// <summary>구분이 맞았나</summary>
    public bool SyntaxCorrect { get; set; }
    /// <summary>한글 뜻이 맞았나</summary>
    public bool KorCorrect { get; set; }

    /// <summary>구분과 한글 뜻이 둘 다 맞았나</summary>
    public bool IsCorrect => SyntaxCorrect && KorCorrect;
    /// <summary>구분 진오 표시</summary>
    public string SyntaxMark => SyntaxCorrect ? "✓" : "✗";
    /// <summary>한글 뜻 진오 표시</summary>
    public string KorMark => KorCorrect ? "✓" : "✗";

    /// <summary>구문 점수</summary>
    public double Score { get; set; }
    /// <summary>점수×10이 80 이상이면 통과</summary>
    public bool IsPass => Score * 10 >= 80;

    /// <summary>구분이 틀렸으면 구분 줄을 펼친다</summary>
    public bool SynRowsOpen => !SyntaxCorrect;
    /// <summary>한글 뜻이 틀렸으면 뜻 줄을 펼친다</summary>
    public bool KorRowsOpen => !KorCorrect;

    /// <summary>영어 원문</summary>
    public string EngText { get; set; } = "";

    /// <summary>답 칸 셀</summary>
    public List<ReadingSyntaxResultCell> AnswerCells { get; set; } = [];
    /// <summary>제출 칸 셀</summary>
    public List<ReadingSyntaxResultCell> MineCells { get; set; } = [];

    public string FormAnswer { get; set; } = "";
    public string FormMine { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a line that never fills its form row shows no wrong-form mark.
    /// </summary>
    public bool IsFormCorrect { get; set; } = true;

    /// <summary>쪽지</summary>
    public List<string> Notes { get; set; } = [];

    /// <summary>한글 뜻 셀</summary>
    public List<ReadingSyntaxResultKorCell> KorCells { get; set; } = [];
    /// <summary>답과 제출을 나란히 맞춘 묶음</summary>
    public List<ReadingSyntaxCompareGroup> Groups { get; set; } = [];

    /// <summary>
    /// Notes about cuts, kept apart from Notes.
    /// </summary>
    public List<string> CutNotes { get; set; } = [];
}

/// <summary>펼쳐 보기 한글 뜻 칸의 셀 한 자리 — 답과 학생이 적은 뜻을 함께 보인다.</summary>
public class ReadingSyntaxResultKorCell {

    /// <summary>맞으면 ✓, 아니면 ✗</summary>
    public string Mark => IsCorrect ? "✓" : "✗";
    /// <summary>맞았나</summary>
    public bool IsCorrect { get; set; }
    /// <summary>답의 뜻</summary>
    public string Answer { get; set; } = "";
    /// <summary>학생이 적은 뜻</summary>
    public string Mine { get; set; } = "";
}

/// <summary>펼쳐 보기 칸의 맞춤 한 덩이</summary>
public class ReadingSyntaxCompareGroup {
    /// <summary>제출 조각</summary>
    public List<ReadingSyntaxComparePiece> Pieces { get; } = [];
    /// <summary>답 박스들</summary>
    public List<ReadingSyntaxCompareAnswer> Answers { get; } = [];
    /// <summary>제출 토큰들</summary>
    public List<ReadingSyntaxCompareMine>   Mines   { get; } = [];
    /// <summary>구분 칸의 박스</summary>
    public List<ReadingSyntaxCompareBox>    SynBoxes { get; } = [];
    /// <summary>한글 뜻 칸의 박스</summary>
    public List<ReadingSyntaxCompareBox>    KorBoxes { get; } = [];
    /// <summary>첫 구획</summary>
    public bool IsFirst { get; set; }

}

/// <summary>제출 조각의 한 덩이</summary>
public class ReadingSyntaxComparePiece {
    /// <summary>
    /// Marks whether this piece begins or ends on an answer box's boundary, so the view can draw
    /// box edges around submitted words.
    /// </summary>
    public bool AnswerStart { get; set; }
    public bool AnswerEnd   { get; set; }
    /// <summary>조각 글</summary>
    public string Words { get; set; } = "";
}

/// <summary>펼쳐 보기 제출 칸의 토큰 하나</summary>
public class ReadingSyntaxCompareMine {
    /// <summary>시작 자리</summary>
    public int From { get; set; }
    /// <summary>끝 자리</summary>
    public int To { get; set; }
    /// <summary>
    /// Ok, IsCut and KindWrong are separate flags, so one token can be right in span but wrong in
    /// kind.
    /// </summary>
    public bool Ok { get; set; }
    public bool IsCut { get; set; }
    public bool KindWrong { get; set; }
    public bool IsLeadOnly { get; set; }
    public bool CutBefore { get; set; }
    public string Code { get; set; } = "";
    public string RoleName { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Words { get; set; } = "";
    public string Chip { get; set; } = "";
    /// <summary>시작·끝 자리를 <paramref name="by"/>만큼 당긴 복사본을 만든다.</summary>
    public ReadingSyntaxCompareMine Shift(int by) {
        ReadingSyntaxCompareMine c = (ReadingSyntaxCompareMine)MemberwiseClone();
        // Subtracting rebases From and To onto a group's start: From 5 shifted by 5 becomes 0.
        c.From -= by;
        c.To -= by;
        return c;
    }
}

/// <summary>펼쳐 보기 답 칸의 박스 하나</summary>
public class ReadingSyntaxCompareAnswer {
    /// <summary>시작 자리</summary>
    public int From { get; set; }
    /// <summary>끝 자리</summary>
    public int To { get; set; }

    /// <summary>한글 뜻까지 맞았나</summary>
    public bool KorOk { get; set; }
    /// <summary>한글 뜻 답이 있나</summary>
    public bool HasKor { get; set; }
    public string Code { get; set; } = "";
    /// <summary>구문 구분 이름표(한글)</summary>
    public string RoleName { get; set; } = "";
    public string Kind { get; set; } = "";

    /// <summary>
    /// Marks a box that carries no syntax role, drawn as plain text instead of a labelled box.
    /// </summary>
    public bool IsPlain { get; set; }
    /// <summary>한글 뜻 답</summary>
    public string KorAnswer { get; set; } = "";
    /// <summary>학생이 적은 한글 뜻</summary>
    public string KorMine { get; set; } = "";
    /// <summary>시작·끝 자리를 <paramref name="by"/>만큼 당긴 복사본을 만든다.</summary>
    public ReadingSyntaxCompareAnswer Shift(int by) {
        ReadingSyntaxCompareAnswer c = (ReadingSyntaxCompareAnswer)MemberwiseClone();
        c.From -= by;
        c.To -= by;
        return c;
    }
}

/// <summary>펼쳐 보기 칸의 박스 구간</summary>
public class ReadingSyntaxCompareBox {
    /// <summary>시작 자리</summary>
    public int From { get; set; }
    /// <summary>끝 자리</summary>
    public int To { get; set; }
}

/// <summary>펼쳐 보기 칸을 이룬 셀 한 자리</summary>
public class ReadingSyntaxResultCell {

    /// <summary>
    /// A plain cell is drawn without a role code or symbol.
    /// </summary>
    public bool IsPlain { get; set; }
    /// <summary>틀린 자리</summary>
    public bool IsWrong { get; set; }
    /// <summary>한 줄의 첫 토큰</summary>
    public bool IsFirst { get; set; }
    public string Words { get; set; } = "";
    public string Code { get; set; } = "";
    public string Symbol { get; set; } = "";
}
