/*
 * Shows a modal message box whose caption, text and icon come from a fixed table for each dialog
 * kind, unless the caller passes its own title or message.
 */
using System.Windows;

namespace Selmelin.Learning.Kit.Controls;

public enum SelmelinDialogKind
{
    Info,
    MicCheck,
    MicDenied,
    MicrophoneBlocked,
    MicrophonePermission,
    PlaybackError,
}

/// <summary>학습 화면의 안내 창 — 종류마다 정해진 제목과 글을 보여 주고, 주어진 글이 있으면 그것을 쓴다.</summary>
public static class SelmelinDialog
{
    public static void Show(SelmelinDialogKind kind, string? title = null, string? message = null, string? buttonText = null)
    {
        var (defaultTitle, defaultMessage, image) = TextOf(kind);
        var app = Application.Current;
        if (app == null) return;
        // Invoke runs the box on the UI thread and blocks the calling thread until the box closes;
        // with no Application, nothing is shown.
        app.Dispatcher.Invoke(() =>
        {
            var owner = app.MainWindow;
            var caption = title ?? defaultTitle;
            var text = message ?? defaultMessage;
            // The main window becomes the box's owner when one exists.
            if (owner != null)
                MessageBox.Show(owner, text, caption, MessageBoxButton.OK, image);
            else
                MessageBox.Show(text, caption, MessageBoxButton.OK, image);
        });
    }

    /// <summary>
    /// MicDenied and MicrophonePermission share one text; Info and any kind not listed fall to the
    /// default entry.
    /// </summary>
    public static (string Title, string Message, MessageBoxImage Image) TextOf(SelmelinDialogKind kind) => kind switch
    {
        SelmelinDialogKind.MicCheck => ("마이크 점검", "목소리가 들리지 않아요. 마이크가 연결되어 있고 켜져 있는지 확인해 주세요.", MessageBoxImage.Information),
        SelmelinDialogKind.MicDenied or SelmelinDialogKind.MicrophonePermission =>
            ("마이크 권한", "마이크를 쓸 수 없어요. Windows 설정 > 개인 정보 > 마이크에서 앱의 마이크 사용을 켜 주세요.", MessageBoxImage.Warning),
        SelmelinDialogKind.MicrophoneBlocked => ("마이크 사용 중", "다른 프로그램이 마이크를 쓰고 있어요. 그 프로그램을 닫고 다시 해 주세요.", MessageBoxImage.Warning),
        SelmelinDialogKind.PlaybackError => ("재생 오류", "소리를 재생하지 못했어요. 스피커나 이어폰 연결을 확인해 주세요.", MessageBoxImage.Warning),
        _ => ("알림", "마이크를 찾을 수 없어요. 마이크를 연결한 뒤 다시 해 주세요.", MessageBoxImage.Information),
    };
}
