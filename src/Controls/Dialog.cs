/*
 * Builds a modal confirmation window in code, owned by and centered on the application's main
 * window. Brushes, fonts and styles come from application resources by key, so each key must exist
 * there because FindResource throws otherwise. It returns true only when the OK button set
 * DialogResult. Info reuses it with fixed button captions and ignores the result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelbeVio.Core;

namespace BelbeVio.Controls;

public static class Dialog {
    public static bool Confirm(string title, string message, string okText,
        bool danger = false, string cancelText = "Mégse") {
        // Only the cancel caption goes through L.T; title, message and okText are shown as passed.
        cancelText = L.T(cancelText);
        var app = Application.Current;
        var owner = app.MainWindow;
        var win = new Window {
            Title = title, Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.Height, Width = 460, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false, Background = (Brush)app.FindResource("B.Card"),
            FontFamily = (FontFamily)app.FindResource("F.Ui"), Foreground = (Brush)app.FindResource("B.Text"),
        };

        var icon = new TextBlock {
            Text = danger ? "\uE7BA" : "\uE946", Style = (Style)app.FindResource("T.Icon"),
            FontSize = 22, Foreground = (Brush)app.FindResource(danger ? "B.Warn" : "B.Cyan"),
            Margin = new Thickness(0, 2, 14, 0), VerticalAlignment = VerticalAlignment.Top,
        };
        var texts = new StackPanel();
        texts.Children.Add(new TextBlock { Text = title, Style = (Style)app.FindResource("T.H2"), FontSize = 16 });
        texts.Children.Add(new TextBlock { Text = message, Style = (Style)app.FindResource("T.Body"),
            Margin = new Thickness(0, 8, 0, 0) });
        // The icon docks left by default and the text stack fills the rest.
        var body = new DockPanel { Margin = new Thickness(24, 22, 24, 20) };
        body.Children.Add(icon);
        body.Children.Add(texts);

        var ok = new Button {
            Content = okText, Style = (Style)app.FindResource(danger ? "Btn.Danger" : "Btn.Primary"),
            IsDefault = !danger, MinWidth = 110,
        };
        // In danger mode Enter triggers Cancel instead of OK, so a destructive action needs an
        // explicit click. Escape always cancels through IsCancel.
        var no = new Button {
            Content = cancelText, Style = (Style)app.FindResource("Btn"), IsCancel = true,
            IsDefault = danger, MinWidth = 96, Margin = new Thickness(10, 0, 0, 0),
        };
        // Only OK sets DialogResult to true; the cancel button and closing the window both end
        // with a false or null result.
        ok.Click += (_, _) => win.DialogResult = true;
        var buttons = new StackPanel {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
        };
        buttons.Children.Add(ok);
        buttons.Children.Add(no);
        var footer = new Border {
            Background = (Brush)app.FindResource("B.Bg1"), BorderBrush = (Brush)app.FindResource("B.Line"),
            BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(24, 14, 24, 14), Child = buttons,
        };

        var root = new DockPanel();
        // The footer is added first and docked to the bottom so the body, as the last child, fills
        // the remaining space.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(body);
        win.Content = root;
        // ShowDialog blocks until the window closes, and both null and false become false.
        return win.ShowDialog() == true;
    }

    public static void Info(string title, string message)
        => Confirm(title, message, "Rendben", false, cancelText: L.T("Bezárás"));
}
