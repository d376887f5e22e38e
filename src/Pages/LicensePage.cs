/*
 * Builds the page for offline, machine-bound license activation. It has three cards: the license
 * status, a request card that saves a request file from the entered name, email and machine ID,
 * and an activation card that passes an imported file or a pasted key to the shared license
 * manager. Every button is built by a local helper that shows any synchronous exception as a Bad
 * status instead of letting it escape the click handler. The page subscribes to the manager's
 * Changed event and redraws through the dispatcher. Refresh also runs once at the end of
 * construction, so the first display matches the current grant.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using GmAldl.Licensing;
using BelbeVio.Core;
using BelbeVio.State;

namespace BelbeVio.Pages;

public sealed class LicensePage : PageBase
{
    /// <summary>
    /// _machine is read-only and filled from the manager. _activation holds a pasted key of up to
    /// 32768 characters and is cleared only after a successful activation.
    /// </summary>
    private readonly TextBox _name, _email, _machine, _activation;
    private readonly TextBlock _status;
    /// <summary>
    /// Taken once from LicenseManager.Current; every read and activation on this page goes through
    /// this instance.
    /// </summary>
    private readonly LicenseManager _license;
    public LicensePage()
    {
        // The try only covers the synchronous part of the action. An async lambda passed here
        // becomes an async void Action, so exceptions after its first await escape this catch,
        // which is why the demo action carries its own try.
        Button Button(string title, Action action)
        {
            var button = new Button
            {
                Content = title,
                Style = (Style)FindResource("Btn"),
                Margin = new Thickness(0, 4, 10, 4)
            };
            button.Click += (_, _) =>
            {
                try { action(); }
                catch (Exception e) { S.SetStatus(e.Message, StatusKind.Bad); }
            };
            return button;
        }
        // Stacks a caption above its input with spacing below, used for each of the three request
        // fields.
        FrameworkElement Field(string title, TextBox input)
        {
            var panel = new StackPanel { Margin = new Thickness(0,4,0,8) };
            panel.Children.Add(Label(title));
            panel.Children.Add(input);
            return panel;
        }
        _name = new TextBox();
        _email = new TextBox();
        _machine = new TextBox { IsReadOnly = true };
        _activation = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxLength = 32768 };
        _license = LicenseManager.Current;
        var root = new StackPanel { MaxWidth = 900 };
        _status = Label("", 17);
        // Connects, passing true, only when no connection exists, then asks the main window to
        // navigate to the dashboard page.
        var demo = Button(L.Choose("Demó használata", "Continue in Demo mode"), async () =>
        {
            try
            {
                if (!S.IsConnected) await S.ConnectAsync(true);
                ((MainWindow)Application.Current.MainWindow).Navigate("dashboard");
            }
            catch (Exception e) { S.SetStatus(e.Message, StatusKind.Bad); }
        });
        var demoBar = new WrapPanel
        {
        };
        demoBar.Children.Add(demo);
        root.Children.Add(Card(L.Choose("Licenc állapota", "License status"), _status,
            Label(L.Choose("A valódi járműkapcsolathoz ezen a gépen érvényes PRO-aktiválás szükséges. Aktiválás nélkül a szimulált demó használható. Az offline licenc ehhez a Windows-telepítéshez és gépazonosítóhoz kötődik.", "Live vehicle access requires a valid PRO activation for this computer. Without activation, simulated Demo mode remains available. This offline license is bound to this Windows installation and machine identity."), 13),
            demoBar));
        // The machine ID is shown in a monospace font and cannot be edited, but it can still be
        // selected or copied with the button below.
        _machine.Text = _license.MachineId;
        _machine.FontFamily = new System.Windows.Media.FontFamily("Consolas");
        var request = new WrapPanel
        {
        };
        request.Children.Add(Button(L.Choose("Gépazonosító másolása", "Copy machine ID"), () => Clipboard.SetText(_machine.Text)));
        request.Children.Add(Button(L.Choose("Licenckérés mentése…", "Save license request…"), () =>
        {
            // The request is built before the dialog opens, so if CreateRequest throws, the
            // wrapper reports it and no dialog appears.
            var req = _license.CreateRequest(_name.Text, _email.Text);
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "License request (*.gmaldl-request)|*.gmaldl-request",
                FileName = "GM_ALDL_license_request.gmaldl-request",
                DefaultExt = ".gmaldl-request"
            };
            // If the dialog is cancelled, nothing is written and the status is unchanged.
            if (dialog.ShowDialog() != true) return;
            // Writes the serialized request as text, replacing any existing file with that name.
            File.WriteAllText(dialog.FileName, LicenseProtocol.SerializeRequest(req));
            S.SetStatus(L.Choose("Kérés mentve. Küldd el ezt a fájlt a licenc kiadójának: ", "Request saved. Send this file to the license issuer: ") + dialog.FileName, StatusKind.Good);
        }));
        root.Children.Add(Card(L.Choose("1. Licenc kérése", "1. Request a license"),
            Field(L.Choose("Teljes név", "Full name"), _name), Field("Email", _email),
            Field(L.Choose("A gép egyedi azonosítója", "Unique machine ID"), _machine),
            request,
            Label(L.Choose("A kérésfájl tartalmazza a nevet, e-mail-címet, gépazonosító-kivonatot, kérésazonosítót és verziót. A fájlt te küldöd el a kiadónak; a program nem küld adatot automatikusan. Windows-újratelepítés vagy lényeges gépazonosító-változás után új aktiválásra lehet szükség.", "The request contains your name, email, hashed machine ID, request ID and application version. You send it to the issuer yourself; the program sends nothing automatically. Windows reinstallation or a change to the machine identity may require a new activation."), 13)));
        var import = new WrapPanel
        {
        };
        import.Children.Add(Button(L.Choose("Aktivációs fájl betöltése…", "Import activation file…"), () =>
        {
            // Accepts either the .gmaldl-license extension or plain .txt.
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Activation (*.gmaldl-license;*.txt)|*.gmaldl-license;*.txt" };
            if (dialog.ShowDialog() != true) return;
            // The file text goes through the same Activate path as a pasted key, so both sources
            // get identical checks and error reporting.
            Activate(LicenseManager.ReadLimited(dialog.FileName));
        }));
        import.Children.Add(Button(L.Choose("Beillesztett kulcs aktiválása", "Activate pasted key"), () => Activate(_activation.Text)));
        root.Children.Add(Card(L.Choose("2. Aktiválás", "2. Activate"),
            Label(L.Choose("Töltsd be a kiadótól kapott aktivációs fájlt, vagy illeszd be az aktivációs kulcsot. A program ellenőrzi az aláírást és a gépazonosítót.", "Import the activation file received from the issuer, or paste the activation key. The program verifies the signature and machine ID."), 13),
            _activation, import));
        var scroll = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0,0,8,0) };
        Content = scroll;
        // BeginInvoke queues Refresh on this page's dispatcher, so the status controls are only
        // touched on the UI thread, whatever thread raises Changed.
        _license.Changed += () => Dispatcher.BeginInvoke(Refresh);
        Refresh();
    }
    /// <summary>
    /// The steps run in order: refuse while drive recording is running, activate, clear the key
    /// box, close a demo connection, redraw and report success. Any exception at any step skips the
    /// rest, keeps the pasted text and shows the message as a Bad status.
    /// </summary>
    private async void Activate(string token)
    {
        try
        {
            // Throwing here sends the refusal through the same catch as an activation failure.
            if (S.Drive.IsRunning) throw new InvalidOperationException(L.Choose("Aktiválás előtt zárd le a menetrögzítést.", "Stop drive recording before activation."));
            _license.Activate(token);
            _activation.Clear();
            // An open demo connection is closed after activation, so the user has to connect
            // again.
            if (S.IsDemo) await S.DisconnectAsync();
            Refresh();
            S.SetStatus(L.Choose("PRO-aktiválás sikeres. A járműkapcsolat engedélyezve.", "PRO activation successful. Live vehicle access is enabled."), StatusKind.Good);
        }
        catch (Exception e) { S.SetStatus(e.Message, StatusKind.Bad); }
    }
    private void Refresh()
    {
        // A null grant means no activation is in effect, and the page shows the demo state.
        var grant = _license.Grant;
        if (grant is not null)
        {
            _status.Text = L.Choose("PRO aktiválva · ", "PRO activated · ") + grant.Name + " · " + grant.Email;
            _status.Foreground = (System.Windows.Media.Brush)FindResource("B.Good");
            // The activated name and email overwrite whatever the user typed into the request
            // fields.
            _name.Text = grant.Name;
            _email.Text = grant.Email;
        }
        else
        {
            // For example, if Error is "x", the status becomes the "DEMO · Activation required"
            // text, a line break, then "x". If Error is empty, only the first line is shown.
            _status.Text = L.Choose("DEMO · Aktiválás szükséges", "DEMO · Activation required") + (_license.Error.Length > 0 ? "\n" + _license.Error : "");
            _status.Foreground = (System.Windows.Media.Brush)FindResource("B.Warn");
        }
    }
    public override string Subtitle => L.Choose("Géphez kötött offline aktiválás · kérésfájl és aktivációs kulcs", "Machine-bound offline activation · request file and activation key");

    /// <summary>
    /// Shared text helper: wrapping text in the secondary brush, with a default size of 13.
    /// </summary>
    private TextBlock Label(string value, double size = 13) => new()
    {
        Text = value,
        FontSize = size,
        TextWrapping = TextWrapping.Wrap,
        Foreground = (System.Windows.Media.Brush)FindResource("B.Text2"),
        Margin = new Thickness(0, 5, 0, 10)
    };

    /// <summary>
    /// Adds a heading, then the given children in order, inside a Card-styled border with a 14-unit
    /// gap below.
    /// </summary>
    private Border Card(string title, params UIElement[] children)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = title, Style = (Style)FindResource("T.H2"), Margin = new Thickness(0, 0, 0, 10) });
        foreach (var child in children) panel.Children.Add(child);
        var card = new Border { Style = (Style)FindResource("Card") };
        card.Child = panel;
        card.Margin = new Thickness(0, 0, 0, 14);
        return card;
    }
}
