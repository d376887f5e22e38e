/*
 * These WPF test pages each drive one engine actuator or dashboard lamp through the shared session
 * `PageBase.S`. A start button builds a `Mode4` request frame and calls `StartControlAsync` under
 * a string key. A normal/off button calls `StopControlAsync` with the frames to send on release,
 * then `ResetUi` restores the buttons. While a control is active, a page disables its start
 * controls and any competing card. `EgrPage` also mirrors a `PcmMain` stream bit on an LED, and
 * `GlowPage` uses a 100 ms timer to enforce a 5 second on-time and a 15 second lockout.
 */
using BelbeVio.Controls;
using BelbeVio.Core;
using BelbeVio.State;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BelbeVio.Pages;

// ====================================================================== EGR

public sealed class EgrPage : TestPageBase
{
    /// <summary>
    /// The duty and vent outputs use separate keys, so each one is started, kept alive and stopped
    /// independently through the session.
    /// </summary>
    const string DutyKey = "egr", VentKey = "egrvent";
    readonly Slider _duty;
    readonly TextBlock _dutyText;
    readonly Button _set, _normal, _ventOn, _ventOff, _ventNormal;
    readonly Border _dutyCard, _ventCard;
    /// <summary>
    /// The LED lights green through `OnColor` when the vent bit read in the `FrameUpdated` handler
    /// is true.
    /// </summary>
    readonly Led _ventLed = new() { Width = 12, Height = 12, OnColor = System.Windows.Media.Color.FromRgb(52, 211, 153) };
    readonly TextBlock _ventState = new() { Text = "–", VerticalAlignment = VerticalAlignment.Center, Margin = new(10, 0, 0, 0) };

    public EgrPage()
    {
        // The range is 0–100 and the initial 100 matches the "100 %" label. The last argument, 10,
        // matches the 10% steps stated on the card.
        _duty = MakeSlider(0, 100, 100, 10);
        _dutyText = BigText("100 %");
        // The label shows the value truncated to an integer, so a slider value of 47.6 reads "47
        // %".
        _duty.ValueChanged += (_, _) => _dutyText.Text = $"{(int)_duty.Value} %";
        _set = Btn(L.T("Kitöltés beállítása"), "Btn.Primary", SetAsync);
        // "Normal" stays disabled until `SetAsync` has taken control; `ResetUi` disables it again.
        _normal = Btn(L.T("Normál üzem"), "Btn", NormalAsync); Enable(_normal, false);
        _ventOn = Btn(L.T("Szellőztetés BE"), "Btn", () => VentAsync(true));
        _ventOff = Btn(L.T("Szellőztetés KI"), "Btn", () => VentAsync(false));
        _ventNormal = Btn(L.T("Normál üzem"), "Btn", VentNormalAsync); Enable(_ventNormal, false);

        _dutyCard = Card(L.T("EGR szelep kitöltési tényező"), L.T("0–100%, 10%-os lépésekben."),
            _dutyText, Fluent.Also(_duty, s => s.Margin = new(0, 10, 0, 0)),
            Fluent.Also(Row(_set, _normal), r => r.Margin = new(0, 16, 0, 0)));
        _ventCard = Card(L.T("EGR szellőztető (vent) szelep"), null,
            Fluent.Also(Row(_ventLed, _ventState), r => r.Margin = new(0, 0, 0, 14)),
            Row(_ventOn, _ventOff, _ventNormal));

        Compose(
            new[] { Callout(L.T("Járó motornál, álló járművön teszteld. A vezérlés a „Normál üzem” gombig vagy az oldal elhagyásáig marad érvényben."), "Callout.Warn", "\uE7BA") },
            new[] { _dutyCard, _ventCard },
            new[] { Value("1-51", Orange), Value("1-31", Cyan), Value("1-17", Violet) });

        // The handler reacts only to `PcmMain` frames while the page is visible. `Bit` returns a
        // nullable bool: null shows a dash and the LED state follows the value.
        PageBase.S.FrameUpdated += id => { if (id == StreamId.PcmMain && IsVisible)
            {
                var b = PageBase.S.Frames.Bit(StreamId.PcmMain, 12, 3); _ventLed.IsOn = b; _ventState.Text = b == null ? "–" : b == true ? L.T("Szellőztetés: BE") : L.T("Szellőztetés: KI");
            } };
    }
    public override string Subtitle => L.T("Kipufogógáz-visszavezetés vezérlése");

    async System.Threading.Tasks.Task SetAsync()
    {
        if (!RequireConnection()) return;
        // The request is the `EgrDuty` template plus `EgrCode` of the integer duty, formatted as
        // two uppercase hex digits. For example, a code of 26 is sent as "1A".
        var req = Mode4.Frame(Mode4.EgrDuty,
            Mode4.EgrCode((int)_duty.Value).ToString("X2"));
        // If the session refuses or fails to start control, the method returns and the UI stays
        // editable.
        if (!await PageBase.S.StartControlAsync(DutyKey, req, restartAfter: true, monitorActive: true)) return;
        // The vent card is disabled so duty and vent control are never active together from this
        // page.
        Enable(_set, false); _duty.IsEnabled = false; Enable(_normal, true); _ventCard.IsEnabled = false;
        PageBase.S.SetStatus(L.F($"EGR kitöltés beállítva: {(int)_duty.Value}%"), StatusKind.Good);
    }
    async System.Threading.Tasks.Task NormalAsync()
    {
        // The stop sends the `EgrNormal` frame and the PCM return-to-normal frame. The Task has no
        // result to check, so `ResetUi` runs once the awaited call completes.
        await PageBase.S.StopControlAsync(DutyKey, Mode4.Frame(Mode4.EgrNormal), Aldl.ReturnToNormal(Aldl.Pcm));
        ResetUi(); PageBase.S.SetStatus(L.T("EGR kitöltés visszaállítva normálra."), StatusKind.Info);
    }
    async System.Threading.Tasks.Task VentAsync(bool on)
    {
        if (!RequireConnection()) return;
        // Any keep-alive already running under the vent key is stopped first. This matters when
        // switching straight from on to off without pressing "Normal".
        PageBase.S.Scan.StopKeepAlive(VentKey);
        var req = Mode4.Frame(on ? Mode4.EgrVentOn : Mode4.EgrVentOff);
        if (!await PageBase.S.StartControlAsync(VentKey, req, restartAfter: true, monitorActive: true)) return;
        // After "on", only "off" stays enabled, and vice versa. "Normal" becomes available and the
        // duty card is locked.
        Enable(_ventOn, !on); Enable(_ventOff, on); Enable(_ventNormal, true); _dutyCard.IsEnabled = false;
        PageBase.S.SetStatus(on ? L.T("EGR szellőztetés – BE") : L.T("EGR szellőztetés – KI"), StatusKind.Good);
    }
    async System.Threading.Tasks.Task VentNormalAsync()
    {
        // Releasing the vent sends the vent-off frame before the PCM return-to-normal frame.
        await PageBase.S.StopControlAsync(VentKey, Mode4.Frame(Mode4.EgrVentOff), Aldl.ReturnToNormal(Aldl.Pcm));
        ResetUi(); PageBase.S.SetStatus(L.T("EGR szellőztetés visszaállítva normálra."), StatusKind.Info);
    }
    /// <summary>
    /// This restores both cards and their buttons to the idle state, with "Normal" disabled on
    /// each.
    /// </summary>
    protected override void ResetUi()
    {
        Enable(_set, true); _duty.IsEnabled = true; Enable(_normal, false);
        Enable(_ventOn, true); Enable(_ventOff, true); Enable(_ventNormal, false);
        _dutyCard.IsEnabled = true; _ventCard.IsEnabled = true;
    }
}

// ============================================================ Wastegate / Egyebek

public sealed class WastegatePage : TestPageBase
{
    const string Key = "wastegate";
    readonly Slider _duty;
    readonly TextBlock _dutyText;
    readonly Button _set, _normal;

    public WastegatePage()
    {
        // The initial value of 60 matches the "60 %" label. The step argument 5 matches the 5%
        // steps on the card.
        _duty = MakeSlider(0, 100, 60, 5);
        _dutyText = BigText("60 %");
        _duty.ValueChanged += (_, _) => _dutyText.Text = $"{(int)_duty.Value} %";
        _set = Btn(L.T("Kitöltés beállítása"), "Btn.Primary", SetAsync);
        _normal = Btn(L.T("Normál üzem"), "Btn", NormalAsync); Enable(_normal, false);

        Compose(
            new[] { Callout(L.T("A wastegate szelep kitöltése közvetlenül befolyásolja a töltőnyomást. Terhelés alatt csak óvatosan, a nyomást figyelve használd!"), "Callout.Warn", "\uE7BA") },
            new[]
            {
                Card(L.T("Wastegate szelep kitöltési tényező"), L.T("0–100%, 5%-os lépésekben. Nagyobb kitöltés = nagyobb töltőnyomás."),
                    _dutyText, Fluent.Also(_duty, s => s.Margin = new(0, 10, 0, 0)),
                    Fluent.Also(Row(_set, _normal), r => r.Margin = new(0, 16, 0, 0)))
            },
            new[] { Value("1-18", Orange), Value("1-0", Cyan), Value("1-3", Violet) });
    }
    public override string Subtitle => L.T("Turbó töltőnyomás-szabályzó szelep vezérlése");

    async System.Threading.Tasks.Task SetAsync()
    {
        if (!RequireConnection()) return;
        // The frame is built the same way as the EGR duty frame: the template plus a two-digit hex
        // code derived from the integer duty.
        var req = Mode4.Frame(Mode4.WastegateDuty,
            Mode4.WastegateCode((int)_duty.Value).ToString("X2"));
        if (!await PageBase.S.StartControlAsync(Key, req, restartAfter: true, monitorActive: true)) return;
        // The slider and "Set" are locked while control is active so the displayed duty matches
        // what was sent.
        Enable(_set, false); _duty.IsEnabled = false; Enable(_normal, true);
        PageBase.S.SetStatus(L.F($"Wastegate kitöltés beállítva: {(int)_duty.Value}%"), StatusKind.Good);
    }
    async System.Threading.Tasks.Task NormalAsync()
    {
        await PageBase.S.StopControlAsync(Key, Mode4.Frame(Mode4.WastegateNormal), Aldl.ReturnToNormal(Aldl.Pcm));
        ResetUi(); PageBase.S.SetStatus(L.T("Wastegate visszaállítva normálra."), StatusKind.Info);
    }
    protected override void ResetUi() { Enable(_set, true); _duty.IsEnabled = true; Enable(_normal, false); }
}

public sealed class GlowPage : TestPageBase
{
    const string Key = "glow";
    readonly Button _on, _off;
    /// <summary>
    /// The bar's `Maximum` of 5 matches the 5 second auto-off, so its value is the elapsed on-time
    /// in seconds.
    /// </summary>
    readonly ProgressBar _bar = new() { Height = 6, Maximum = 5, Margin = new(0, 14, 0, 0), Visibility = Visibility.Collapsed };
    readonly TextBlock _timer;
    /// <summary>
    /// The timer ticks every 100 ms. It drives both the on-time countdown and the lockout
    /// countdown.
    /// </summary>
    readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// `_inhibitUntil` starts at `DateTime`'s default minimum, so the first press is never blocked.
    /// </summary>
    DateTime _onAt; DateTime _inhibitUntil;
    bool _active;

    public GlowPage()
    {
        _on = Btn(L.T("Izzítórelé BE"), "Btn.Primary", OnAsync, minWidth: 140);
        _off = Btn(L.T("Izzítórelé KI"), "Btn", OffAsync, minWidth: 140); Enable(_off, false);
        _timer = new TextBlock { Foreground = (System.Windows.Media.Brush)FindResource("B.Text3"), Margin = new(0, 10, 0, 0) };
        _tick.Tick += async (_, _) => await TickAsync();

        Compose(
            new[] { Callout(L.T("Csak álló motornál (0 1/min) kapcsolható. A relé 5 másodperc után magától kikapcsol. Kikapcsolás után a PCM 15 másodpercig nem engedi újra vezérelni a relét."), "Callout.Info", "\uE946") },
            new[]
            {
                Card(L.T("Izzítórelé"), L.T("A relé meghúzásakor az izzítógyertya-feszültségnek akkufeszültség közelébe kell emelkednie."),
                    Row(_on, _off), _bar, _timer)
            },
            new[] { Value("1-23", Orange), Value("1-33", Cyan), Value("1-38", Violet) });
    }
    public override string Subtitle => L.T("Izzítórelé és izzítógyertyák ellenőrzése");

    async System.Threading.Tasks.Task OnAsync()
    {
        if (!RequireConnection()) return;
        // The lockout set by `TurnOffAsync` or `ResetUi` rejects presses within 15 seconds of
        // switching off.
        if (DateTime.Now < _inhibitUntil)
        {
            PageBase.S.SetStatus(L.T("A PCM még tiltja az izzítórelé vezérlését – várj pár másodpercet."), StatusKind.Warn);
            return;
        }
        // The value under "1-38" is nullable. Null means no data has arrived yet, and anything
        // other than 0 blocks the test.
        var rpm = PageBase.S.Values["1-38"].Value;
        if (rpm == null || rpm != 0)
        {
            Dialog.Info(rpm == null ? L.T("Nincs fordulatszám-adat") : L.T("A motor jár"),
                rpm == null ? L.T("Várd meg, amíg megérkezik az első adat a PCM-től.") : L.T("Az izzítórelé teszt előtt állítsd le a motort (gyújtás maradjon BE)."));
            return;
        }
        var req = Mode4.Frame(Mode4.GlowOn);
        if (!await PageBase.S.StartControlAsync(Key, req, restartAfter: true, monitorActive: true)) return;
        // `_onAt` anchors the 5 second countdown, and starting the timer begins the ticks that
        // enforce it.
        _active = true; _onAt = DateTime.Now; _bar.Visibility = Visibility.Visible;
        Enable(_on, false); Enable(_off, true); _tick.Start();
        PageBase.S.SetStatus(L.T("Izzítórelé – BE"), StatusKind.Warn);
    }
    async System.Threading.Tasks.Task TickAsync()
    {
        if (_active)
        {
            // This is elapsed on-time. At 2.34 seconds the bar shows 2.34 and the text shows 2.7
            // seconds left, with `Math.Max` keeping the text from going negative.
            var el = (DateTime.Now - _onAt).TotalSeconds;
            _bar.Value = Math.Min(5, el);
            _timer.Text = L.F($"Automatikus kikapcsolás {Math.Max(0, 5 - el):0.0} mp múlva");
            // Auto-off triggers on the first tick at or past 5 seconds, so the relay may stay on
            // up to about 100 ms longer.
            if (el >= 5) await TurnOffAsync(autoOff: true);
        }
        else
        {
            // When inactive, the same timer counts down the lockout and keeps "On" disabled. A
            // remaining 7.6 seconds displays as "8".
            var left = (_inhibitUntil - DateTime.Now).TotalSeconds;
            // Once the lockout expires, "On" is re-enabled and the timer stops until the next
            // activation.
            if (left > 0) { _timer.Text = L.F($"A PCM tiltja az újabb vezérlést: még {left:0} mp"); _bar.Value = 0; Enable(_on, false); }
            else { _timer.Text = ""; Enable(_on, true); _tick.Stop(); }
        }
    }
    System.Threading.Tasks.Task OffAsync() => TurnOffAsync(autoOff: false);
    async System.Threading.Tasks.Task TurnOffAsync(bool autoOff)
    {
        // The guard makes a second call a no-op, for example a manual off that coincides with
        // auto-off.
        if (!_active) return;
        // `_active` is cleared before the await so ticks arriving during the stop take the lockout
        // branch instead of calling `TurnOffAsync` again.
        _active = false; _inhibitUntil = DateTime.Now.AddSeconds(15); _bar.Value = 0; _bar.Visibility = Visibility.Collapsed;
        Enable(_off, false);
        // Auto-off sends only the `GlowOff` frame, while a manual off also sends the `Mode4`
        // `Release` frame.
        if (autoOff)
            await PageBase.S.StopControlAsync(Key, Mode4.Frame(Mode4.GlowOff));
        else
            await PageBase.S.StopControlAsync(Key,
                Mode4.Frame(Mode4.GlowOff),
                Mode4.Frame(Mode4.Release));
        PageBase.S.SetStatus(L.T("Izzítórelé – KI"), StatusKind.Info);
    }
    protected override void ResetUi()
    {
        // The lockout starts only if the relay was on, so resetting an idle page does not block
        // the next press.
        if (_active) _inhibitUntil = DateTime.Now.AddSeconds(15);
        _active = false; _bar.Value = 0; _bar.Visibility = Visibility.Collapsed; Enable(_off, false);
    }
}

public sealed class ShutoffPage : TestPageBase
{
    const string Key = "shutoff";
    readonly Button _on, _off;
    public ShutoffPage()
    {
        _on = Btn(L.T("Szelep teszt indítása"), "Btn.Danger", OnAsync, minWidth: 180);
        _off = Btn(L.T("Normál üzem"), "Btn", OffAsync, minWidth: 120); Enable(_off, false);
        Compose(
            new[] { Callout(L.T("Ez a teszt a befecskendező szivattyú üzemanyag-elzáró (leállító) mágnesszelepét vezérli: járó motornál a motor LEÁLL. Csak álló járművön használd!"), "Callout.Bad", "\uE7BA") },
            new[]
            {
                Card(L.T("Motorleállító mágnesszelep"), L.T("Ha a motor a teszt hatására leáll, a szelep és a vezérlése működik."),
                    Row(_on, _off))
            },
            new[] { Value("1-38", Orange), Value("1-2", Cyan) });
    }
    public override string Subtitle => L.T("Üzemanyag-elzáró szelep ellenőrzése");

    async System.Threading.Tasks.Task OnAsync()
    {
        if (!RequireConnection()) return;
        // The solenoid command is sent only after the user confirms the dialog.
        if (!Dialog.Confirm(L.T("Leállító szelep teszt"), L.T("Járó motornál a motor azonnal leáll. Biztosan folytatod?"),
            L.T("Teszt indítása"))) return;
        var req = Mode4.Frame(Mode4.ShutoffSolenoid);
        if (!await PageBase.S.StartControlAsync(Key, req, restartAfter: true, monitorActive: true)) return;
        Enable(_on, false); Enable(_off, true);
        PageBase.S.SetStatus(L.T("Motorleállító szelep – teszt AKTÍV"), StatusKind.Warn);
    }
    async System.Threading.Tasks.Task OffAsync()
    {
        // The only release frame here is the PCM return-to-normal frame; no specific off frame is
        // sent.
        await PageBase.S.StopControlAsync(Key, Aldl.ReturnToNormal(Aldl.Pcm));
        ResetUi(); PageBase.S.SetStatus(L.T("Motorleállító szelep – normál üzem"), StatusKind.Info);
    }
    protected override void ResetUi() { Enable(_on, true); Enable(_off, false); }
}

public sealed class LampsPage : TestPageBase
{
    /// <summary>
    /// Each entry ties a lamp's control key to its buttons and bulb icon, so the handlers and
    /// `ResetUi` can update every lamp together.
    /// </summary>
    readonly System.Collections.Generic.List<(string Key, Button On, Button Off, TextBlock Bulb)> _lamps = new();

    public LampsPage()
    {
        var mil = Lamp("mil", L.T("Motorhiba-jelző (MIL / Check Engine)"), L.T("A műszerfalon a „Check Engine” / „Service Engine Soon” lámpa."),
            Mode4.MilOn, Mode4.MilOff);
        var sts = Lamp("sts", L.T("„Service Throttle Soon” lámpa"), L.T("Az elektronikus gázpedál hibáját jelző lámpa."),
            Mode4.StsOn, Mode4.StsOff);
        Compose(
            new[] { Callout(L.T("Kapcsold be a lámpát, és ellenőrizd a műszerfalon, hogy kigyullad-e. Egyszerre egy lámpa vezérelhető."), "Callout.Info", "\uE946") },
            new[] { mil, sts },
            new[] { Card(L.T("Mire jó?"), L.T("Ha a lámpa nem gyullad ki, az izzó, a vezeték vagy a PCM kimenete hibás. A 46-os (MIL) és 49-es (STS) hibakód is erre utal.")) });
    }
    /// <summary>
    /// An empty array means this page requests no data streams.
    /// </summary>
    public override StreamId[] Streams => Array.Empty<StreamId>();
    public override string Subtitle => L.T("Műszerfali visszajelző lámpák tesztje");

    /// <summary>
    /// This builds one lamp card whose handlers capture `key`, the on/off templates and `bulb`. It
    /// registers the lamp in `_lamps` before returning the card.
    /// </summary>
    Border Lamp(string key, string title, string desc, string onTpl, string offTpl)
    {
        var bulb = new TextBlock { Text = "\uEA80", Style = (Style)FindResource("T.Icon"), FontSize = 34, Foreground = (System.Windows.Media.Brush)FindResource("B.Text3"), Margin = new(0, 0, 18, 0), VerticalAlignment = VerticalAlignment.Center };
        // The buttons are declared before assignment so the lambdas can be created while `Btn`
        // constructs each button.
        Button on = null!, off = null!;
        on = Btn(L.T("Bekapcsolás"), "Btn.Primary", async () =>
        {
            if (!RequireConnection()) return;
            if (!await PageBase.S.StartControlAsync(key, Mode4.Frame(onTpl), restartAfter: true, monitorActive: true)) return;
            // Once a lamp is on, every "On" button is disabled and only this lamp's "Off" is
            // enabled, so one lamp is controlled at a time.
            foreach (var l in _lamps) { Enable(l.On, false); Enable(l.Off, l.Key == key); }
            bulb.Foreground = (System.Windows.Media.Brush)FindResource("B.Warn");
            PageBase.S.SetStatus(title + " – BE", StatusKind.Warn);
        }, minWidth: 120);
        off = Btn(L.T("Kikapcsolás"), "Btn", async () =>
        {
            // Turning off sends the lamp's off frame and then the PCM return-to-normal frame.
            // `ResetUi` then re-enables every lamp.
            await PageBase.S.StopControlAsync(key, Mode4.Frame(offTpl), Aldl.ReturnToNormal(Aldl.Pcm));
            ResetUi(); PageBase.S.SetStatus(title + " – KI", StatusKind.Info);
        }, minWidth: 120);
        Enable(off, false);
        _lamps.Add((key, on, off, bulb));

        var stack = new DockPanel();
        // The bulb is docked left and the button row, added last, fills the remaining space beside
        // it.
        DockPanel.SetDock(bulb, Dock.Left);
        stack.Children.Add(bulb);
        stack.Children.Add(Fluent.Also(Row(on, off), r => r.VerticalAlignment = VerticalAlignment.Center));
        return Card(title, desc, stack);
    }
    protected override void ResetUi()
    {
        // This re-enables all "On" buttons, disables all "Off" buttons and returns each bulb to
        // the idle text colour.
        foreach (var l in _lamps) { Enable(l.On, true); Enable(l.Off, false); l.Bulb.Foreground = (System.Windows.Media.Brush)FindResource("B.Text3"); }
    }
}
