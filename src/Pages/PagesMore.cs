/*
 * Lets the user browse saved snapshot files and render each one as cards of decoded values, and
 * builds a collapsible guide card for the test pages. OnShown calls Reload, which refills the list
 * from the snapshot folder and selects the first item; that selection reaches Show through the
 * item's Tag, which holds the file path. Show loads the file, turns it into one set of frames, and
 * builds a header, an optional fault-code card and one card per PID group, each through Card.
 * OpenFile passes a chosen path straight to Show without touching the list, and Empty replaces the
 * detail pane with one message. TestGuides.CardFor picks three texts by the page's runtime type
 * and wraps them in an Expander inside a card-styled Border, using the page's resources.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelbeVio.Core;
using Microsoft.Win32;
using static BelbeVio.Core.L;

namespace BelbeVio.Pages
{
    /// <summary>
    /// Pillanatképek: lementett pillanatképek böngészése és megjelenítése.
    /// A pillanatkép egy adott pillanat összes mért értéke, így csatlakozás
    /// nélkül is értelmezhető.
    /// </summary>
    public sealed class SnapshotsPage : PageBase
    {
        /// <summary>
        /// Shows the configured snapshot directory; as the last child of the toolbar DockPanel it
        /// takes the leftover width and is trimmed with an ellipsis when the path is too long.
        /// </summary>
        private readonly TextBlock _folder;
        /// <summary>
        /// Each item is a ListBoxItem whose Tag holds the full file path. The selection handler
        /// depends on that to know which file to show.
        /// </summary>
        private readonly ListBox _list = new();
        /// <summary>
        /// Right-hand pane. Show and Empty both clear it and rebuild it, so it never holds content
        /// from two files at once.
        /// </summary>
        private readonly StackPanel _detail = new();

        public SnapshotsPage()
        {
            var take = new Button { Content = L.T("Pillanatkép most (F5)"), Style = (Style)FindResource("Btn.Primary") };
            // Reload runs only when TakeSnapshot returns non-null. Reload then selects the first
            // item, which is the file with the latest write time.
            take.Click += (_, _) => { if (S.TakeSnapshot() != null) Reload(); };

            var open = new Button { Content = L.T("Fájl megnyitása…"), Style = (Style)FindResource("Btn"), Margin = new Thickness(10, 0, 0, 0) };
            open.Click += (_, _) => OpenFile();

            var folder = new Button { Content = L.T("Mappa"), Style = (Style)FindResource("Btn"), Margin = new Thickness(10, 0, 0, 0) };
            folder.Click += (_, _) =>
            {
                // The folder is created first so Explorer always has an existing target;
                // CreateDirectory does nothing if the folder is already there.
                Directory.CreateDirectory(S.Settings.SnapshotDir);
                // The path is wrapped in quotes so a directory with spaces reaches Explorer as a
                // single argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{S.Settings.SnapshotDir}\"") { UseShellExecute = true });
            };

            _folder = new TextBlock
            {
                Foreground = (Brush)FindResource("B.Text3"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
            // All three buttons dock left in this order, so _folder, added afterwards, is the
            // element that fills the rest of the bar.
            foreach (UIElement b in new UIElement[] { take, open, folder }) { DockPanel.SetDock(b, Dock.Left); bar.Children.Add(b); }
            // A mappa út a maradék helyet kapja
            bar.Children.Add(_folder);

            _list.Background = Brushes.Transparent;
            _list.BorderThickness = new Thickness(0);
            _list.ItemContainerStyle = (Style)FindResource("NavItem");
            _list.SelectionChanged += (_, _) =>
            {
                // The pattern check skips the case where the selection is cleared, such as
                // Items.Clear in Reload, which leaves SelectedItem null. In that case Show is not
                // called.
                if (_list.SelectedItem is ListBoxItem i && i.Tag is string path) Show(path);
            };
            // The list card has no Grid.SetColumn call, so it stays in column 0, which is 250 px
            // wide; column 1 is only a 14 px gap before the detail pane.
            var left = new Border { Style = (Style)FindResource("Card"), Padding = new Thickness(0, 8, 0, 8), Child = _list };

            var right = new ScrollViewer { Content = _detail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 8, 0) };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(right, 2);
            grid.Children.Add(left);
            grid.Children.Add(right);

            var root = new DockPanel();
            // The bar docks to the top and the grid, added last, fills the remaining height.
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar);
            root.Children.Add(grid);
            Content = root;
        }

        public override string Subtitle => L.T("Egy adott pillanat összes mért értéke – F5-tel bármelyik oldalról menthető");

        /// <summary>
        /// The list is rebuilt every time the page is shown, so files written while another page
        /// was open appear here.
        /// </summary>
        public override void OnShown() => Reload();

        private void Reload()
        {
            var dir = S.Settings.SnapshotDir;
            _folder.Text = dir;
            // The list is cleared before the folder check, so a missing folder leaves an empty
            // list instead of stale entries.
            _list.Items.Clear();

            if (!Directory.Exists(dir)) { Empty(L.T("Még nincs mentett pillanatkép.")); return; }

            // Two sources are merged. The first takes .json files only when the name starts with
            // "Pillanatkep_"; the second takes every .snp file. Example: Pillanatkep_1.json
            // written at 11:00, a.snp at 10:00 and notes.json give the list [Pillanatkep_1.json,
            // a.snp].
            var files = Directory.EnumerateFiles(dir, "*.json").Where(f => Path.GetFileName(f).StartsWith("Pillanatkep_"))
                .Concat(Directory.EnumerateFiles(dir, "*.snp"))
                .OrderByDescending(File.GetLastWriteTime).ToList();

            foreach (var f in files)
            {
                var panel = new StackPanel { Margin = new Thickness(6, 6, 6, 6) };
                panel.Children.Add(new TextBlock
                {
                    Text = File.GetLastWriteTime(f).ToString("yyyy. MM. dd. HH:mm:ss"),
                    FontWeight = FontWeights.SemiBold
                });
                panel.Children.Add(new TextBlock
                {
                    Text = Path.GetFileName(f),
                    FontSize = 11,
                    Foreground = (Brush)FindResource("B.Text3"),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                _list.Items.Add(new ListBoxItem { Content = panel, Tag = f });
            }

            // Setting SelectedIndex to 0 raises SelectionChanged, which opens the newest file.
            // With no matching files, the hint message is shown instead.
            if (_list.Items.Count > 0) _list.SelectedIndex = 0;
            else Empty(L.T("Még nincs mentett pillanatkép. Csatlakozás után nyomd meg az F5-öt."));
        }

        /// <summary>
        /// Replaces only the detail pane. The list and its selection are left as they are.
        /// </summary>
        private void Empty(string text)
        {
            _detail.Children.Clear();
            _detail.Children.Add(new TextBlock
            {
                Text = text,
                Foreground = (Brush)FindResource("B.Text3"),
                Margin = new Thickness(4)
            });
        }

        private void OpenFile()
        {
            var dlg = new OpenFileDialog
            {
                Filter = L.T("Pillanatképek (*.json;*.snp)|*.json;*.snp|Minden fájl|*.*"),
                InitialDirectory = Directory.Exists(S.Settings.SnapshotDir) ? S.Settings.SnapshotDir : null
            };
            // The chosen file can be anywhere. It is displayed without being added to the list,
            // and the list selection stays unchanged.
            if (dlg.ShowDialog() == true) Show(dlg.FileName);
        }

        private void Show(string path)
        {
            Snapshot snap;
            // Any exception from loading is turned into a message that includes the exception
            // text, and the method returns before the detail pane is cleared for content.
            try { snap = Snapshot.Load(path); }
            catch (Exception ex) { Empty(L.T("A fájl nem olvasható: ") + ex.Message); return; }

            // Everything below reads from this one frame set, so the header, the fault codes and
            // all PID values come from the same file.
            var frames = snap.ToFrames();
            // The same metric flag is passed to Compute and to Unit, so each number is shown with
            // a matching unit.
            var metric = S.Settings.Metric;

            _detail.Children.Clear();

            var head = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            // The "MMMM" format writes the full month name in the current culture.
            head.Children.Add(new TextBlock { Text = snap.Time.ToString("yyyy. MMMM d., HH:mm:ss"), Style = (Style)FindResource("T.H2"), FontSize = 18 });
            // The note and its " · " separator appear only when Note is non-null. The selector
            // position and cruise mode are both derived from the frames.
            head.Children.Add(new TextBlock
            {
                Text = L.F($"{Path.GetFileName(path)}{(snap.Note != null ? " · " + snap.Note : "")} · Fokozatválasztó: {Flags.SelectorPosition(frames)} · Tempomat: {Flags.CruiseMode(frames)}"),
                Foreground = (Brush)FindResource("B.Text3"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            });
            _detail.Children.Add(head);

            // Diagnosztikai kód
            var dtc = frames[StreamId.Dtc];
            // The fault-code card is built only when the snapshot has a frame for the Dtc stream;
            // otherwise the card is left out entirely.
            if (dtc != null)
            {
                // An empty decode result gives one "Nincs hibakód" row. Otherwise the codes are
                // joined with commas, and current ones get the active prefix: one current and one
                // stored hit give "aktív " plus the first code, a comma, then the second code.
                var hits = Dtcs.Decode(dtc);
                var codes = hits.Count == 0 ? L.T("Nincs hibakód")
                    : string.Join(", ", hits.Select(h => (h.Current ? L.T("aktív ") : "") + h.Info.Code));
                // The text goes in the key column with an empty value, so the whole code list sits
                // on the left and can be trimmed.
                _detail.Children.Add(Card(L.T("Hibakódok"), new[] { (codes, "") }));
            }

            // The groups are shown in this fixed order. A group that has no PIDs still produces a
            // card with only its title.
            foreach (var g in new[] { PidGroup.Engine, PidGroup.Sensors, PidGroup.Injection, PidGroup.Transmission, PidGroup.Info })
            {
                // Each row pairs the PID name with its formatted computed value, a space and the
                // unit for the chosen measurement system.
                var rows = Pids.All.Where(p => p.Group == g)
                    .Select(p => (L.T(p.Name), p.FormatValue(p.Compute(frames, metric)) + " " + p.Unit(metric)))
                    .ToArray();
                _detail.Children.Add(Card(Pids.GroupName(g), rows));
            }
        }

        /// <summary>
        /// Builds a titled card with one line per key/value pair.
        /// </summary>
        private Border Card(string title, (string key, string val)[] rows)
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = title, Style = (Style)FindResource("T.H2"), Margin = new Thickness(0, 0, 0, 6) });
            foreach (var (key, val) in rows)
            {
                var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
                var v = new TextBlock
                {
                    Text = val,
                    FontFamily = (FontFamily)FindResource("F.Num"),
                    FontSize = 14
                };
                // The value is docked right and added before the key. The key, as the last child,
                // fills the remaining width and is trimmed with an ellipsis, while the value keeps
                // its full width.
                DockPanel.SetDock(v, Dock.Right);
                row.Children.Add(v);
                row.Children.Add(new TextBlock { Text = key, Foreground = (Brush)FindResource("B.Text2"), TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 12, 0) });
                panel.Children.Add(row);
            }
            return new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 12), Child = panel };
        }
    }

    /// <summary>
    /// Tesztútmutató a tesztoldalakhoz: a teszt célja, lépései és az eredmény értékelése.
    /// </summary>
    public static class TestGuides
    {
        public static Border CardFor(TestPageBase page)
        {
            // Matches on the runtime type of page, and the first matching arm wins. A page that is
            // not listed gets three empty strings, which gives a card with the three headings and
            // no text.
            var (goal, how, expect) = page switch
            {
                IdlePage => (
                    Choose("Az alapjárat-szabályozás és a motor egyenletességének ellenőrzése.", "Check idle control and engine smoothness."),
                    Choose("Meleg motor, álló jármű, P/N, rögzítőfék; klíma és nagy fogyasztók kikapcsolva. Jegyezd fel az alapértéket, majd emelj kis lépésekben, minden lépésnél várj stabilizálódásra. Végül Normál alapjárat.", "Warm engine, stationary vehicle, P/N, parking brake; A/C and major loads off. Record a baseline, increase in small steps and let each settle. Finish with Normal idle."),
                    Choose("A mért fordulatnak követnie kell a kért értéket, tartós vadászás vagy kihagyás nélkül. Rövid eltérés normális; az összehasonlítás azonos terhelésen értelmes. Nincs univerzális pass/fail fordulatszámhatár.", "Measured RPM should follow the request without sustained hunting or misfires. Brief deviations are normal; compare at the same load. No universal pass/fail RPM tolerance is assumed.")),
                InjectorPage => (
                    Choose("A hengerek relatív hozzájárulásának összehasonlítása; nem önálló porlasztóminősítés.", "Compare relative cylinder contribution; this alone does not diagnose an injector."),
                    Choose("Meleg, stabil alapjárat P/N-ben. Egyszerre egy hengert tilts rövid időre, jegyezd fel a reakciót és az üzemanyag-mennyiséget, majd kapcsold vissza és várj az alapállapotra. Ugyanígy mind a nyolcat.", "Use warm, steady idle in P/N. Disable one cylinder briefly, note the response and fuel quantity, restore it and let idle recover. Repeat for all eight under the same conditions."),
                    Choose("Hasonló reakció és korrekció várható. Feltűnően kisebb változás gyengébb hozzájárulásra utalhat; oka lehet befecskendezés, kompresszió vagy más mechanikai hiba is. Az alapjárat-szabályozás elfedheti a fordulatesést.", "Expect broadly comparable responses and corrections. A much smaller change may indicate weak contribution from fueling, compression or another mechanical issue. Idle control may mask the RPM drop.")),
                EgrPage => (
                    Choose("Az EGR vákuumvezérlés és a szellőztetőszelep reakciójának ellenőrzése, ha a jármű EGR-es.", "Check EGR vacuum control and vent response on vehicles equipped with EGR."),
                    Choose("Meleg motor, álló jármű. Változtasd a kitöltést kis lépésekben, figyeld az EGR-nyomást, majd állítsd vissza normálra. A szellőztetést külön vizsgáld. A nem EGR-es kalibráció adatai nem értékelhetők így.", "Warm engine, vehicle stationary. Change duty in small steps, observe EGR pressure, then restore normal control. Test vent separately. Do not interpret these values on a non-EGR calibration."),
                    Choose("Ismételhető nyomásváltozás és normál üzemben a kívánt nyomás követése várható. A kitöltés önmagában nem bizonyít szelepmozgást; a vákuumcsövek, szivattyú és membrán is vizsgálandó. A zöld sáv állítható követési tolerancia.", "Expect repeatable pressure changes and tracking of desired pressure during normal control. Duty alone does not prove valve movement; inspect vacuum supply, hoses and diaphragm. Green indicates an adjustable tracking tolerance.")),
                WastegatePage => (
                    Choose("A turbó wastegate vákuumvezérlésének és a töltőnyomás reakciójának vizsgálata.", "Check turbo wastegate vacuum control and boost response."),
                    Choose("Először álló autón, kis kitöltésváltoztatásokkal ellenőrizd az aktuátor mozgását és a vákuumot. Terheléses összehasonlításhoz használd a passzív menetrögzítést normál PCM-vezérléssel. Ne állíts be tartós maximális kitöltést terhelés alatt.", "First check actuator movement and vacuum on a stationary vehicle with small duty changes. Use passive drive recording under normal PCM control for loaded comparisons. Do not command sustained maximum duty under load."),
                    Choose("Az aktuátor ismételhetően reagáljon, terhelésen a nyomás emelkedjen és gázelvételre csökkenjen. Üresben a gázadás nem igazolja a terhelési turbónyomást. A zöld nyomássáv becslés, nem gyári túltöltési határ.", "Expect repeatable actuator response, boost rising with load and falling on lift-off. Free revving cannot validate loaded boost. The green pressure envelope is an estimate, not a factory overboost limit.")),
                GlowPage => (
                    Choose("Az izzítórelé vezérlésének és a visszajelzett feszültségnek az ellenőrzése.", "Check glow relay control and reported voltage."),
                    Choose("Motor áll, gyújtás BE. Indítsd a rövid tesztet, figyeld a relét és a feszültséget; a program 5 s után leállítja, újraindítás előtt kivárja a tiltást. Ne ismételd szükségtelenül meleg izzítógyertyákkal.", "Engine OFF, ignition ON. Run the brief test and observe relay and voltage; the program stops after 5 s and waits through the lockout before reuse. Avoid unnecessary repeated heating."),
                    Choose("Bekapcsolva az izzítófeszültség az akkufeszültség közelébe emelkedjen, kikapcsolva szűnjön meg. Ez nem bizonyítja minden gyertya működését; az egyedi gyertyákhoz áram- vagy ellenállásmérés szükséges.", "When on, glow voltage should approach battery voltage; it should disappear when off. This does not prove every plug works; individual plugs require current or resistance checks.")),
                ShutoffPage => (
                    Choose("Az üzemanyag-elzáró mágnesszelep és a vezérlési lánc ellenőrzése.", "Check the fuel shutoff solenoid and its control path."),
                    Choose("Kizárólag álló jármű, P/N és rögzítőfék, jól szellőző hely. Járó alapjárati motornál indítsd a tesztet. A teszt szándékosan leállítja a motort. Ezután állítsd vissza normál üzemre.", "Stationary vehicle only, P/N, parking brake, good ventilation. Start the test with the engine idling. It intentionally stops the engine. Restore normal control afterward."),
                    Choose("A fordulatnak nullára kell csökkennie. Ha a motor tovább jár, a kiadott parancs, szelep, tápellátás és kábelezés külön ellenőrzendő. A gomb állapota nem igazolja a végrehajtást.", "RPM should fall to zero. If the engine continues running, verify the command, valve, power and wiring. Button state does not prove execution.")),
                LampsPage => (
                    Choose("A MIL és STS műszerfali lámpák, vezetékek és PCM-kimenetek ellenőrzése.", "Check MIL and STS dashboard lamps, wiring and PCM outputs."),
                    Choose("Álló autón, gyújtás BE mellett kapcsold be, majd ki az egyik lámpát. Nézd meg a valódi műszerfalat, majd vizsgáld a másikat. A program lámpaikonja csak a kért állapotot jelzi.", "With the vehicle stationary and ignition ON, command one lamp on and off. Check the physical dashboard, then test the other. The program icon shows the requested state only."),
                    Choose("A megfelelő fizikai lámpa kövesse a parancsot. Eltérésnél izzó, biztosíték, vezeték és PCM-kimenet ellenőrzése szükséges; figyeld a kapcsolódó DTC-ket is.", "The corresponding physical lamp should follow the request. If it does not, check bulb, fuse, wiring and PCM output, including related DTCs.")),
                TdcPage => (
                    Choose("A szivattyú és főtengely közötti megtanult eltolás ellenőrzése, szervizmunkát követő újratanítás.", "Check learned pump/crankshaft offset and perform a relearn after relevant service work."),
                    Choose("Legalább 80 °C-os motor, stabil alapjárat, P/N, rögzítőfék. Először ments pillanatképet és olvasd ki a hibákat. A Time Set és Learn külön művelet; mindig az adott PCM szervizeljárását kövesd. A 30 s-os leállítás csak programidőzítő, nem sikerjelzés. Mechanikai állítás kizárólag leállított motoron.", "Engine at least 80 °C, steady idle, P/N, parking brake. Save a snapshot and read DTCs first. Time Set and Learn are separate operations; follow the service procedure for the specific PCM. The 30 s stop is a software timer, not confirmation of success. Mechanical adjustment requires engine OFF."),
                    Choose("Normál üzemben a mért befecskendezési időpont kövesse a kívántat. A meleg motor szerviz-TDC referencia −0,75…−0,25° (CARDONE), a pontos kalibráció elsőbbséget élvez. A TDC offset nem változik a gázpedállal. Time Set alatt a normál követési sáv nem alkalmazható; a tanult értéket utána külön ellenőrizd.", "In normal control, actual injection timing should track desired timing. Warm-engine service TDC reference is −0.75…−0.25° (CARDONE); the specific calibration takes priority. TDC offset does not follow throttle. The normal tracking band does not apply during Time Set; verify the learned value afterward.")),
                TransPage => (
                    Choose("A váltó mágnesszelepei, TCC és PCS vezérlésének célzott ellenőrzése.", "Perform targeted checks of transmission shift solenoids, TCC and PCS control."),
                    Choose("Előbb igazold a váltó típusát és az F5 adatfolyamot, majd ments DTC-ket. A kimeneti teszteket műhelyi körülmények között, a váltó szervizeljárása szerint végezd. A menetrögzítésben kizárólag normál automatikus vezérléssel haladj. Egyszerre egy teszt, utána vezérlés visszaadása.", "Verify transmission type and F5 data first, then save DTCs. Perform output tests in workshop conditions following the transmission service procedure. Drive recording uses normal automatic control only. Run one test at a time, then release control."),
                    Choose("A kérés vagy nyugtázás nem bizonyít mechanikus kapcsolást. Forgó hajtásláncnál vess össze fokozatot, turbina/kimenő fordulatot és áttételt; zárt TCC-nél stabil terhelésen a csúszás közelítsen nullához. A PCS mért áram kövesse a referenciaáramot; vezetéknyomás igazolásához nyomásmérő kell. A váltó pontos típusának ismerete nélkül ne minősíts.", "A request or acknowledgement does not prove a mechanical shift. With the driveline rotating, compare gear, turbine/output speeds and ratio; locked TCC slip should approach zero at steady load. PCS feedback should track reference current; line pressure requires a pressure gauge. Confirm the transmission type before drawing conclusions.")),
                _ => ("", "", "")
            };

            var panel = new StackPanel();
            // The three sections are always shown in the same order: purpose, procedure, expected
            // result.
            foreach (var (head, text) in new[]
            {
                (Choose("Miért?", "Purpose"), goal),
                (Choose("Hogyan?", "Procedure"), how),
                (Choose("Megfelelő eredmény", "Expected result"), expect)
            })
            {
                // Resources are looked up through page, because this static class has no element
                // of its own to search from. The "B.Good", "B.Text2" and "Card" keys must
                // therefore be reachable from the page.
                panel.Children.Add(new TextBlock { Text = head, FontWeight = FontWeights.SemiBold, Foreground = (Brush)page.FindResource("B.Good"), Margin = new Thickness(0, 10, 0, 4) });
                panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)page.FindResource("B.Text2"), FontSize = 12.5 });
            }

            // The Expander starts collapsed by default, so the guide takes a single header line
            // until the user opens it.
            return new Border
            {
                Style = (Style)page.FindResource("Card"),
                Margin = new Thickness(0, 0, 0, 14),
                Child = new Expander
                {
                    Header = Choose("Tesztútmutató · cél, lépések, értékelés", "Test guide · purpose, procedure, interpretation"),
                    Content = panel
                }
            };
        }
    }
}
