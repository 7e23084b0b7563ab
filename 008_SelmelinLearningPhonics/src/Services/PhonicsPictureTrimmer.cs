/*
 * Crops the near-white or near-transparent border from a bitmap, leaves back a fifth of each
 * trimmed margin, and returns the original image on any failure. The image is converted to Bgra32
 * if needed and its pixels are copied out. A row scan then finds the content bounds, which are
 * padded and clamped to the image before cropping. Tiny images, images with no content rows and
 * crops that would keep the whole image also return the source.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Learning.Phonics.Services
{
    /// <summary>
    /// 그림 가장자리의 흰 여백을 잘라낸다. 실패하면 원본 그림을 그대로 돌려준다.
    /// </summary>
    public static class PhonicsPictureTrimmer
    {
        /// <summary>
        /// A pixel counts as white only when its blue, green and red bytes are all at least 242.
        /// </summary>
        private const int WhiteAt = 242;
        /// <summary>
        /// Pixels with alpha at or below 16 are treated as background, whatever their colour.
        /// </summary>
        private const int ClearAt = 16;

        /// <summary>잘라낸 여백 중 다시 남겨 두는 비율.</summary>
        private const double KeepRatio = 0.2;

        /// <summary>내용 줄로 보려면 필요한 흰색이 아닌 픽셀 수.</summary>
        private const int MinDots = 2;

        public static ImageSource Trim(BitmapSource source)
        {
            try
            {
                var bgra = source.Format == PixelFormats.Bgra32
                    ? source
                    : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);

                int w = bgra.PixelWidth, h = bgra.PixelHeight;
                // Images smaller than 8 pixels on either side are returned untouched.
                if (w < 8 || h < 8) return source;

                int stride = w * 4;
                var px = new byte[stride * h];
                bgra.CopyPixels(px, stride, 0);

                // left starts at w and right at -1, so if no row qualifies, right < left signals
                // that no content was found.
                int top = -1, bottom = -1, left = w, right = -1;
                for (int y = 0; y < h; y++)
                {
                    int row = y * stride;
                    int dots = 0, first = -1, last = -1;
                    for (int x = 0; x < w; x++)
                    {
                        int i = row + x * 4;
                        if (px[i + 3] <= ClearAt) continue;
                        if (px[i] >= WhiteAt && px[i + 1] >= WhiteAt && px[i + 2] >= WhiteAt) continue;
                        dots++;
                        if (first < 0) first = x;
                        last = x;
                    }
                    // A row with fewer than MinDots content pixels is ignored entirely, so it
                    // moves neither the vertical nor the horizontal bounds.
                    if (dots < MinDots) continue;

                    if (top < 0) top = y;
                    bottom = y;
                    if (first < left) left = first;
                    if (last > right) right = last;
                }
                if (top < 0 || right < left) return source;

                // Each side gives back 20% of its margin. For example, with w=100 and content in
                // columns 20..79: left becomes 20-4=16, right becomes 79+round(20*0.2)=83, and the
                // crop is 68 wide.
                left   = left   - (int)Math.Round(left   * KeepRatio);
                top    = top    - (int)Math.Round(top    * KeepRatio);
                right  = right  + (int)Math.Round((w - 1 - right)  * KeepRatio);
                bottom = bottom + (int)Math.Round((h - 1 - bottom) * KeepRatio);
                left   = Math.Max(0, left);
                top    = Math.Max(0, top);
                right  = Math.Min(w - 1, right);
                bottom = Math.Min(h - 1, bottom);

                int cw = right - left + 1, ch = bottom - top + 1;
                if (cw <= 0 || ch <= 0) return source;
                // Returning the source here avoids creating a crop identical to the original.
                if (cw >= w && ch >= h) return source;          // 잘라낼 것이 없다

                // The crop is taken from the converted bitmap, so a successful result is always
                // Bgra32 even when the source was another format.
                var cropped = new CroppedBitmap(bgra, new Int32Rect(left, top, cw, ch));
                // Freezing makes the crop unmodifiable and usable from threads other than the one
                // that created it.
                cropped.Freeze();
                return cropped;
            }
            catch (Exception ex)
            {
                AppLog.Warn("[PhonicsPictureTrimmer] 흰 여백 잘라내기 실패 — 원본 그대로 사용", ex);
                return source;
            }
        }
    }
}
