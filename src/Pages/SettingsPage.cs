/*
 * Builds a scrollable settings page entirely in code, as a column of styled cards for language,
 * units, recording folder, reference bands, shortcuts and an about section. Most edits are written
 * straight into the shared state object S, and folder and reference changes are also persisted
 * with S.Settings.Save(). Actions run through a common button helper, so any exception they throw
 * appears as a Bad status message. The reference editor builds one text box per ReferenceOptions
 * property through reflection, then rebuilds and checks the whole options object before saving it.
 */
using System; using System.Collections.Generic; using System.IO;
using System.Diagnostics; using System.Windows; using System.Windows.Controls; using System.Windows.Media;
using Microsoft.Win32; using BelbeVio.Core; using BelbeVio.State;
namespace BelbeVio.Pages; public sealed class SettingsPage:PageBase{private readonly TextBox _directory;
/// <summary>
/// FindResource throws if "B.Text2" is missing, so each helper here needs its style keys present in
/// the resource dictionaries.
/// </summary>
private TextBlock Text(string value)=>new(){Text=value,TextWrapping=TextWrapping.Wrap,Foreground=(Brush)FindResource("B.Text2"),Margin=new Thickness(0,4,0,8)};
/// <summary>
/// Stacks the title, shown in the H2 style, above the given elements inside a styled Border; the
/// bottom margin of 14 spaces the stacked cards.
/// </summary>
private Border Card(string title,params UIElement[] elements){var panel=new StackPanel();panel.Children.Add(new TextBlock{Text=title,Style=(Style)FindResource("T.H2"),Margin=new Thickness(0,0,0,12)});foreach(var element in elements)panel.Children.Add(element);return new Border{Style=(Style)FindResource("Card"),Child=panel,Margin=new Thickness(0,0,0,14)};}
/// <summary>
/// Catching inside the handler keeps a failed action out of the WPF event pipeline and shows its
/// message in the status bar instead.
/// </summary>
private Button Button(string value,Action action){var b=new Button{Content=value,Style=(Style)FindResource("Btn"),HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,6,10,6)};b.Click+=(_,_)=>{try{action();}catch(Exception ex){S.SetStatus(ex.Message,StatusKind.Bad);}};return b;}
/// <summary>
/// ShowDialog returns false or null on cancel, so nothing changes unless a folder was picked; the
/// path is then stored, saved and shown in the read-only box.
/// </summary>
private void Browse(){var dialog=new OpenFolderDialog();if(dialog.ShowDialog()!=true)return;S.Settings.SnapshotDir=dialog.FolderName;S.Settings.Save();_directory.Text=dialog.FolderName;}
/// <summary>
/// The folder box is read-only, so Browse is the only way the page changes it.
/// </summary>
public SettingsPage(){ _directory=new TextBox{IsReadOnly=true,MinWidth=250};
var language=new ComboBox{Width=180,HorizontalAlignment=HorizontalAlignment.Left};language.Items.Add("Magyar");language.Items.Add("English");language.SelectedIndex=L.English?1:0;
var apply=new Button{Content=L.Choose("Nyelv alkalmazása és újraindítás","Apply language and restart"),Style=(Style)FindResource("Btn"),HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,8,0,0)};
// Restarting is refused while a drive recording runs. The button is disabled to stop repeated
// clicks and is re-enabled only if the restart call throws. Index 1 maps to "en" and anything else
// to "hu".
apply.Click+=async(_,_)=>{if(S.Drive.IsRunning){S.SetStatus(L.Choose("Előbb zárd le a menetrögzítést.","Finish the drive recording first."),StatusKind.Warn);return;}apply.IsEnabled=false;try{await((MainWindow)Application.Current.MainWindow!).RestartForLanguageAsync(language.SelectedIndex==1?"en":"hu");}catch(Exception ex){apply.IsEnabled=true;S.SetStatus(ex.Message,StatusKind.Bad);}};
var root=new StackPanel{MaxWidth=900};root.Children.Add(Card("Nyelv / Language",language,Text(L.Choose("Az újraindítás lezárja a kapcsolatot és menti a naplókat. A beállítás megmarad.","Restart closes the connection and saves logs. The language setting is remembered.")),apply));
// Index 0 means metric. The choice is written to S.Metric on every selection change, with no Save
// call here.
var units=new ComboBox{Width=250,HorizontalAlignment=HorizontalAlignment.Left};units.Items.Add(L.Choose("Metrikus (°C, kPa, km/h)","Metric (°C, kPa, km/h)"));units.Items.Add("US (°F, PSI, MPH)");units.SelectedIndex=S.Metric?0:1;units.SelectionChanged+=(_,_)=>S.Metric=units.SelectedIndex==0;root.Children.Add(Card(L.Choose("Mértékegységek","Units"),units));
// The folder is created before Explorer opens it, so a path that does not exist yet still opens.
// Quoting keeps a path with spaces as one argument.
var folder=new WrapPanel();folder.Children.Add(Button(L.Choose("Tallózás…","Browse…"),Browse));folder.Children.Add(Button(L.Choose("Megnyitás","Open folder"),()=>{Directory.CreateDirectory(S.Settings.SnapshotDir);Process.Start(new ProcessStartInfo("explorer.exe","\""+S.Settings.SnapshotDir+"\"") {UseShellExecute=true});}));_directory.Text=S.Settings.SnapshotDir;root.Children.Add(Card(L.Choose("Mentések helye","Recording folder"),_directory,folder));
var referencePanel=new StackPanel();referencePanel.Children.Add(Text(L.Choose("A zöld sáv referencia, nem automatikus hibaminősítés. Az alábbi üzemi becslések és követési toleranciák SI-egységben állíthatók. Hideg motor hőmérséklete lehet a sáv alatt. A TDC-eltolás szervizreferenciája rögzített; a normál időzítés a PCM kívánt értékét követi.","Green is a reference, not an automatic diagnosis. Edit the operating estimates and tracking tolerances below in SI units. Cold-engine temperatures can be below the band. The TDC service reference is fixed; normal timing tracks the PCM target.")));
// Maps property names to their input boxes, so the save action can read back the values typed for
// each property.
var fields=new Dictionary<string,TextBox>();
// Each property value is read as a double and formatted with at most two decimals in L.Culture,
// e.g. 82.5 shows as "82.5" and 90.0 as "90". Every property name needs an entry in labels, or the
// lookup throws.
foreach(var property in typeof(ReferenceOptions).GetProperties()){var row=new DockPanel{Margin=new Thickness(0,3,0,3)};var box=new TextBox{Width=90,Text=((double)property.GetValue(S.Settings.References)!).ToString("0.##",L.Culture),HorizontalAlignment=HorizontalAlignment.Right};DockPanel.SetDock(box,Dock.Right);row.Children.Add(box);row.Children.Add(Text(labels[property.Name]));fields[property.Name]=box;referencePanel.Children.Add(row);}
// A fresh ReferenceOptions is filled and is assigned only after every check passes, so invalid
// input leaves the saved references unchanged. Each value must parse in L.Culture, be finite and
// fall within -50..300, so "310" fails. Each low limit must then be below its high limit, boost
// limits must not be negative and tolerances must be above zero. Either failure throws, and the
// button helper reports the message.
referencePanel.Children.Add(Button(L.Choose("Referenciák mentése","Save references"),()=>{var references=new ReferenceOptions();foreach(var property in typeof(ReferenceOptions).GetProperties()){if(!double.TryParse(fields[property.Name].Text,System.Globalization.NumberStyles.Float,L.Culture,out var value)||!double.IsFinite(value)||value<-50||value>300)throw new InvalidDataException(L.Choose("Érvénytelen szám: ","Invalid number: ")+labels[property.Name]);property.SetValue(references,value);}if(references.CoolantLow>=references.CoolantHigh||references.TransmissionLow>=references.TransmissionHigh||references.FuelLow>=references.FuelHigh||references.IntakeLow>=references.IntakeHigh||references.BoostLoadLow>=references.BoostLoadHigh||references.BoostIdleHigh<0||references.BoostLoadLow<0||references.TimingTolerance<=0||references.EgrTolerance<=0||references.CurrentTolerance<=0)throw new InvalidDataException(L.Choose("Az alsó határ legyen kisebb a felsőnél, a tolerancia legyen pozitív.","Lower limits must be below upper limits; tolerances must be positive."));S.Settings.References=references;S.Settings.Save();S.SetStatus(L.Choose("Referenciák mentve.","References saved."),StatusKind.Good);}));
// Shell execute hands the address to the default browser.
referencePanel.Children.Add(Button(L.Choose("TDC referencia forrása: CARDONE","TDC reference source: CARDONE"),()=>Process.Start(new ProcessStartInfo("https://my.cardone.com/techdocs/PT%2070-77-0004.pdf"){UseShellExecute=true})));
referencePanel.Children.Add(Text(L.Choose("Nincs kért turbónyomás PID: a nyomássáv pedálból, fordulatból, sebességből és BARO-ból számított becslés. Nem gyári határérték; turbókéséskor átmeneti eltérés várható. A hőmérsékletek nem követik azonnal a gázadást. Aktív tesztnél és 3 s-nál régebbi adatoknál nincs zöld sáv.","No desired-boost PID is available: pressure bands are estimated from pedal, RPM, speed and BARO. They are not factory limits; allow for turbo lag. Temperatures do not instantly follow throttle. Bands are hidden during active tests and when data is older than 3 s.")));
// The Expander keeps the long reference editor collapsed until the user opens it.
root.Children.Add(Card(L.Choose("Zöld referenciatartományok","Green reference bands"),new Expander{Header=L.Choose("Tartományok és magyarázat","Ranges and explanation"),Content=referencePanel}));
root.Children.Add(Card(L.Choose("Billentyűparancsok","Keyboard shortcuts"),Text(L.Choose("F5 – pillanatkép\nF6 – egyszerű CSV-napló\nIrányított menetrögzítés – teljes mérési ZIP-csomag","F5 – snapshot\nF6 – simple CSV log\nGuided drive recording – complete measurement ZIP package"))));
var logo=new Image{Source=Branding.Logo,Width=340,Height=125,Stretch=Stretch.Uniform,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,6,0,12)};
root.Children.Add(Card("GM ALDL diag. PRO 3.0.0",logo,Text(L.Choose("GM 6.5L TD / 8192 baud ALDL diagnosztika. Magyar és angol kezelőfelület, referenciajelzések és irányított menetrögzítés. Az eredeti SYMEREXScan Tech-től független újraírás. A jármű- és kalibrációfüggő értékeket az adott szervizdokumentáció szerint értékeld.","GM 6.5L TD / 8192 baud ALDL diagnostics. Hungarian and English interface, reference bands and guided drive recording. An independent rewrite of SYMEREXScan Tech. Interpret vehicle/calibration-specific measurements using the applicable service documentation."))));
// The right padding keeps card content clear of the vertical scroll bar, which appears only when
// needed.
Content=new ScrollViewer{Content=root,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Padding=new Thickness(0,0,8,0)};}
/// <summary>
/// Field initializers run before the constructor body, so these labels already exist when the
/// constructor loop and the save action read them. Keys must match ReferenceOptions property names
/// exactly.
/// </summary>
private readonly Dictionary<string,string> labels=new(){["CoolantLow"]=L.Choose("Hűtővíz alsó (°C)","Coolant lower (°C)"),["CoolantHigh"]=L.Choose("Hűtővíz felső (°C)","Coolant upper (°C)"),["TransmissionLow"]=L.Choose("Váltóolaj alsó (°C)","Transmission lower (°C)"),["TransmissionHigh"]=L.Choose("Váltóolaj felső (°C)","Transmission upper (°C)"),["FuelLow"]=L.Choose("Üzemanyag alsó (°C)","Fuel lower (°C)"),["FuelHigh"]=L.Choose("Üzemanyag felső (°C)","Fuel upper (°C)"),["IntakeLow"]=L.Choose("Szívott levegő alsó (°C)","Intake lower (°C)"),["IntakeHigh"]=L.Choose("Szívott levegő felső (°C)","Intake upper (°C)"),["TimingTolerance"]=L.Choose("Időzítés követés ± (°)","Timing tracking ± (°)"),["EgrTolerance"]=L.Choose("EGR követés ± (kPa)","EGR tracking ± (kPa)"),
["CurrentTolerance"]=L.Choose("PCS áram követés ± (A)","PCS current tracking ± (A)"),["BoostIdleHigh"]=L.Choose("Turbó terhelés nélkül felső (kPa)","Unloaded boost upper (kPa)"),["BoostLoadLow"]=L.Choose("Turbó terhelten alsó (kPa)","Loaded boost lower (kPa)"),["BoostLoadHigh"]=L.Choose("Turbó terhelten felső (kPa)","Loaded boost upper (kPa)")};
/// <summary>
/// Gives the page header a short summary of the sections on this page.
/// </summary>
public override string Subtitle=>L.Choose("Nyelv, mértékegységek, referenciák és mentések","Language, units, reference bands and recordings");}
