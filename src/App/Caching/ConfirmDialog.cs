/*
 * Builds an OK/Cancel window in code and awaits the answer. MessageDialog reuses it with the
 * Cancel button hidden. ShowAsync appends a localized report ID under the text when one is given.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using J1939Frames;

namespace App.Caching;

/// <summary>A question with OK and Cancel; modal over its owner when one is given.</summary>
internal static class ConfirmDialog
{
    /// <summary>
    /// A null or empty id adds nothing. Otherwise two line breaks separate the text from the report
    /// ID line.
    /// </summary>
    internal static Task<bool> ShowAsync(Window? owner, string title, string text, string? id) =>
        Show(owner, title, text + (string.IsNullOrEmpty(id) ? "" : Environment.NewLine + Environment.NewLine + Formatter.Localize("Mã báo cáo: ", "Report ID: ") + id), true);

    internal static async Task<bool> Show(Window? owner, string title, string text, bool withCancel)
    {
        var dialog = new Window { Title = title, Width = 460, SizeToContent = SizeToContent.Height, MaxHeight = 600, CanResize = false,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen };
        var ok = new Button { Content = Formatter.Localize("Đồng ý", "OK"), IsDefault = true, MinWidth = 80 };
        var cancel = new Button { Content = Formatter.Localize("Huỷ", "Cancel"), IsCancel = true, MinWidth = 80, IsVisible = withCancel };
        ok.Click += (_, _) => dialog.Close(true);
        cancel.Click += (_, _) => dialog.Close(false);
        dialog.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16), Spacing = 14,
            Children =
            {
                new ScrollViewer { MaxHeight = 480, Content = new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap } },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } },
            },
        };
        // With an owner the window is modal, and the answer is the value the clicked button passes
        // to Close. Closing it another way yields the default, false.
        if (owner != null) return await dialog.ShowDialog<bool>(owner);
        // Without an owner the window is shown modeless. The task completes on Closed, and the
        // method returns the flag that the second OK handler sets.
        var closed = new TaskCompletionSource<bool>();
        dialog.Closed += (_, _) => closed.TrySetResult(false);
        bool result = false;
        ok.Click += (_, _) => result = true;
        dialog.Show();
        await closed.Task;
        return result;
    }
}

/// <summary>A message with OK only.</summary>
internal static class MessageDialog
{
    internal static Task ShowAsync(Window owner, string title, string text) => ConfirmDialog.Show(owner, title, text, false);
}
