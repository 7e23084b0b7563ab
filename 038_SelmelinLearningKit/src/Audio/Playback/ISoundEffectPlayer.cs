/*
 * Lists the playable sound effects and the single-method interface that plays one.
 */
namespace Selmelin.Learning.Kit.Audio.Playback;

public enum SoundEffect
{
    Correct,
    Wrong,
    Complete,
    RecordingStart,   // 녹음 시작 신호음 (siri.mp3)
    RecordingStop,    // 녹음 종료 신호음 (recstop.mp3)
    Progress,
    Result,
    Submit,
    WrongTap,
    RecordComplete,
    MissionSuccess,
    Beep,
    BeepStart,

    /// <summary>
    /// These aliases reuse existing values, so Incorrect equals Wrong, and a lookup keyed by an
    /// alias finds the original member's entry.
    /// </summary>
    RecordingStarted = RecordingStart,
    RecordingStopped = RecordingStop,
    Incorrect = Wrong,
    TaskCompleted = Complete,
}

public interface ISoundEffectPlayer
{
    void Play(SoundEffect effect);
}
