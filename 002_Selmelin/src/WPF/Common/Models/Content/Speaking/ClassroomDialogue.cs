/*
 * Holds one scripted classroom dialogue. Its student, teacher and friend lines each come in
 * English and Korean with an optional audio link. All values can be set only at initialization.
 */
namespace Selmelin.WPF.Common.Models.Content.Speaking;

// 3-3 Speaking "5단계 말하기" 교실 프레이밍 대화 한 개 (speaking_classroom_dialogues 한 행).
// AI 챗봇을 쓰지 않고, 정해진 대화 스크립트를 단계별로 재생한다.
public class ClassroomDialogue
{
    // DialogueKind
    public const string KindStudentFirst = "STUDENT_FIRST";
    public const string KindTeacherFirst = "TEACHER_FIRST";
    public const string KindFriendAsk = "FRIEND_ASK";
    public const string KindFriendSay = "FRIEND_SAY";
    public const string KindSolo = "SOLO";

    /// <summary>
    /// Lists the five dialogue kinds in a fixed order, from STUDENT_FIRST to SOLO.
    /// </summary>
    public static readonly string[] KindOrder =
    [
        KindStudentFirst, KindTeacherFirst, KindFriendAsk, KindFriendSay, KindSolo
    ];

    public int DialogueId { get; init; }
    public int ExpressionId { get; init; }
    public int OrderNo { get; init; }
    public int Stage { get; init; }
    public string DialogueKind { get; init; } = "";
    public string SituationQuestion { get; init; } = "";
    public string StudentEn { get; init; } = "";
    public string StudentKo { get; init; } = "";
    public string? StudentAudioUrl { get; init; }
    /// <summary>
    /// The teacher and friend lines are nullable, while the student lines default to empty text.
    /// </summary>
    public string? TeacherEn { get; init; }
    public string? TeacherKo { get; init; }
    public string? TeacherAudioUrl { get; init; }
    public string? FriendEn { get; init; }
    public string? FriendKo { get; init; }
    public string? FriendAudioUrl { get; init; }
}
