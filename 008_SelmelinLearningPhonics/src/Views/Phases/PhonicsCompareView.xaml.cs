/*
 * Animates the letters of one of two words, the short or the long item list, when the compare view
 * model asks. It can blink a range of letters, wipe a fill across the word with time split by
 * letter width, and zoom every letter out and back. The view hands three methods to the view model
 * as callbacks. Each method finds letters by walking the generated item containers for a Grid
 * whose second and third children are TextBlocks. The fill and zoom are awaitable and end by
 * waiting out their animation time, so the view model can run fill and then zoom in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelin.Learning.Phonics.ViewModels.Phases;

namespace Selmelin.Learning.Phonics.Views.Phases;

/// <summary>
/// PhonicsCompareView.xaml.cs
///
/// 「おなじところ」は色分けの TextBlock を文字ごとに点滅させ、
/// 「いっしょ！」では塗りを文字幅の比率で左から右へ流し、
/// つぎに文字を拡大してもとにもどします。
/// </summary>
public partial class PhonicsCompareView : UserControl
{
    /// <summary>点滅一周（明るくしてもとにもどす）を 500ms で行う。</summary>
    private static readonly TimeSpan BlinkHalf = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// 文字を拡大するときの倍率。
    /// </summary>
    private const double ZoomScale = 1.1;

    /// <summary>拡大の片道（400ms）。</summary>
    private static readonly TimeSpan ZoomHalf = TimeSpan.FromMilliseconds(400);

    public PhonicsCompareView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => AttachVm();
    }

    private PhonicsCompareViewModel? Vm
        => DataContext as PhonicsCompareViewModel;

    private void View_Loaded(object sender, RoutedEventArgs e)
    {
        AttachVm();
    }

    private void AttachVm()
    {
        if (Vm == null) return;
        // The callbacks are reassigned on every call, so a new view model and each reload both
        // point back at this view.
        Vm.BlinkGroupRequested = BlinkGroup;
        Vm.FillWordRequested = FillWordAsync;
        Vm.ZoomWordRequested = ZoomWordAsync;
        Vm.OnViewLoaded();
    }

    /// <summary>
    /// 指定の文字（左からかぞえて start 番目から length 文字）だけを点滅させる。
    /// </summary>
    private void BlinkGroup(bool isLeft, int start, int length)
    {
        ItemsControl host = isLeft ? ShortItems : LongItems;
        // Forcing layout first ensures the item containers exist and ActualWidth is measured
        // before they are read.
        host.UpdateLayout();
        List<(Grid root, TextBlock color, TextBlock src)> letters = CollectLetters(host);

        // Min clamps the range, so a length running past the end blinks only the letters that
        // exist.
        for (int i = start; i < Math.Min(start + length, letters.Count); i++)
        {
            BeginBlink(letters[i].color);
        }
    }

    /// <summary>
    /// 「いっしょ！」の塗り。文字幅の比率で時間を割りふり、
    /// 左の文字から順に塗りを流す。
    /// </summary>
    private async Task FillWordAsync(bool isLeft, double durationSec)
    {
        ItemsControl host = isLeft ? ShortItems : LongItems;
        host.UpdateLayout();
        List<(Grid root, TextBlock color, TextBlock src)> letters = CollectLetters(host);
        if (letters.Count == 0) return;

        // Example: widths 20, 30 and 50 over 2 s give start times 0, 0.4 and 1.0 s and spans of
        // 0.4, 0.6 and 1.0 s, so the edge moves at a steady speed. If every width is 0, each
        // letter counts as width 1 and gets an equal share.
        double totalW = letters.Sum(l => l.root.ActualWidth);
        if (totalW <= 0) totalW = letters.Count;
        double offset = 0;
        foreach ((Grid root, TextBlock color, TextBlock src) in letters)
        {
            // A letter with no measured width yet gets the average width.
            double w = root.ActualWidth > 0 ? root.ActualWidth : totalW / letters.Count;
            BeginReveal(src,
                TimeSpan.FromSeconds(durationSec * offset / totalW),
                TimeSpan.FromSeconds(durationSec * w / totalW));
            offset += w;
        }

        // 流れ終わり（durationSec 秒後）までまつ。
        await Task.Delay(TimeSpan.FromSeconds(durationSec));
    }

    /// <summary>
    /// 「いっしょ！」の仕上げ。塗りを消して色分けを明るくし、
    /// 文字ごとに拡大してもとにもどす。
    /// </summary>
    private async Task ZoomWordAsync(bool isLeft)
    {
        ItemsControl host = isLeft ? ShortItems : LongItems;
        host.UpdateLayout();
        foreach ((Grid root, TextBlock color, TextBlock src) in CollectLetters(host))
        {
            // Removing the running animation lets the local Opacity of 0 take effect, which hides
            // the fill layer.
            src.BeginAnimation(UIElement.OpacityProperty, null);
            src.OpacityMask = null;
            src.Opacity = 0;
            LightUp(color);
            BeginZoom(root);
        }

        // Two zoom halves plus a 50 ms margin gives 850 ms.
        await Task.Delay(ZoomHalf + ZoomHalf + TimeSpan.FromMilliseconds(50));
    }

    /// <summary>
    /// ItemsControl の各項目から、文字の Grid と、その 2 番目・3 番目の子の
    /// TextBlock（color・src）を順に取り出す。構造が合わない項目は飛ばす。
    /// </summary>
    private static List<(Grid root, TextBlock color, TextBlock src)> CollectLetters(ItemsControl host)
    {
        var list = new List<(Grid root, TextBlock color, TextBlock src)>();
        ItemContainerGenerator gen = host.ItemContainerGenerator;
        for (int i = 0; i < host.Items.Count; i++)
        {
            // Items whose container is not generated, or whose template differs, are skipped, so
            // list positions match item positions only when nothing is skipped.
            if (gen.ContainerFromIndex(i) is not ContentPresenter cp ||
                VisualTreeHelper.GetChildrenCount(cp) == 0) continue;
            if (VisualTreeHelper.GetChild(cp, 0) is not Grid root) continue;
            if (VisualTreeHelper.GetChildrenCount(root) < 3) continue;
            if (VisualTreeHelper.GetChild(root, 1) is not TextBlock color) continue;
            if (VisualTreeHelper.GetChild(root, 2) is not TextBlock src) continue;
            list.Add((root, color, src));
        }
        return list;
    }

    /// <summary>
    /// 指定の TextBlock の不透明度を 0 → 1 → 0 と一周させて点滅させる。
    /// </summary>
    private static void BeginBlink(TextBlock color)
    {
        // Drops any mask left by a fill so the whole letter blinks.
        color.OpacityMask = null;

        // AutoReverse runs 0 to 1 in 250 ms and back to 0, which ends the 500 ms cycle with the
        // letter hidden again.
        var a = new DoubleAnimation(0, 1, BlinkHalf)
        {
            AutoReverse = true,
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
        };
        color.BeginAnimation(UIElement.OpacityProperty, a);
    }

    /// <summary>
    /// OpacityMask のグラデーションを左から右へ動かし、begin から span の間に
    /// TextBlock を左から見せていく。
    /// </summary>
    private static void BeginReveal(TextBlock color, TimeSpan begin, TimeSpan span)
    {
        // 見える側（stop0）と見えない側（stop1）の境目をおなじオフセットで
        // 左から右へ動かす。
        var stop0 = new GradientStop(Colors.White, 0);
        // Both stops sit at the same offset, making a hard edge with opaque on the left and
        // transparent on the right; at offset 0 the letter starts fully hidden.
        var stop1 = new GradientStop(Colors.Transparent, 0);
        color.OpacityMask = new LinearGradientBrush(
            new GradientStopCollection { stop0, stop1 })
        {
            StartPoint = new Point(0, 0.5),
            EndPoint = new Point(1, 0.5)
        };
        // An earlier blink animation would override the local value, so it is removed first.
        color.BeginAnimation(UIElement.OpacityProperty, null);
        color.Opacity = 1;

        // Until BeginTime passes, both offsets stay at 0 and the letter stays hidden; sharing one
        // animation keeps the two stops together.
        var wipe = new DoubleAnimation(0, 1, span) { BeginTime = begin };
        stop0.BeginAnimation(GradientStop.OffsetProperty, wipe);
        stop1.BeginAnimation(GradientStop.OffsetProperty, wipe);
    }

    /// <summary>
    /// アニメーションとマスクをはずして TextBlock 全体を明るくする。
    /// </summary>
    private static void LightUp(TextBlock color)
    {
        // The animation is cleared first because it would otherwise hold Opacity regardless of the
        // assignment below.
        color.BeginAnimation(UIElement.OpacityProperty, null);
        color.OpacityMask = null;
        color.Opacity = 1;
    }

    /// <summary>
    /// 文字の Grid を拡大してからもとにもどす。
    /// </summary>
    private static void BeginZoom(Grid root)
    {
        // A fresh transform each time keeps repeated zooms from building on an earlier scale.
        var scale = new ScaleTransform(1, 1);
        root.RenderTransform = scale;
        // With no From value, it scales from the current 1 up to 1.1 and back over 800 ms.
        var grow = new DoubleAnimation(ZoomScale, ZoomHalf)
        {
            AutoReverse = true,
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
        };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
    }
}
