using Selmelin.WPF.Common.Models.Content.Writing;

namespace Selmelin.Learning.Writing.ViewModels.Phases;

/// <summary>채점을 기다리는 패턴 말하기 녹음 한 개 — 몇 번째 문장인지, WAV, 그 패턴.</summary>
public sealed record WritingPatternSpeakingChunk(int Index, byte[] AudioPcm, WritingPatternSpeaking Pattern);
