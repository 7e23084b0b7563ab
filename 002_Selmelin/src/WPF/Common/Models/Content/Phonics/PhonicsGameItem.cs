namespace Selmelin.WPF.Common.Models.Content.Phonics;

public class PhonicsGameItem
{
    public long GameId { get; set; }
    public string GroupCode { get; set; } = "";
    public string ItemType { get; set; } = "";    // TEXT / TEXT_ANG / AUDIO_SINGLE / AUDIO_WORD / GALLERY / GALLERY_DICTATION
    public string Answer { get; set; } = "";
    public string SoundKey { get; set; } = "";
    public string SoundGroup { get; set; } = "";
    public string Options { get; set; } = "";     // 쉼표 구분 보기 목록, 파싱 시 trim 처리

    /// <summary>
    /// Trims each entry and drops empty ones; for example "a, ,b" gives ["a", "b"].
    /// </summary>
    public string[] OptionList =>
        string.IsNullOrWhiteSpace(Options)
            ? Array.Empty<string>()
            : Options.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
