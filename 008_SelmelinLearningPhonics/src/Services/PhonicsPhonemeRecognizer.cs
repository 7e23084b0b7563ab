using Selmelin.Learning.Kit.Audio.Scoring;

namespace Selmelin.Learning.Phonics.Services;

/// <summary>음소 모델 없이 도는 음소 인식기 — 올릴 모델이 없다.</summary>
public sealed class PhonicsPhonemeRecognizer : IPhonemeRecognizer
{
    public Task PreloadAsync() => Task.CompletedTask;
}
