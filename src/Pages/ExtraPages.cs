/*
 * Two WPF test pages built on TestPageBase that start and stop Mode 4 controls through S. Each
 * start handler checks RequireConnection and passes a Mode4.Frame to S.StartControlAsync under a
 * page key. It changes buttons and status only when that call returns true. Stop handlers give
 * S.StopControlAsync the same key plus an ordered list of closing frames. TdcPage keeps learning
 * and time set apart through button states and ends learning by itself after 30 seconds, while
 * TransPage reads the current gear from the TCM stream before shifting.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BelbeVio.Core;
using BelbeVio.State;

namespace BelbeVio.Pages;

/// <summary>TDC eltolás tanítás / időzítés rögzítés.</summary>
public sealed class TdcPage : TestPageBase
{
    /// <summary>
    /// Learning and time set use separate keys, so each stop handler ends only the control its
    /// start handler opened.
    /// </summary>
    private const string LearnKey = "tdclearn", SetKey = "tdcset";
    private readonly Button _learnOn, _learnOff, _setOn, _setOff;
    private readonly ProgressBar _bar;
    private readonly TextBlock _timer;
    private readonly DispatcherTimer _tick;
    /// <summary>
    /// Set only after StartControlAsync succeeds, so the 30 s countdown runs from a confirmed
    /// start.
    /// </summary>
    private DateTime _learnAt;

    public TdcPage()
    {
        // Maximum 30 matches the learn window because the bar value is elapsed seconds, and it
        // stays collapsed until learning starts.
        _bar = new ProgressBar { Height = 6, Maximum = 30, Margin = new Thickness(0, 14, 0, 0), Visibility = Visibility.Collapsed };
        _tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _learnOn = Btn(L.T("TDC tanítás BE"), "Btn.Primary", LearnOnAsync, 140);
        _learnOff = Btn(L.T("TDC tanítás KI"), "Btn", LearnOffAsync, 140);
        _setOn = Btn(L.T("Időzítés rögzítése BE"), "Btn.Primary", SetOnAsync, 170);
        _setOff = Btn(L.T("Időzítés rögzítése KI"), "Btn", SetOffAsync, 170);
        // At first only the two "on" buttons are active.
        Enable(_learnOff, false); Enable(_setOff, false);
        _timer = new TextBlock { Foreground = (Brush)FindResource("B.Text3"), Margin = new Thickness(0, 10, 0, 0) };
        _tick.Tick += async (_, _) =>
        {
            // At 12.4 s elapsed, for example, the bar shows 12.4 and the text shows 30 − 12.4 =
            // 17.6, formatted as 18. Math.Max keeps a tick that lands past 30 s from showing a
            // negative count.
            double e = (DateTime.Now - _learnAt).TotalSeconds;
            _bar.Value = Math.Min(30, e);
            _timer.Text = L.F($"A tanítás {Math.Max(0, 30 - e):0} mp múlva automatikusan leáll");
            // The automatic stop shares the manual stop's path, and LearnOffAsync halts the timer
            // before its first await, so later ticks cannot start it again.
            if (e >= 30) await LearnOffAsync();
        };

        Compose(
            [Callout(L.T("TDC (felső holtpont) eltolás tanítása – pl. szivattyú- vagy jeladócsere után. Meleg motorral, alapjáraton végezd. A tanítás 30 másodperc után automatikusan leáll."), "Callout.Info", "\uE946")],
            [
                Card(L.T("TDC tanítás (TDC Learn)"), L.T("A PCM megtanulja a szivattyú és a főtengely közötti szögeltérést."), Row(_learnOn, _learnOff), _bar, _timer),
                Card(L.T("Időzítés rögzítése (TDC Time Set)"), L.T("A befecskendezési időpontot rögzített értéken tartja (mérésekhez)."), Row(_setOn, _setOff)),
            ],
            [Value("1-47", Orange), Value("1-48", Cyan), Value("1-55", Violet)]);
    }

    public override string Subtitle => L.T("Befecskendezési időzítés és TDC-eltolás");

    private async Task LearnOnAsync()
    {
        if (!RequireConnection()) return;
        // TransPage passes the opposite pair of flag values.
        if (!await S.StartControlAsync(LearnKey, Mode4.Frame(Mode4.TdcLearn), restartAfter: false, monitorActive: true)) return;
        _learnAt = DateTime.Now;
        _bar.Visibility = Visibility.Visible; _tick.Start();
        // While learning, only learn-off is enabled, which also blocks starting time set.
        Enable(_learnOn, false); Enable(_learnOff, true); Enable(_setOn, false); Enable(_setOff, false);
        S.SetStatus(L.T("TDC tanítás – BE"), StatusKind.Warn);
    }

    private async Task LearnOffAsync()
    {
        // Stopping the timer before awaiting stops a tick during the pending stop call from
        // re-entering this method.
        _tick.Stop(); _bar.Value = 0; _timer.Text = "";
        // An auto stop and a manual stop alike send the idle release frame first, then
        // return-to-normal to the PCM.
        await S.StopControlAsync(LearnKey, [Mode4.Frame(Mode4.IdleRelease), Aldl.ReturnToNormal(Aldl.Pcm)]);
        ResetUi();
        S.SetStatus(L.T("TDC tanítás – KI"), StatusKind.Info);
    }

    /// <summary>
    /// Works like learning start but has no timer, so time set stays on until _setOff is pressed.
    /// </summary>
    private async Task SetOnAsync()
    {
        if (!RequireConnection()) return;
        if (!await S.StartControlAsync(SetKey, Mode4.Frame(Mode4.TdcTimeSet), restartAfter: false, monitorActive: true)) return;
        Enable(_learnOn, false); Enable(_learnOff, false); Enable(_setOn, false); Enable(_setOff, true);
        S.SetStatus(L.T("Időzítés rögzítése – BE"), StatusKind.Warn);
    }

    private async Task SetOffAsync()
    {
        // Unlike learn-off, only return-to-normal is sent, with no idle release frame.
        await S.StopControlAsync(SetKey, [Aldl.ReturnToNormal(Aldl.Pcm)]);
        ResetUi();
        S.SetStatus(L.T("Időzítés rögzítése – KI"), StatusKind.Info);
    }

    /// <summary>
    /// Also collapses the bar, so both stop paths end in the same initial button state.
    /// </summary>
    protected override void ResetUi()
    {
        _tick.Stop(); _bar.Value = 0; _bar.Visibility = Visibility.Collapsed; _timer.Text = "";
        Enable(_learnOn, true); Enable(_learnOff, false); Enable(_setOn, true); Enable(_setOff, false);
    }
}

/// <summary>Váltószelepek (csak 4L80E).</summary>
public sealed class TransPage : TestPageBase
{
    /// <summary>
    /// Every command on this page uses this one key, so ResumeAsync and OnHiddenAsync end whichever
    /// command ran last.
    /// </summary>
    private const string Key = "trans";
    private readonly ComboBox _amps = new() { Width = 130, VerticalAlignment = VerticalAlignment.Center };

    public TransPage()
    {
        // The item shows the current, and Tag keeps the code later used as the "##" fill.
        foreach ((string code, double a) in Mode4.ForceMotorSteps)
            _amps.Items.Add(new ComboBoxItem { Content = $"{a:0.0} A", Tag = code });
        // Index 6 depends on the order of ForceMotorSteps, so reordering that array changes the
        // default.
        _amps.SelectedIndex = 6;   // 0.7 A

        var up = Btn(L.T("▲  Felváltás"), "Btn.Primary", () => ShiftAsync(true), 130);
        var down = Btn(L.T("▼  Leváltás"), "Btn.Primary", () => ShiftAsync(false), 130);
        var resume = Btn(L.T("Vezérlés visszaadása a TCM-nek"), "Btn", ResumeAsync);

        Compose(
            [Callout(L.T("A váltó vezérlése menet közben veszélyes lehet! Emelőn (szabadon forgó kerekekkel) vagy zárt területen, lassan teszteld. A program egyszerre csak egy fokozatot vált."), "Callout.Bad", "\uE7BA")],
            [
                Card(L.T("Fokozatváltás (4L80E)"), L.T("Az aktuális fokozathoz képest egyet fel vagy le."), Row(up, down), Fluent.Also(Row(resume), r => r.Margin = new Thickness(0, 10, 0, 0))),
                Card(L.T("Váltószelepek"), null,
                    Row(Label(L.T("1-2 (A) szelep")), Btn(L.T("BE"), "Btn", () => Cmd(Mode4.Shift12On, L.T("1-2 szelep – BE")), 64), Btn(L.T("KI"), "Btn", () => Cmd(Mode4.Shift12Off, L.T("1-2 szelep – KI")), 64)),
                    Fluent.Also(Row(Label(L.T("2-3 (B) szelep")), Btn(L.T("BE"), "Btn", () => Cmd(Mode4.Shift23On, L.T("2-3 szelep – BE")), 64), Btn(L.T("KI"), "Btn", () => Cmd(Mode4.Shift23Off, L.T("2-3 szelep – KI")), 64)), r => r.Margin = new Thickness(0, 8, 0, 0)),
                    Fluent.Also(Row(Label(L.T("TCC PWM szelep")), Btn(L.T("BE"), "Btn", () => Cmd(Mode4.TccPwmOn, L.T("TCC PWM szelep – BE")), 64), Btn(L.T("KI"), "Btn", () => Cmd(Mode4.TccPwmOff, L.T("TCC PWM szelep – KI")), 64)), r => r.Margin = new Thickness(0, 8, 0, 0))),
                Card(L.T("Nyomásszabályzó (force motor)"), L.T("A vezetéknyomást szabályzó szelep árama."), Row(_amps, Btn(L.T("Beállítás"), "Btn.Primary", SetAmpsAsync))),
            ],
            [Value("3-26", Orange), Value("3-23", Cyan), Value("3-18", Violet)]);
    }

    public override string Subtitle => L.T("4L80E automata váltó szelepeinek vezérlése");
    /// <summary>
    /// Only the TCM stream is listed, and ShiftAsync depends on its freshness.
    /// </summary>
    public override StreamId[] Streams => [StreamId.Tcm];

    private TextBlock Label(string t) => new() { Text = t, Width = 130, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("B.Text2") };

    /// <summary>
    /// Every valve, gear and force-motor button goes through here and passes the Release frame as
    /// resumeFrame. It returns false when there is no connection or the start fails.
    /// </summary>
    private async Task<bool> Cmd(string template, string status, string? fill = null)
    {
        if (!RequireConnection()) return false;
        if (!await S.StartControlAsync(Key, Mode4.Frame(template, fill), restartAfter: true, monitorActive: false, resumeFrame: Mode4.Frame(Mode4.Release))) return false;
        S.MarkControlUsed();
        S.SetStatus(L.Choose("Kérés nyugtázva; a mechanikus végrehajtást ellenőrizni kell: ", "Request acknowledged; verify mechanical response: ") + status, StatusKind.Warn);
        return true;
    }

    private async Task ShiftAsync(bool up)
    {
        if (!RequireConnection()) return;
        // The code uses value "3-26" as the current gear. It refuses to shift unless the TCM
        // frames are fresh and that value is a double from 1 to 4.
        if (!S.Frames.IsFresh(StreamId.Tcm) || S.Values["3-26"].Value is not double cur || cur < 1 || cur > 4)
        {
            S.SetStatus(L.T("Nem lehet váltani: az aktuális fokozat nem olvasható."), StatusKind.Warn);
            return;
        }
        // The cast truncates, so 3.0 going up gives 4, while 4 going up gives 5 and is rejected
        // below.
        int next = (int)cur + (up ? 1 : -1);
        if (next < 1 || next > 4)
        {
            S.SetStatus(up ? L.T("Már a legmagasabb fokozatban.") : L.T("Már a legalacsonyabb fokozatban."), StatusKind.Warn);
            return;
        }
        // Here next is always 1 to 4, so GearCode cannot throw.
        await Cmd(Mode4.Gear, L.F($"Váltás: {(int)cur}. → {next}. fokozat"), Mode4.GearCode(next));
    }

    /// <summary>
    /// Choosing 0.7 A puts "2A" into the ForceMotor "##" slot.
    /// </summary>
    private Task SetAmpsAsync() => Cmd(Mode4.ForceMotor, $"Force motor: {((ComboBoxItem)_amps.SelectedItem).Content}", (string)((ComboBoxItem)_amps.SelectedItem).Tag);

    private async Task ResumeAsync()
    {
        if (!RequireConnection()) return;
        // The Release frame goes first, then return-to-normal to the TCM, the same list
        // OnHiddenAsync sends.
        await S.StopControlAsync(Key, [Mode4.Frame(Mode4.Release), Aldl.ReturnToNormal(Aldl.Tcm)]);
    }

    /// <summary>
    /// Runs only when S.ControlActive is true, and unlike ResumeAsync it does not check the
    /// connection first.
    /// </summary>
    public override async Task OnHiddenAsync()
    {
        if (S.ControlActive)
            await S.StopControlAsync(Key, [Mode4.Frame(Mode4.Release), Aldl.ReturnToNormal(Aldl.Tcm)]);
    }
}
