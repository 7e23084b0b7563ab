namespace Selmelin.Learning.Kit.Audio.Recording
{
    /// <summary>
    /// 마이크 1회 녹음 결과.
    /// </summary>
    public sealed class RecordingResult
    {
        /// <summary>마이크 장치가 없거나 권한/점유 문제로 녹음할 수 없으면 true.</summary>
        public bool MicPermissionDenied { get; set; }

        /// <summary>녹음 실패 시 오류 메시지.</summary>
        public string? ErrorMessage { get; set; }

        /// <summary>WAV 데이터가 있고 마이크 거부가 아니면 성공.</summary>
        public bool IsSuccess => WavData.Length != 0 && !MicPermissionDenied;

        /// <summary>녹음된 WAV 바이트 배열 (실패 시 빈 배열).</summary>
        public byte[] WavData { get; set; } = Array.Empty<byte>();
    }
}
