/*
 * Backs the unit start card. SetUnit builds the title and the list of step display names. The
 * start and exit commands forward to OnStartRequested and OnExitRequested, and do nothing when
 * those are unset. The same display-name mapping is used by the unit end screen.
 */
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>유닛 시작 카드 — 유닛 제목과 스텝 목록, 시작/나가기.</summary>
public class PhonicsSessionStartViewModel : BaseViewModel
{
    public PhonicsSessionStartViewModel()
    {
        StartCommand = new RelayCommand(() => OnStartRequested?.Invoke());
        ExitCommand = new RelayCommand(() => OnExitRequested?.Invoke());
    }

    public Action? OnStartRequested { get; set; }
    public Action? OnExitRequested { get; set; }
    public RelayCommand StartCommand { get; }
    public RelayCommand ExitCommand { get; }

    private string _title = "";
    public string Title { get => _title; set => SetProperty(ref _title, value); }

    private List<string> _stepNames = new();
    public List<string> StepNames { get => _stepNames; set => SetProperty(ref _stepNames, value); }

    public void SetUnit(string courseTitle, int unitNo, string unitTitle, IReadOnlyList<PhonicsStep> steps)
    {
        // Trimming spaces and dots keeps empty parts tidy. An empty course title turns " · Unit 3
        // Letters" into "Unit 3 Letters", and an empty unit title drops the trailing space.
        Title = $"{courseTitle} · Unit {unitNo} {unitTitle}".Trim(' ', '·');
        // Names come from GetStudyTypeDisplayName, whose arms are tried top to bottom, so more
        // specific patterns must stay above broader ones. "phonicsRotation1" and
        // "phonicsRotation1test" match exactly, "phonicsRotation1V…" gives 글자 타일, and any other
        // "phonicsRotation…" gives 단어 주사위. "phonicsAnimation7…" is checked before
        // "phonicsAnimation…", and an unknown type is shown unchanged.
        StepNames = steps.Select(s => GetStudyTypeDisplayName(s.StudyType)).ToList();
    }

    /// <summary>StudyType을 머리말에 쓰는 이름으로 바꾼다 — 모르는 값은 그대로.</summary>
    public static string GetStudyTypeDisplayName(string studyType) => studyType switch
    {
        _ when studyType.StartsWith("phonicsWatch") => "영상 보기",
        "phonicsRotation1" => "글자 굴리기",
        "phonicsRotation1test" => "글자 확인",
        _ when studyType.StartsWith("phonicsRotation1V") => "글자 타일",
        _ when studyType.StartsWith("phonicsAnimation7") => "단어 크게 보기",
        _ when studyType.StartsWith("phonicsAnimation") => "글자 애니메이션",
        _ when studyType.StartsWith("phonicsCompare") => "소리 비교",
        _ when studyType.StartsWith("phonicsRotation") => "단어 주사위",
        "phonicsRead" or "phonicsPlus" => "읽기",
        _ when studyType.StartsWith("phonicsListen") => "듣기",
        _ when studyType.StartsWith("phonicsSentence") => "문장 만들기",
        _ when studyType.StartsWith("phonicsWords") => "단어 읽기",
        _ when studyType.StartsWith("phonicsBlankAll") => "빈칸 채우기",
        "phonicsBlankBb5" or "phonicsBlankFb" => "글자 쓰기",
        _ when studyType.StartsWith("phonicsBlank") => "빈칸 고르기",
        _ when studyType.StartsWith("phonicsCheck") => "확인하기",
        _ when studyType.StartsWith("phonicsChoice") => "글자 고르기",
        _ when studyType.StartsWith("phonicsDraw") => "선 잇기",
        _ => studyType
    };
}
