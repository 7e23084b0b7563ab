namespace Selmelin.WPF.Common.Models.Content.Phonics;

/// <summary>파닉스 번들 미디어 경로 단일 소스 — 과정 화면과 파닉스 테스트가 공유한다.
/// 전부 번들 루트 기준 상대 경로로, 호출부는 <c>BundlePath.Asset(path)</c>로 감싸 쓴다.</summary>
public static class PhonicsMediaPaths
{
    /// <summary>입모양 영상</summary>
    public static string MouthVideo(string val) => $"videos/phonics/mouth_mov/{val}.mp4";

    /// <summary>입모양 카드 이미지</summary>
    public static string MouthCard(string val) => $"images/phonics/mouth_card/mouth_{val}.png";

    /// <summary>단어 사진</summary>
    public static string WordPicture(string word) => $"images/phonics/pic/{word}.png";

    /// <summary>단어 단위 음원</summary>
    public static string WordSound(string word) => $"audios/phonics/words/{word}_e.mp3";

    /// <summary>문장 과정의 단어 음원 — <see cref="WordSound"/>와 별개 경로를 쓴다.</summary>
    public static string SentenceWordSound(string word) => $"audios/phonics/sentence/{word}_e.mp3";

    /// <summary>철자 발성 음원(<c>ani/</c>)</summary>
    public static string SpellingSound(string wordChoice) => $"audios/phonics/ani/{wordChoice}.mp3";

    /// <summary>글자 음원</summary>
    public static string LetterSound(string letter) => $"audios/phonics/letter/{letter}.mp3";
}
