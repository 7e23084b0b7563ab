namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>주사위 하나의 구성 — 굴린 뒤 앞면에 오는 글자, 처음 앞면 글자, 모음 색, 처음부터 보이는지.</summary>
public class PhonicsCubeSpec
{
    public string Letter { get; init; } = "";
    public string FrontText { get; init; } = "";
    public bool IsVowel { get; init; }
    public bool IsRevealed { get; init; }
}
