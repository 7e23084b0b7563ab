/*
 * Builds and plays an animation that assembles a word from its body and its prefix and suffix
 * parts, then takes it apart again and then removes the colour. The host view model arrives as the
 * DataContext, and each CurrentWord change calls Rebuild. Rebuild throws away the previous visuals
 * and creates one Piece per part. It then queues PlayAsync to run after the first layout pass.
 * PlayAsync runs three timed phases, pausing at a tap gate after each part is joined. While it
 * runs, a per-frame render hook keeps the labels and the meaning box centred over the moving word
 * boxes. Cancel is the single teardown path used by rebuilds and unloads.
 */
using Selmelin.Learning.Word.ViewModels.Phases;
using Selmelin.WPF.Common.Helpers.Parsers;
using Selmelin.WPF.Common.Models.Content.Word;
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.Services.System;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Selmelin.Learning.Word.Views.Phases.Controls;

public partial class WordBuildControl : UserControl
{
    /// <summary>
    /// Default card height is 560 device-independent units; nothing in this class reads the value,
    /// so it is exposed only for bindings.
    /// </summary>
    public static readonly DependencyProperty CardHeightProperty =
        DependencyProperty.Register(nameof(CardHeight), typeof(double), typeof(WordBuildControl),
            new PropertyMetadata(560d));

    public double CardHeight
    {
        get => (double)GetValue(CardHeightProperty);
        set => SetValue(CardHeightProperty, value);
    }

    private const double WordFontSize = 72;
    private const double LabelFontSize = 22;
    private const double MeaningFontSize = 28;
    private const double CanvasTop = 8;

    private static readonly FontFamily WordFont = new(
        "pack://application:,,,/Selmelin.WPF.Common;component/Resources/Fonts/#Poppins");

    /// <summary>
    /// Host that supplies CurrentWord and BuildAutoMode and is told when playback ends; it is set
    /// by DataContext changes and by Loaded, and cleared on Unload.
    /// </summary>
    private IWordBuildHost? _host;
    /// <summary>
    /// Cancellation source of the playback that is currently running. PlayAsync replaces it and
    /// Cancel cancels it; only the run that still owns it may null it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Pending tap wait; TapGate completes it, and Cancel or the token cancels it.
    /// </summary>
    private TaskCompletionSource<bool>? _gate;
    /// <summary>
    /// Queued start from Rebuild, aborted by Cancel so a stale start cannot play over a newer
    /// rebuild.
    /// </summary>
    private System.Windows.Threading.DispatcherOperation? _pendingStart;
    /// <summary>
    /// Prevents the Rendering handler from being attached twice or detached when it is not
    /// attached.
    /// </summary>
    private bool _renderHooked;

    // 테마 색상 — 재구성 때 리소스에서 읽는다.
    private Color _prefixTx, _prefixBg, _suffixTx, _suffixBg, _plainTx, _labelTx, _mutedTx,
                  _boxBg, _boxLine, _boxAccent;
    /// <summary>
    /// Font for labels and meanings, taken from the AppFont resource; it stays null when the
    /// resource is missing or is not a FontFamily.
    /// </summary>
    private FontFamily? _korFont;

    // 애니메이션 대상 — 재구성 때마다 새로 만든다.
    private readonly List<Piece> _pieces = new();
    /// <summary>
    /// The body piece, which is the only piece whose Part is null; PlayAsync does nothing while it
    /// is null.
    /// </summary>
    private Piece? _body;
    private Border? _meaningBox;
    private TextBlock? _meaningText;
    /// <summary>
    /// One brush per segment of the current meaning, kept so that phase three can animate them all
    /// to the plain colour; every SetMeaning and SetMeaningQuestion call clears the list.
    /// </summary>
    private readonly List<SolidColorBrush> _meaningBrushes = new();
    /// <summary>
    /// Boxes joined so far, body first; the meaning box is centred over their combined horizontal
    /// span.
    /// </summary>
    private readonly List<FrameworkElement> _assembled = new();
    /// <summary>
    /// Visual state for one part: the word box and its text brush, the slide transform, the gloss
    /// label, and the margin that holds the part apart from the body.
    /// </summary>
    private sealed class Piece
    {
        public WordBuildPart? Part;            // null 이면 기본형(베이스)
        public Grid Box = null!;
        public TextBlock Text = null!;
        public SolidColorBrush Brush = null!;
        public TranslateTransform Slide = null!;
        public Border Label = null!;
        /// <summary>
        /// Gap from the body while apart: 48 on the right for a prefix, 48 on the left for a
        /// suffix, and zero for the body; phase two animates back to it.
        /// </summary>
        public Thickness ApartMargin;
        public bool IsBody => Part == null;
    }

    public WordBuildControl()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Attaches only when no host is set, so a host already attached by DataContextChanged is not
    /// subscribed twice; after Unloaded has cleared _host, this restores the subscription and
    /// replays.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_host != null || DataContext is not IWordBuildHost h) return;
        _host = h;
        _host.PropertyChanged += OnHostPropertyChanged;
        Rebuild(_host.CurrentWord);
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribes from the old host before switching so that a replaced view model no longer
        // triggers rebuilds.
        if (e.OldValue is IWordBuildHost old) old.PropertyChanged -= OnHostPropertyChanged;
        _host = e.NewValue as IWordBuildHost;
        if (_host != null)
        {
            _host.PropertyChanged += OnHostPropertyChanged;
            Rebuild(_host.CurrentWord);
        }
        else
        {
            // A null or non-host DataContext still rebuilds so that the previous word's visuals
            // and playback are cleared.
            Rebuild(null);
        }
    }

    private void OnHostPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a CurrentWord change restarts playback; other host properties are ignored.
        if (e.PropertyName == nameof(IWordBuildHost.CurrentWord) && sender is IWordBuildHost h)
            Rebuild(h.CurrentWord);
    }

    private void OnReplayClick(object sender, RoutedEventArgs e) => Rebuild(_host?.CurrentWord);

    /// <summary>
    /// Cancels playback and the render hook and drops the host; OnLoaded can reattach it later.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        Cancel();
        if (_host != null)
        {
            _host.PropertyChanged -= OnHostPropertyChanged;
            _host = null;
        }
    }

    // 코드로 만드는 UI 의 색은 리소스에서 읽고, 없으면 기본색을 쓴다.
    private void ResolveResources()
    {
        _prefixTx = Col("StudentWordBuildPrefixTx", Color.FromRgb(163, 45, 45));
        _prefixBg = Col("StudentWordBuildPrefixBg", Color.FromRgb(252, 235, 235));
        _suffixTx = Col("StudentWordBuildSuffixTx", Color.FromRgb(24, 95, 165));
        _suffixBg = Col("StudentWordBuildSuffixBg", Color.FromRgb(230, 241, 251));
        _plainTx = Col("StudentWordBuildPlainTx", Color.FromRgb(31, 31, 30));
        _labelTx = Col("StudentWordBuildLabelTx", Color.FromRgb(95, 94, 90));
        _mutedTx = Col("StudentWordBuildMutedTx", Color.FromRgb(136, 135, 128));
        _boxBg = Col("StudentWordBuildBoxBg", Colors.White);
        _boxLine = Col("StudentWordBuildBoxLine", Color.FromRgb(219, 219, 219));
        _boxAccent = Col("StudentWordBuildBoxAccent", Color.FromRgb(133, 183, 235));
        _korFont = TryFindResource("AppFont") as FontFamily;
    }

    /// <summary>
    /// Uses the resource colour only when the key resolves to a SolidColorBrush; any other resource
    /// type, or no resource, gives the fallback.
    /// </summary>
    private Color Col(string key, Color fallback) =>
        TryFindResource(key) is SolidColorBrush b ? b.Color : fallback;

    // ── 재구성 ────────────────────────────────────────────

    private void Rebuild(SessionWordItem? word)
    {
        // Cancel runs first so the old playback stops touching visuals before they are removed;
        // its awaits throw, and its finally keeps the new run's state.
        Cancel();
        PartsPanel.Children.Clear();
        LabelCanvas.Children.Clear();
        _pieces.Clear();
        _assembled.Clear();
        _meaningBrushes.Clear();
        _body = null;
        _meaningBox = null;
        _meaningText = null;
        PhaseText.Text = "1. 조립";

        WordItem? content = word?.Content;
        // Without build data the control stays empty, with only the step-one heading showing, and
        // nothing is queued.
        if (content is not { HasBuild: true }) return;

        // Colours are resolved again on every rebuild so that the new visuals follow the current
        // theme resources.
        ResolveResources();

        // 접두사는 역순으로 놓아 먼저 붙는 것이 본체 곁에 오게 한다.
        var prefix = content.BuildParts.Where(p => p.IsPrefix).OrderByDescending(p => p.AttachOrder);
        var suffix = content.BuildParts.Where(p => !p.IsPrefix).OrderBy(p => p.AttachOrder);

        foreach (WordBuildPart p in prefix) AddPiece(content, p);
        AddPiece(content, null);                          // 본체
        foreach (WordBuildPart p in suffix) AddPiece(content, p);

        BuildMeaningBox();

        // 첫 레이아웃 뒤에 재생한다 — 라벨·박스 폭을 잰 뒤여야 정중앙에 놓인다.
        _pendingStart = Dispatcher.BeginInvoke(new Action(() =>
                               {
                                   UpdatePositions();
                                   // The task is not awaited; PlayAsync handles its own errors and
                                   // cancellation.
                                   _ = PlayAsync();
                               }),
                               System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Creates one word box and its gloss label; a null part means the body, which is visible from
    /// the start and has a transparent label background.
    /// </summary>
    private void AddPiece(WordItem content, WordBuildPart? part)
    {
        bool isBody = part == null;
        var brush = new SolidColorBrush(isBody ? _plainTx :
                                        part!.IsPrefix ? _prefixTx : _suffixTx);

        var text = new TextBlock
        {
            Text = isBody ? content.BuildBody : part!.PartText,
            FontFamily = WordFont,
            FontSize = WordFontSize,
            FontWeight = FontWeights.Medium,
            Foreground = brush,
            VerticalAlignment = VerticalAlignment.Bottom
        };

        var slide = new TranslateTransform();
        var box = new Grid
        {
            RenderTransform = slide,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        box.Children.Add(text);

        var apart = new Thickness(0);
        if (!isBody)
        {
            box.Opacity = 0;
            // 떨어진 자리에서 본체 쪽으로 미끄러져 들어오도록 시작 위치를 어긋나게 둔다.
            if (part!.IsPrefix) { apart = new Thickness(0, 0, 48, 0); slide.X = -24; }
            else { apart = new Thickness(48, 0, 0, 0); slide.X = 24; }
            box.Margin = apart;
        }
        PartsPanel.Children.Add(box);

        var label = new TextBlock
        {
            Text = isBody ? content.BuildBodyGloss : part!.PartGloss,
            FontFamily = _korFont,
            FontSize = LabelFontSize,
            Foreground = new SolidColorBrush(isBody ? _labelTx :
                                             part!.IsPrefix ? _prefixTx : _suffixTx)
        };
        var labelBox = new Border
        {
            Child = label,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 4, 12, 4),
            Background = isBody ? Brushes.Transparent :
                         new SolidColorBrush(part!.IsPrefix ? _prefixBg : _suffixBg),
            Opacity = isBody ? 1 : 0,
            IsHitTestVisible = false
        };
        Canvas.SetTop(labelBox, CanvasTop);
        LabelCanvas.Children.Add(labelBox);

        var piece = new Piece
        {
            Part = part, Box = box, Text = text, Brush = brush,
            Slide = slide, Label = labelBox, ApartMargin = apart
        };
        _pieces.Add(piece);
        if (isBody) _body = piece;
    }

    /// <summary>
    /// Creates the single meaning box, hidden at first and focusable so that Space or Enter can
    /// pass the tap gate, just as a click does.
    /// </summary>
    private void BuildMeaningBox()
    {
        _meaningText = new TextBlock
        {
            FontFamily = _korFont,
            FontSize = MeaningFontSize,
            FontWeight = FontWeights.Medium,
            VerticalAlignment = VerticalAlignment.Center
        };
        _meaningBox = new Border
        {
            Child = _meaningText,
            Background = new SolidColorBrush(_boxBg),
            BorderBrush = new SolidColorBrush(_boxLine),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(20, 6, 20, 6),
            Opacity = 0,
            Focusable = true
        };
        _meaningBox.MouseLeftButtonUp += (_, _) => TapGate();
        _meaningBox.KeyDown += (_, e) =>
        {
            // Handled stops Space or Enter from also activating another control.
            if (e.Key is Key.Space or Key.Enter) { TapGate(); e.Handled = true; }
        };
        Canvas.SetTop(_meaningBox, CanvasTop);
        LabelCanvas.Children.Add(_meaningBox);
    }

    // ── 재생 ─────────────────────────────────────────────

    private async Task PlayAsync()
    {
        // Returns when Rebuild found no build data or when the queued start runs on an empty
        // control.
        if (_body == null || _meaningBox == null) return;

        // The local copy lets the finally block tell whether a later PlayAsync has replaced _cts.
        var cts = _cts = new CancellationTokenSource();
        var ct = cts.Token;
        HookRender(true);

        try
        {
            // 단계 1: 붙는 순서대로 조각을 본체에 붙인다. 한 반복 = 하나의 (의미, 형태) 쌍.
            var all = _pieces.Where(p => !p.IsBody).OrderBy(p => p.Part!.AttachOrder).ToList();
            _assembled.Clear();
            _assembled.Add(_body.Box);

            for (int i = 0; i < all.Count; i++)
            {
                Piece pc = all[i];
                WordBuildPart part = pc.Part!;

                // The first part waits 700 ms so that the body is seen alone; later parts wait
                // 1200 ms after the previous meaning.
                await Delay(i == 0 ? 700 : 1200, ct);        // 본체가 중심에 홀로 있는 첫 호흡
                Fade(pc.Box, 1, 900);
                AnimateX(pc.Slide, 0, 900);                  // 미끄러져 들어간다
                await Delay(800, ct);
                Fade(pc.Label, 1, 350);                      // 뜻 표지가 페이드인
                await Delay(1100, ct);

                AnimateMargin(pc.Box, new Thickness(0), 900);   // 조각이 본체 곁으로 모인다
                // The list is sorted by AttachOrder, so Take(i + 1) holds exactly the parts joined
                // so far, including this one.
                ApplySurface(all.Take(i + 1));
                await Delay(1100, ct);
                Fade(pc.Label, 0, 350);
                Fade(_body.Label, 0, 350);
                Fade(_meaningBox, 0, 350);
                // The 380 ms wait is slightly longer than the 350 ms fade, so the box is invisible
                // when its text changes; the same pattern is used at every meaning swap.
                await Delay(380, ct);

                _assembled.Add(pc.Box);
                SetMeaningQuestion();
                Fade(_meaningBox, 1, 350);

                // A tap that arrives before the gate exists is lost, because TapGate does nothing
                // while _gate is null.
                await WaitGateAsync(ct);                     // 탭(자동 모드면 1.8초 뒤에도) 진행

                Fade(_meaningBox, 0, 350);
                await Delay(380, ct);
                SetMeaning(part.LiteralMeaning);
                Fade(_meaningBox, 1, 350);

                // The polished meaning is optional; when it is present it replaces the literal
                // meaning after 1.5 s.
                if (!string.IsNullOrEmpty(part.PolishedMeaning))
                {
                    await Delay(1500, ct);
                    Fade(_meaningBox, 0, 350);
                    await Delay(380, ct);
                    SetMeaning(part.PolishedMeaning);
                    Fade(_meaningBox, 1, 350);
                }
            }

            await Delay(1600, ct);

            // 단계 2: 다시 나누어 보여 준다 — 조각 + 라벨 + '본체'.
            PhaseText.Text = "2. 다시 쪼개 보기";
            Fade(_meaningBox, 0, 350);
            Fade(_body.Label, 1, 350);
            // Phase two moves every part back to its apart margin and shows all labels for 2.8 s,
            // then closes the gaps again.
            foreach (Piece pc in all)
            {
                AnimateMargin(pc.Box, pc.ApartMargin, 900);
                Fade(pc.Label, 1, 350);
            }
            await Delay(2800, ct);

            Fade(_body.Label, 0, 350);
            foreach (Piece pc in all)
            {
                AnimateMargin(pc.Box, new Thickness(0), 900);
                Fade(pc.Label, 0, 350);
            }
            await Delay(1000, ct);

            // The closing meaning prefers the polished text of the part with the highest
            // AttachOrder and falls back to its literal text.
            Piece last = all[^1];                           // 마지막 조각의 뜻으로 닫는다
            SetMeaning(string.IsNullOrEmpty(last.Part!.PolishedMeaning)
                       ? last.Part.LiteralMeaning : last.Part.PolishedMeaning);
            Fade(_meaningBox, 1, 350);
            await Delay(1500, ct);

            // 단계 3: 색을 걷는다 — 접두사·접미사와 뜻을 기본 글자색으로.
            PhaseText.Text = "3. 색 없이 보기";
            // Only the word brushes and the meaning segment brushes fade to plain; label colours
            // are left alone because the labels are already hidden.
            foreach (Piece pc in all) AnimateColor(pc.Brush, _plainTx, 1600);
            foreach (SolidColorBrush b in _meaningBrushes) AnimateColor(b, _plainTx, 1600);
            await Delay(1600, ct);

            // Reached only when every phase finished without cancellation; the host then decides
            // what comes next.
            _host?.OnBuildPlaybackCompleted();
        }
        catch (OperationCanceledException)
        {
            // 재구성·언로드로 취소됨 — 다음 재생이 이미 화면을 다시 만들었다.
        }
        catch (Exception ex)
        {
            // 조립은 보조 게임이다 — 멈추더라도 학습은 계속 간다.
            AppLog.Warn("[WordBuild] 조립 재생 오류 — 학습은 계속", ex);
            // The host is told of completion on error as well, so the session does not stall when
            // the animation fails.
            _host?.OnBuildPlaybackCompleted();
        }
        finally
        {
            // 새 Task 가 돌기 시작한 뒤에는 그 쪽 자원을 건드리지 않는다 — 자기 것을 버릴 때만 뗀다.
            if (ReferenceEquals(_cts, cts))
            {
                _gate = null;
                HookRender(false);
                _cts = null;
            }
            cts.Dispose();
        }
    }

    /// <summary>
    /// Safe to call when nothing is running. It cancels the gate first, so a non-auto wait fails at
    /// once; it aborts a queued start that has not run yet, and it detaches the hook.
    /// </summary>
    private void Cancel()
    {
        _gate?.TrySetCanceled();
        _gate = null;
        _pendingStart?.Abort();
        _pendingStart = null;
        // The catch covers a source that its own task has already disposed in its finally block.
        try { _cts?.Cancel(); }
        catch (ObjectDisposedException) { }
        HookRender(false);
    }

    private static Task Delay(int ms, CancellationToken ct) => Task.Delay(ms, ct);

    // 자동 모드면 탭하거나 1.8초가 지나면 진행하고, 아니면 탭을 기다린다.
    private async Task WaitGateAsync(CancellationToken ct)
    {
        // RunContinuationsAsynchronously stops TapGate's TrySetResult from resuming the playback
        // inside the click or key handler.
        var gate = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _gate = gate;
        SetAccent(true);
        try
        {
            if (_host?.BuildAutoMode == true)
            {
                // WhenAny does not throw when the delay is cancelled, so the explicit check turns
                // cancellation into OperationCanceledException.
                await Task.WhenAny(gate.Task, Task.Delay(1800, ct));
                ct.ThrowIfCancellationRequested();
            }
            else
            {
                // The registration turns token cancellation into a cancelled gate, and await then
                // throws TaskCanceledException, which PlayAsync catches.
                using var reg = ct.Register(() => gate.TrySetCanceled());
                await gate.Task;
            }
        }
        finally
        {
            // Clears the field only when it still holds this gate, so a newer gate is not dropped.
            if (ReferenceEquals(_gate, gate)) _gate = null;
            SetAccent(false);
        }
    }

    private void TapGate() => _gate?.TrySetResult(true);

    // ── 텍스트 ────────────────────────────────────────────

    private void SetMeaningQuestion()
    {
        if (_meaningText == null) return;
        _meaningText.Inlines.Clear();
        _meaningBrushes.Clear();
        // A plain question mark with a smaller, muted hint asks the user to tap before the meaning
        // is shown.
        _meaningText.Inlines.Add(new Run("?") { Foreground = new SolidColorBrush(_plainTx) });
        _meaningText.Inlines.Add(new Run("  눌러서 확인")
        {
            Foreground = new SolidColorBrush(_mutedTx),
            FontSize = 16,
            FontWeight = FontWeights.Normal
        });
    }

    // 뜻 문자열을 파서로 나눠 접두사·접미사 부분을 물들인다.
    private void SetMeaning(string markup)
    {
        if (_meaningText == null) return;
        _meaningText.Inlines.Clear();
        _meaningBrushes.Clear();
        // Each segment gets its own brush, coloured by its side; this is what lets phase three
        // fade the parts of the meaning separately.
        foreach (MeaningMarkupParser.Segment seg in MeaningMarkupParser.Parse(markup))
        {
            _meaningBrushes.Add(new SolidColorBrush(seg.Side switch
            {
                MeaningMarkupParser.Side.Prefix => _prefixTx,
                MeaningMarkupParser.Side.Suffix => _suffixTx,
                _ => _plainTx
            }));
            _meaningText.Inlines.Add(new Run(seg.Text) { Foreground = _meaningBrushes[^1] });
        }
    }

    private void SetAccent(bool on)
    {
        if (_meaningBox == null) return;
        _meaningBox.BorderBrush = new SolidColorBrush(on ? _boxAccent : _boxLine);
        _meaningBox.Cursor = on ? Cursors.Hand : null;
        // Focus is taken only while the gate is open, so that keys reach the meaning box's KeyDown
        // handler.
        if (on) _meaningBox.Focus();   // 스페이스·엔터 입력을 받도록
    }

    // 붙으면서 철자가 바뀌는 경우 본체 글자를 바뀐 형태로 고쳐 쓴다.
    private void ApplySurface(IEnumerable<Piece> assembledParts)
    {
        if (_body == null) return;
        var list = assembledParts.ToList();
        Piece? orthographic = list.LastOrDefault(p => !string.IsNullOrEmpty(p.Part!.SurfaceAfter));
        if (orthographic == null) return;

        string s = orthographic.Part!.SurfaceAfter!;
        int upTo = orthographic.Part.AttachOrder;
        foreach (Piece p in list.Where(p => p.Part!.AttachOrder <= upTo && p.Part.IsPrefix)
                                .OrderByDescending(p => p.Part!.AttachOrder))
            if (s.StartsWith(p.Part!.PartText, StringComparison.OrdinalIgnoreCase))
                s = s[p.Part.PartText.Length..];
        foreach (Piece p in list.Where(p => p.Part!.AttachOrder <= upTo && !p.Part.IsPrefix)
                                .OrderByDescending(p => p.Part!.AttachOrder))
            if (s.EndsWith(p.Part!.PartText, StringComparison.OrdinalIgnoreCase))
                s = s[..^p.Part.PartText.Length];

        // If stripping leaves nothing, the body keeps its previous text.
        if (s.Length > 0) _body.Text.Text = s;
    }

    // ── 애니메이션 ────────────────────────────────────────

    private static IEasingFunction Ease => new CubicEase { EasingMode = EasingMode.EaseInOut };

    /// <summary>
    /// Each BeginAnimation replaces any running animation on that property and keeps the final
    /// value, which is why later fades continue from the current opacity.
    /// </summary>
    private static void Fade(UIElement el, double to, int ms) =>
        el.BeginAnimation(OpacityProperty, new DoubleAnimation
        {
            To = to,
            Duration = TimeSpan.FromMilliseconds(ms),
            EasingFunction = Ease
        });

    private static void AnimateX(TranslateTransform tt, double to, int ms) =>
        tt.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation
        {
            To = to,
            Duration = TimeSpan.FromMilliseconds(ms),
            EasingFunction = Ease
        });

    private static void AnimateMargin(FrameworkElement el, Thickness to, int ms) =>
        el.BeginAnimation(MarginProperty, new ThicknessAnimation
        {
            To = to,
            Duration = TimeSpan.FromMilliseconds(ms),
            EasingFunction = Ease
        });

    private static void AnimateColor(SolidColorBrush brush, Color to, int ms) =>
        brush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation
        {
            To = to,
            Duration = TimeSpan.FromMilliseconds(ms),
            EasingFunction = Ease
        });

    // 글자가 박스 폭에 따라 움직이므로 라벨·박스 위치를 매 프레임 다시 잰다.
    private void HookRender(bool on)
    {
        if (on && !_renderHooked) { CompositionTarget.Rendering += OnRendering; _renderHooked = true; }
        else if (!on && _renderHooked) { CompositionTarget.Rendering -= OnRendering; _renderHooked = false; }
    }

    private void OnRendering(object? sender, EventArgs e) => UpdatePositions();

    private void UpdatePositions()
    {
        // The guard skips the work before load and after unload, and while no word is built.
        if (!IsLoaded || _pieces.Count == 0) return;
        try
        {
            foreach (Piece p in _pieces)
            {
                var (left, right) = BoundsOf(p.Box);
                // Centres each label on its box's current horizontal span, including the slide
                // transform and margin animation.
                Canvas.SetLeft(p.Label, (left + right) / 2 - p.Label.ActualWidth / 2);
            }
            if (_meaningBox != null && _assembled.Count > 0)
            {
                double l = double.PositiveInfinity, r = double.NegativeInfinity;
                foreach (FrameworkElement el in _assembled)
                {
                    var (a, b) = BoundsOf(el);
                    if (a < l) l = a;
                    if (b > r) r = b;
                }
                // Example: assembled boxes spanning 100–300 and 300–380 give l=100 and r=380; a
                // meaning box 120 wide then gets left = 240 − 60 = 180.
                if (r > l) Canvas.SetLeft(_meaningBox, (l + r) / 2 - _meaningBox.ActualWidth / 2);
            }
        }
        catch (InvalidOperationException)
        {
            // 트리에서 사라지는 중 — 다음 틱에 다시 잰다.
        }
    }

    private (double Left, double Right) BoundsOf(FrameworkElement el)
    {
        // Thrown as InvalidOperationException when the element is no longer under Stage;
        // UpdatePositions catches it.
        GeneralTransform gt = el.TransformToAncestor(Stage);
        Point a = gt.Transform(new Point(0, 0));
        Point c = gt.Transform(new Point(el.ActualWidth, el.ActualHeight));
        // Min and Max keep the span ordered even if a transform mirrors the element.
        return (Math.Min(a.X, c.X), Math.Max(a.X, c.X));
    }
}
