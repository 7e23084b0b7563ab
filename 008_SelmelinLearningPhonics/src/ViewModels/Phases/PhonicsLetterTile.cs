using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels.Phases
{
    /// <summary>
    /// 글자 타일 하나의 모델. 누르면 글자 소리가 나오고 완료 상태가 된다.
    /// </summary>
    public class PhonicsLetterTile : BaseViewModel
    {
        public string Text { get; set; } = "";          // 화면에 크게 보이는 글자 (a, e, i, o, u, sh, ch, th, ng, wh, ck, kn, mb, ee, ea)
        public string SubText { get; set; } = "";       // 보조 표기 — th 의 발음 기호(/θ/, /ð/)

        public string SoundKey { get; set; } = "";      // 글자 소리 파일의 키

        public bool IsVowel { get; set; }               // 모음 타일이면 true

        public double TileWidth { get; set; }           // 타일 폭 — 보조 표기가 있으면 넓다

        public double GlyphSize { get; set; }           // 글자 폰트 크기 — 두 글자 이상이면 작다

        /// <summary>
        /// Only IsDone and IsPlaying raise change notifications. The other properties are set once
        /// when the tile is made.
        /// </summary>
        private bool _isDone;
        public bool IsDone                              // 이 글자를 누른 적이 있으면 true
        {
            get => _isDone;
            set => SetProperty(ref _isDone, value);
        }

        private bool _isPlaying;
        public bool IsPlaying                           // 현재 소리 재생 중이면 true
        {
            get => _isPlaying;
            set => SetProperty(ref _isPlaying, value);
        }
    }

    /// <summary>타일 한 줄.</summary>
    public class PhonicsLetterTileRow
    {
        public List<PhonicsLetterTile> Tiles { get; set; } = new();
    }
}
