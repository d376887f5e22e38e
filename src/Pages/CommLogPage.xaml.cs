/*
 * Shows the shared communication log in a list and keeps the newest entry in view while Follow is
 * checked. The buttons pause capture through a shared flag, clear the log, or copy every entry to
 * the clipboard as tab-separated text.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using BelbeVio.Core;
using System.Text;

namespace BelbeVio.Pages;

public partial class CommLogPage : PageBase
{
    public CommLogPage()
    {
        InitializeComponent();
        List.ItemsSource = PageBase.S.Comm;
        // The handler fires on every change to the shared collection, including Clear, so OnAdded
        // has to filter for additions itself.
        PageBase.S.Comm.CollectionChanged += OnAdded;
    }
    public override string Subtitle => L.T("Nyers ALDL keretek (hex) – az utolsó 2000 bejegyzés");

    private void OnAdded(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Scrolls only for additions, only while Follow is checked and the page is shown; the
        // Count check keeps the index from becoming -1.
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add&&Follow.IsChecked == true&&IsVisible
            && PageBase.S.Comm.Count>0)
            List.ScrollIntoView(PageBase.S.Comm[PageBase.S.Comm.Count-1]);
    }
    private void Pause_Click(object s,RoutedEventArgs e)
    {
        // The pause state lives on the shared state rather than the page, and the button label
        // follows it.
        PageBase.S.CommPaused=Pause.IsChecked == true;
        Pause.Content = PageBase.S.CommPaused?L.T("Folytatás"):L.T("Szünet");
    }
    private void Clear_Click(object s,RoutedEventArgs e) => PageBase.S.Comm.Clear();
    private void Copy_Click(object s,RoutedEventArgs e)
    {
        var sb = new StringBuilder();
        foreach (var c in PageBase.S.Comm)
            sb.Append(c.Time.ToString("HH:mm:ss.fff")).Append('\t').Append(c.Kind).Append('\t').AppendLine(c.Text);
        Clipboard.SetText(sb.ToString());
        PageBase.S.SetStatus(L.F($"{PageBase.S.Comm.Count} sor a vágólapra másolva."), State.StatusKind.Info);
    }
}
