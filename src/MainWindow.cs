/*
 * Builds the whole window in code: a side menu of five views, each rebuilt from scratch by
 * Navigate, plus a two-second timer that refreshes the dashboard gauges only while they exist.
 * Actions that change settings or write files ask through Confirm where they need consent, then
 * run through Work. Work runs the task off the UI thread, locks the interface with the shared busy
 * flag and then redraws the current view. The navigationVersion counter lets the asynchronous
 * power view drop results that arrive after the user has moved on. With RenderPreview set, the
 * Loaded handler screenshots every view, runs a few read-only UI checks and closes the window.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelmeMex;
public partial class MainWindow:Window{
 /// <summary>
 /// Shared brushes are created once; Brush parses a "#RRGGBB" string, and ColorConverter throws on
 /// a malformed one.
 /// </summary>
 static readonly Brush Accent=Brush("#C9F563"), Muted=Brush("#97A6BD"), CardBg=Brush("#151D2B");
 static Brush Brush(string hex)=>new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
 /// <summary>
 /// The second argument is a backup folder under the user's local application data.
 /// </summary>
 readonly Engine engine=new(new WindowsStore(),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"1TAP Optimizer","Backups"));
 /// <summary>
 /// Fires every two seconds; started in the constructor and stopped when the window closes.
 /// </summary>
 readonly System.Windows.Threading.DispatcherTimer timer=new(){Interval=TimeSpan.FromSeconds(2)};
 /// <summary>
 /// Maps each tweak Id to its checkbox; only Tweaks fills it and every Navigate clears it, so it is
 /// empty outside the optimisation view.
 /// </summary>
 readonly Dictionary<string,CheckBox> selections=new();
 readonly Dictionary<string,Button> nav=new();
 /// <summary>
 /// These stay null outside the dashboard; RefreshMetrics treats a null cpuValue as the signal to
 /// do nothing.
 /// </summary>
 TextBlock? cpuValue,ramValue,diskValue;
 ProgressBar? cpuBar,ramBar,diskBar;
 /// <summary>
 /// Name of the view now shown; Work navigates back to it after a task so the view shows fresh
 /// state.
 /// </summary>
 string current="Przegląd";
 /// <summary>
 /// True while Work or the ping measurement runs; it blocks navigation, a second Work call and
 /// closing the window.
 /// </summary>
 bool busy;
 /// <summary>
 /// Incremented by every Navigate so an async loader can tell whether its view is still on screen.
 /// </summary>
 int navigationVersion;
 /// <summary>
 /// When true, the Loaded handler saves screenshots, runs the UI checks and then closes the window.
 /// </summary>
 public bool RenderPreview{get;set;}
 public MainWindow(){
  InitializeComponent();MachineLabel.Text=Environment.MachineName+"  /  x64";
  // Each button captures its own local copy of the view name, so each click navigates to that
  // button's view; the nav keys also drive the preview loop.
  foreach(var d in new[]{("Przegląd","◫"),("Optymalizacja","ϟ"),("Zasilanie","◇"),("Diagnostyka","◎"),("Historia i kopie","↶")}){var name=d.Item1;var b=Button(d.Item2+"   "+name,()=>Navigate(name),false);b.HorizontalContentAlignment=HorizontalAlignment.Left;b.HorizontalAlignment=HorizontalAlignment.Stretch;b.Margin=new Thickness(0,0,0,8);b.Padding=new Thickness(14,13,14,13);Navigation.Children.Add(b);nav[name]=b;}
  Navigate("Przegląd");
  timer.Tick+=(_,_)=>RefreshMetrics();timer.Start();
  // Cancels closing while busy so a running operation is not cut off; the status line tells the
  // user why.
  Closing+=(_,e)=>{if(busy){e.Cancel=true;Status.Text="Poczekaj na zakończenie bieżącej operacji.";}};
  Closed+=(_,_)=>timer.Stop();
  // Waits 700 ms before the first reading. A history entry left as "Pending" or "RestoreFailed"
  // marks an unfinished operation. Errors reading history go to the status line instead of being
  // thrown.
  Loaded+=async(_,_)=>{await Task.Delay(700);RefreshMetrics();
   try{if(engine.History().Any(x=>x.Status is "Pending" or "RestoreFailed"))Status.Text="Wykryto niedokończoną operację. Otwórz Historię i cofnij zmiany.";}catch(Exception e){Status.Text="Błąd historii: "+e.Message;}
   if(RenderPreview){Directory.CreateDirectory("artifacts");
    // For each view: navigate, wait 600 ms so async content such as power plans can appear, render
    // the window at 96 DPI and save it as preview-N.png. N is the view's position among the nav
    // keys, 0 to 4.
    foreach(var page in nav.Keys){Navigate(page);await Task.Delay(600);RefreshMetrics();UpdateLayout();var bmp=new RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32);bmp.Render(this);var enc=new PngBitmapEncoder();enc.Frames.Add(BitmapFrame.Create(bmp));using var fs=File.Create(Path.Combine("artifacts","preview-"+Array.IndexOf(nav.Keys.ToArray(),page)+".png"));enc.Save(fs);}
    // Remembers the journal count so the final check can prove the UI checks applied nothing.
    int historyBefore=engine.History().Count;
    // Raising ClickEvent on the first quick button runs the Gaming profile, which checks exactly
    // the "game" and "capture" boxes.
    Navigate("Optymalizacja");var wrap=Page.Children.OfType<WrapPanel>().First();((Button)wrap.Children[0]).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
    // Expects exactly two checked boxes and an unchecked "mouse" box; a mismatch throws and stops
    // the run.
    if(selections.Count(x=>x.Value.IsChecked==true)!=2||selections["mouse"].IsChecked==true)throw new Exception("Gaming profile UI check failed.");
    // The apply button must be enabled, which Count does only when at least one box is checked.
    if(!ActionBar.Children.OfType<Button>().Single().IsEnabled)throw new Exception("Apply button UI check failed.");
    // Setting the search text fires TextChanged; the filter must leave exactly one card visible
    // for "myszy".
    Page.Children.OfType<TextBox>().Single().Text="myszy";if(Page.Children.OfType<StackPanel>().Single().Children.OfType<Border>().Count(x=>x.Visibility==Visibility.Visible)!=1)throw new Exception("Search UI check failed.");
    ((Button)wrap.Children[3]).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
    // The fourth quick button has an empty id list, so it unchecks every box, and Count then
    // disables apply.
    if(selections.Any(x=>x.Value.IsChecked==true)||ActionBar.Children.OfType<Button>().Single().IsEnabled)throw new Exception("Clear selection UI check failed.");
    // Apply was never invoked, so the journal count must be unchanged.
    Navigate("Historia i kopie");if(engine.History().Count!=historyBefore)throw new Exception("UI read-only checks unexpectedly mutated history.");
    File.WriteAllText(Path.Combine("artifacts","ui-test-results.txt"),"PASS Five views rendered\nPASS Gaming profile selects two settings, excludes mouse acceleration\nPASS Apply action reflects selection\nPASS Text filter\nPASS Clear selection\nPASS No settings operation recorded during UI checks");
    // busy is false here, so the Closing handler does not cancel this close.
    Close();}};
 }
 /// <summary>
 /// Default text is light and wraps; the bold option uses SemiBold weight.
 /// </summary>
 static TextBlock Text(string text,double size=14,Brush?color=null,bool bold=false)=>new(){Text=text,FontSize=size,Foreground=color??Brush("#F0F3FA"),FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal,TextWrapping=TextWrapping.Wrap};
 static StackPanel Stack(params UIElement[] children){var s=new StackPanel();foreach(var c in children)s.Children.Add(c);return s;}
 /// <summary>
 /// Standard card: rounded dark panel with a 14 px bottom margin that spaces stacked cards.
 /// </summary>
 static Border Card(UIElement child,int padding=22)=>new(){Background=CardBg,CornerRadius=new CornerRadius(12),BorderBrush=Brush("#253044"),BorderThickness=new Thickness(1),Padding=new Thickness(padding),Margin=new Thickness(0,0,0,14),Child=child};
 /// <summary>
 /// Primary buttons get the accent background and dark text; the others get the neutral style.
 /// </summary>
 static Button Button(string text,Action click,bool primary=false){var b=new Button{Content=text,Background=primary?Accent:Brush("#253044"),Foreground=primary?Brush("#17200E"):Brush("#EDF2FA"),HorizontalAlignment=HorizontalAlignment.Left};b.Click+=(_,_)=>click();return b;}
 static void Gap(Panel p,int height=14)=>p.Children.Add(new Border{Height=height});
 void Subtitle(string text){var t=Text(text,13,Muted);t.Margin=new Thickness(0,0,0,22);Page.Children.Add(t);}
 /// <summary>
 /// Returns at once while busy, so a view is never torn down during an operation. Clearing the
 /// gauge references stops timer ticks from writing to detached controls. The action bar is hidden
 /// until a view shows it again.
 /// </summary>
 void Navigate(string page){if(busy)return;navigationVersion++;current=page;Page.Children.Clear();selections.Clear();cpuValue=ramValue=diskValue=null;ActionBar.Children.Clear();ActionBar.Visibility=Visibility.Collapsed;PageScroll.ScrollToTop();
  foreach(var item in nav){item.Value.Background=item.Key==page?Brush("#273528"):Brush("#111824");item.Value.Foreground=item.Key==page?Accent:Muted;}
  // Any unrecognised name gets the history title, matching the default branch of the switch below.
  PageTitle.Text=page switch{"Przegląd"=>"Przegląd komputera","Optymalizacja"=>"Dostrój swój system","Zasilanie"=>"Energia pod kontrolą","Diagnostyka"=>"Sprawdź, zanim zmienisz",_=>"Historia i przywracanie"};
  // An exception while building a view becomes an error card; anything added before the throw
  // stays on the page.
  try{switch(page){case "Przegląd":Dashboard();break;case "Optymalizacja":Tweaks();break;case "Zasilanie":Energy();break;case "Diagnostyka":Diagnostics();break;default:History();break;}}
  catch(Exception e){Page.Children.Add(Card(Text("Nie udało się wczytać danych: "+e.Message,14,Brush("#FFC28A"))));}
 }
 void Dashboard(){
  Subtitle("Rzeczywiste odczyty. Świadome zmiany. Pełna kontrola.");
  var hero=new Grid();hero.ColumnDefinitions.Add(new ColumnDefinition());hero.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(176)});
  var text=Stack(Text("MNIEJ PRZYPADKU. WIĘCEJ KONTROLI.",10,Accent,true),Text("Twój PC. Twoje zasady.",30,bold:true));Gap(text,10);
  text.Children.Add(Text("Dobierz ustawienia do swojego sposobu grania i pracy.\nKażdą zmianę ustawień poprzedza lokalna kopia.",14,Muted));Gap(text,20);text.Children.Add(Button("Wybierz profil   →",()=>Navigate("Optymalizacja"),true));hero.Children.Add(text);
  var mark=new System.Windows.Shapes.Path{Data=Geometry.Parse("M 145,27 L 63,143 L 116,143 L 99,231 L 196,107 L 140,107 Z"),Fill=Accent,Stretch=Stretch.Uniform,Width=38,Height=58,Margin=new Thickness(0,0,0,8)};
  var chip=new Border{Width=128,Height=128,CornerRadius=new CornerRadius(64),BorderThickness=new Thickness(2),BorderBrush=Accent,Background=Brush("#243124"),VerticalAlignment=VerticalAlignment.Center,Child=Stack(mark,Text("1TAP ENGINE",10,Accent,true))};
  ((StackPanel)chip.Child).HorizontalAlignment=HorizontalAlignment.Center;((StackPanel)chip.Child).VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(chip,1);hero.Children.Add(chip);
  // The gradient runs at a 25 degree angle from a green-tinted to a blue-tinted dark colour.
  var heroBorder=Card(hero,26);heroBorder.Background=new LinearGradientBrush(Color.FromRgb(27,43,35),Color.FromRgb(21,29,43),25);Page.Children.Add(heroBorder);
  var metrics=new Grid();for(int i=0;i<3;i++)metrics.ColumnDefinitions.Add(new ColumnDefinition());
  // Columns 0, 1 and 2 hold CPU, RAM and disk; the margins leave 6 px gutters between cards and
  // none at the outer edges.
  for(int i=0;i<3;i++){var value=Text("—",29,bold:true);value.Margin=new Thickness(0,8,0,12);var bar=new ProgressBar{Height=5,Minimum=0,Maximum=100};bar.Foreground=i==0?Accent:i==1?Brush("#80B8FF"):Brush("#B9A2FF");bar.Background=Brush("#2A3447");bar.BorderThickness=new Thickness(0);
    var m=Stack(Text(new[]{"PROCESOR","PAMIĘĆ RAM","DYSK SYSTEMOWY"}[i],10,Muted,true),value,bar);Gap(m,10);
    m.Children.Add(Text(new[]{"Bieżące wykorzystanie","Wykorzystana pamięć fizyczna","Zajęte miejsce"}[i],11,Muted));var card=Card(m,18);card.Margin=new Thickness(i==0?0:6,0,i==2?0:6,14);Grid.SetColumn(card,i);metrics.Children.Add(card);
    if(i==0){cpuValue=value;cpuBar=bar;}else if(i==1){ramValue=value;ramBar=bar;}else{diskValue=value;diskBar=bar;}}
  // Fills the gauges at once instead of waiting up to two seconds for the timer.
  Page.Children.Add(metrics);RefreshMetrics();
  var sys=Stack(Text("TWOJA KONFIGURACJA",10,Muted,true));Gap(sys,12);sys.Children.Add(Text(Telemetry.CpuName(),16,bold:true));Gap(sys,6);sys.Children.Add(Text($"Windows · kompilacja {Environment.OSVersion.Version.Build}    /    {Environment.ProcessorCount} procesorów logicznych",12,Muted));Page.Children.Add(Card(sys));
  var info=new Grid();info.ColumnDefinitions.Add(new ColumnDefinition());info.ColumnDefinitions.Add(new ColumnDefinition());
  var left=Stack(Text("01  Wybierz zmiany",15,bold:true),Text("Profil to gotowa selekcja. Przed zapisem zobaczysz listę ustawień.",12,Muted));
  var right=Stack(Text("02  Wróć, kiedy chcesz",15,bold:true),Text("Historia przechowuje oryginalne wartości, także brakujące wpisy.",12,Muted));
  var l=Card(left,18);l.Margin=new Thickness(0,0,7,0);var r=Card(right,18);r.Margin=new Thickness(7,0,0,0);Grid.SetColumn(r,1);info.Children.Add(l);info.Children.Add(r);Page.Children.Add(info);
 }
 /// <summary>
 /// Bytes are divided by 2^30 to get GB. For example, Total 17179869184 and Available 8589934592
 /// give "8.0 / 16 GB". The RAM bar takes mem.Load as given. The disk bar shows percent used: 500
 /// GB total with 125 GB free gives 75. Disk text is set to size 23 on each refresh, smaller than
 /// the others. Errors go to the status line so the timer keeps running.
 /// </summary>
 void RefreshMetrics(){if(cpuValue is null)return;try{var (cpu,mem)=Telemetry.Sample();cpuValue.Text=$"{cpu:0}%";cpuBar!.Value=cpu;ramValue!.Text=$"{(mem.Total-mem.Available)/1073741824.0:0.0} / {mem.Total/1073741824.0:0} GB";ramBar!.Value=mem.Load;var d=Telemetry.Disk();diskValue!.Text=$"{d.AvailableFreeSpace/1073741824.0:0} GB wolne";diskValue.FontSize=23;diskBar!.Value=100.0*(d.TotalSize-d.AvailableFreeSpace)/d.TotalSize;}catch(Exception e){Status.Text="Odczyt: "+e.Message;}}
 void Tweaks(){
  Subtitle("Zaznacz tylko potrzebne ustawienia. Stan po prawej pochodzi z rejestru Windows.");
  var quick=new WrapPanel();
  // Each profile sets every box to checked exactly when its Id is in the profile list. Ids missing
  // from the catalog are ignored, and the empty list clears every box.
  foreach(var p in new[]{("Gaming",new[]{"game","capture"}),("Lekki pulpit",new[]{"transparency","animations","menu"}),("Prywatność",new[]{"ads","extensions"}),("Wyczyść wybór",Array.Empty<string>())}){var(title,ids)=p;var b=Button(title,()=>{foreach(var item in selections)item.Value.IsChecked=ids.Contains(item.Key);});b.Margin=new Thickness(0,0,10,10);quick.Children.Add(b);}
  Page.Children.Add(quick);
  // Declared before the search handler so its lambda can use it; it is filled below before any
  // text can change.
  Dictionary<Tweak,Border>? cards=null;
  // Case-insensitive substring match over title, category and description joined with spaces;
  // empty text matches every card.
  var search=new TextBox{ToolTip="Szukaj ustawienia",Margin=new Thickness(0,2,0,14)};search.TextChanged+=(_,_)=>{foreach(var card in cards!)card.Value.Visibility=(card.Key.Title+" "+card.Key.Category+" "+card.Key.Description).Contains(search!.Text,StringComparison.CurrentCultureIgnoreCase)?Visibility.Visible:Visibility.Collapsed;};
  System.Windows.Automation.AutomationProperties.SetName(search,"Szukaj ustawienia");
  Page.Children.Add(Text("SZUKAJ USTAWIENIA",10,Muted));Page.Children.Add(search);
  var list=new StackPanel();Page.Children.Add(list);cards=new();
  foreach(var tweak in Catalog.All){var row=new Grid();row.ColumnDefinitions.Add(new ColumnDefinition());row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(130)});
   var details=new StackPanel();
   // Registers the box under the tweak Id; a repeated Id would replace the earlier entry.
   var box=new CheckBox{Content=tweak.Title,FontWeight=FontWeights.SemiBold};selections[tweak.Id]=box;details.Children.Add(box);Gap(details,8);details.Children.Add(Text(tweak.Description,13,Muted));Gap(details,6);details.Children.Add(Text(tweak.Note,11,Brush("#A3B395")));
   // Lists, under HKCU, each registry path and value name with the data it will be set to.
   var changes=new Expander{Header="Szczegóły zmian",Foreground=Muted,Margin=new Thickness(0,8,0,0),FontSize=11,Content=Text(string.Join("\n",tweak.Settings.Select(s=>$"HKCU\\{s.Path}\\{s.Name}  →  {s.Data}")),11,Muted)};
   details.Children.Add(changes);row.Children.Add(details);
   // Shows "set" only when engine.Matches holds for every setting of the tweak. The colour follows
   // the leading filled dot.
   var currentText=tweak.Settings.All(engine.Matches)?"● Ustawione":"○ Do ustawienia";var state=Stack(Text(tweak.Category.ToUpperInvariant(),10,Muted),Text(currentText,12,currentText.StartsWith('●')?Accent:Muted));state.Margin=new Thickness(16,0,0,0);Grid.SetColumn(state,1);row.Children.Add(state);
   var card=Card(row,18);cards[tweak]=card;list.Children.Add(card);}
  // Apply starts disabled; Count enables it once a box is checked.
  ActionBar.Visibility=Visibility.Visible;var apply=Button("Sprawdź i zastosuj wybrane   →",ApplySelected,true);apply.HorizontalAlignment=HorizontalAlignment.Right;apply.IsEnabled=false;ActionBar.Children.Add(apply);
  var count=Text("Nie wybrano ustawień",13,Muted);count.VerticalAlignment=VerticalAlignment.Center;count.HorizontalAlignment=HorizontalAlignment.Left;ActionBar.Children.Add(count);
  // Handlers are attached after all boxes exist, so profile buttons changing boxes also update the
  // counter.
  foreach(var c in selections.Values){c.Checked+=(_,_)=>Count();c.Unchecked+=(_,_)=>Count();}
  // For example, two checked boxes show "2 / " plus the catalog size and enable apply; zero
  // disables it.
  void Count(){var selected=selections.Values.Count(c=>c.IsChecked==true);count.Text=$"Wybrane ustawienia: {selected} / {Catalog.All.Length}";apply.IsEnabled=selected>0;}
 }
 /// <summary>
 /// Collects the checked tweaks in catalog order; with none checked it only sets a hint.
 /// </summary>
 async void ApplySelected(){var selected=Catalog.All.Where(x=>selections[x.Id].IsChecked==true).ToArray();if(selected.Length==0){Status.Text="Najpierw zaznacz ustawienia lub wybierz profil.";return;}
  // The confirmation lists each chosen title with its note; cancelling returns without touching
  // anything.
  if(!Confirm("Zastosować wybrane ustawienia?",string.Join("\n\n",selected.Select(x=>"• "+x.Title+"\n"+x.Note))+"\n\nProgram zapisze poprzednie wartości. Część zmian wymaga ponownego logowania."))return;
  // All settings of the chosen tweaks are passed as one flat sequence under one title. A null
  // journal means nothing needed changing; otherwise the message reports the number of recorded
  // changes.
  await Work(()=>{var journal=engine.Apply("Ustawienia: "+string.Join(", ",selected.Select(x=>x.Title)),selected.SelectMany(x=>x.Settings));return journal is null?"Wszystkie wybrane wartości są już ustawione.":$"Zapisano i zweryfikowano {journal.Changes.Count} wartości. Kopia jest w Historii. Zaloguj się ponownie, jeśli wymaga tego ustawienie.";});
 }
 /// <summary>
 /// Captures the navigation version before any await so later results can be checked against it.
 /// </summary>
 async void Energy(){int requestVersion=navigationVersion;Subtitle("Wybierz istniejący plan Windows. Wyższa wydajność może oznaczać większy pobór energii i temperaturę.");var loading=Text("Odczytywanie planów zasilania…",14,Muted);Page.Children.Add(loading);
  // Both power queries run on a worker thread. If the version moved meanwhile, the user left this
  // view and the results are dropped.
  try{var (active,plans)=await Task.Run(()=>(Power.Active(),Power.Plans()));if(requestVersion!=navigationVersion)return;Page.Children.Remove(loading);
   // The active plan gets a label, the others a switch button. A plan with an empty name shows its
   // Id. Switching goes through Confirm and Work as a single catalog setting for that plan Id.
   foreach(var plan in plans){bool isActive=plan.Id==active;var s=Stack(Text(plan.Name.Length>0?plan.Name:plan.Id,19,bold:true),Text(plan.Id,11,Muted));Gap(s,12);if(isActive)s.Children.Add(Text("● Aktualnie aktywny",13,Accent));else s.Children.Add(Button("Włącz ten plan",async()=>{if(!Confirm("Zmienić plan zasilania?",plan.Name+"\n\nPoprzedni plan zostanie zapisany w Historii. Dostępność i działanie planów zależą od urządzenia."))return;await Work(()=>{engine.Apply("Plan zasilania: "+plan.Name,new[]{Catalog.Power(plan.Id)});return "Zmieniono i zweryfikowano plan zasilania.";});}));Page.Children.Add(Card(s));}
   Page.Children.Add(Button("Otwórz ustawienia zasilania Windows",()=>Open("ms-settings:powersleep")));
  }catch(Exception ex){if(current=="Zasilanie")loading.Text="Błąd odczytu: "+ex.Message;}
 }
 void Diagnostics(){
  Subtitle("Odczyty i narzędzia Windows pomagają znaleźć przyczynę problemu przed optymalizacją.");
  // Each button opens a Windows settings page through the shell.
  var tools=new WrapPanel();foreach(var t in new[]{("Aplikacje autostartu","ms-settings:startupapps"),("Pamięć i czyszczenie","ms-settings:storagesense"),("Ustawienia grafiki","ms-settings:display-advancedgraphics"),("Tryb gry","ms-settings:gaming-gamemode"),("Przechwytywanie","ms-settings:gaming-gamedvr")}){var b=Button(t.Item1,()=>Open(t.Item2));b.Margin=new Thickness(0,0,8,10);tools.Children.Add(b);}Page.Children.Add(tools);
  var net=Stack(Text("Połączenie sieciowe",18,bold:true)); Gap(net,10);var adapters=Telemetry.Network();
  foreach(var a in adapters){net.Children.Add(Text(a.name,14,bold:true));net.Children.Add(Text(a.detail,12,Muted));Gap(net,10);}
  if(adapters.Count==0)net.Children.Add(Text("Brak aktywnego interfejsu sieciowego.",13,Muted));
  // Describes the measurement: five ICMP attempts to the fixed address 1.1.1.1.
  var pingResult=Text("Pomiar do 1.1.1.1 (Cloudflare): 5 prób ICMP. To nie jest ping do serwera gry.",12,Muted);net.Children.Add(pingResult);Gap(net,12);
  // Sets busy itself instead of using Work, so navigation and closing stay blocked while it runs.
  // It makes five attempts with a 1200 ms timeout and a 150 ms pause between them. A non-success
  // reply or PingException counts as lost. For example, replies of 10, 12 and 14 ms with two lost
  // give average 12.0, min 10, max 14 and 2/5. finally always unlocks the UI.
  var ping=Button("Zmierz opóźnienie",()=>{});ping.Click+=async(_,_)=>{if(busy)return;busy=true;Navigation.IsEnabled=false;ping.IsEnabled=false;Status.Text="Pomiar sieci…";var times=new List<long>();var lost=0;try{for(int i=0;i<5;i++){using var p=new Ping();try{var r=await p.SendPingAsync("1.1.1.1",1200);if(r.Status==IPStatus.Success)times.Add(r.RoundtripTime);else lost++;}catch(PingException){lost++;}await Task.Delay(150);}pingResult.Text=times.Count==0?"Brak odpowiedzi ICMP. Serwer lub sieć może blokować ping; nie oznacza to braku Internetu.":$"Średnio {times.Average():0.0} ms  ·  min {times.Min()} ms  ·  max {times.Max()} ms  ·  brak odpowiedzi: {lost}/5";Status.Text="Pomiar zakończony. Wynik dotyczy wyłącznie tego celu i tej chwili.";}catch(Exception e){Status.Text=e.Message;}finally{busy=false;Navigation.IsEnabled=true;ping.IsEnabled=true;}};
  net.Children.Add(ping);Page.Children.Add(Card(net));
  var proc=Stack(Text("Najwięcej pamięci RAM",18,bold:true),Text("Bieżący zestaw roboczy procesu. Odczyt przy otwarciu tego widoku.",12,Muted));Gap(proc,14);
  // Working-set bytes are divided by 2^20 to show MB, right-aligned in a 100 px column.
  foreach(var p in Telemetry.Processes()){var row=new Grid{Margin=new Thickness(0,0,0,9)};row.ColumnDefinitions.Add(new ColumnDefinition());row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(100)});row.Children.Add(Text(p.name,13));var memory=Text($"{p.bytes/1048576.0:0} MB",13,Muted);memory.HorizontalAlignment=HorizontalAlignment.Right;Grid.SetColumn(memory,1);row.Children.Add(memory);proc.Children.Add(row);}Page.Children.Add(Card(proc));
  // Refresh rebuilds the whole view, so network, process and readings are taken again.
  var actions=new WrapPanel();actions.Children.Add(Button("Odśwież odczyty",()=>Navigate("Diagnostyka")));var export=Button("Eksportuj raport JSON",ExportReport,true);export.Margin=new Thickness(10,0,0,0);actions.Children.Add(export);Page.Children.Add(actions);
 }
 /// <summary>
 /// The save dialog runs on the UI thread; the snapshot and file write run inside Work. The default
 /// name carries the current time. Each tweak's applied flag uses the same every-setting test as
 /// the optimisation view. A write failure ends in Work's warning box.
 /// </summary>
 async void ExportReport(){var dialog=new Microsoft.Win32.SaveFileDialog{Filter="Raport JSON|*.json",FileName="1TAP-raport-"+DateTime.Now.ToString("yyyyMMdd-HHmm")+".json"};if(dialog.ShowDialog()!=true)return;await Work(()=>{var (cpu,mem)=Telemetry.Sample();var d=Telemetry.Disk();var data=new{created=DateTime.Now,os=Environment.OSVersion.Version.ToString(),cpu=Telemetry.CpuName(),threads=Environment.ProcessorCount,totalRam=mem.Total,freeRam=mem.Available,freeDisk=d.AvailableFreeSpace,power=Power.Active(),settings=Catalog.All.Select(t=>new{t.Id,t.Title,applied=t.Settings.All(engine.Matches)})};File.WriteAllText(dialog.FileName,JsonSerializer.Serialize(data,new JsonSerializerOptions{WriteIndented=true}));return "Raport zapisany: "+dialog.FileName;});}
 void History(){
  Subtitle("Cofanie przywraca zapisane wartości, a nie domyślne ustawienia. Operacje cofamy od najnowszej.");
  var toolbar=new WrapPanel();
  toolbar.Children.Add(Button("Otwórz folder kopii",()=>{Directory.CreateDirectory(engine.DirectoryPath);Open(engine.DirectoryPath);}));
  var refresh=Button("Odśwież historię",()=>Navigate("Historia i kopie"));refresh.Margin=new Thickness(10,0,0,0);toolbar.Children.Add(refresh);
  Page.Children.Add(toolbar);Gap(Page,14);
  // Only the first journal from History whose status is not Restored gets an undo button.
  var journals=engine.History();var latest=journals.FirstOrDefault(x=>x.Status!="Restored");
  if(journals.Count==0){var empty=Stack(Text("Gotowy na pierwszy krok.",24,bold:true));Gap(empty,14);empty.Children.Add(Text("Nie zastosowano jeszcze żadnych zmian przez 1TAP. Po pierwszej operacji zobaczysz tu jej kopię i przycisk cofania.",14,Muted));Gap(empty,20);empty.Children.Add(Button("Przejdź do optymalizacji",()=>Navigate("Optymalizacja"),true));Page.Children.Add(Card(empty,30));}
  // Applied, Restored and Pending get their own labels; any other status is shown as needing
  // attention. A missing previous value is shown as "no entry", and a non-empty error appears in
  // orange.
  foreach(var j in journals){var stack=Stack(Text(j.Created.ToString("dd.MM.yyyy  HH:mm:ss"),11,Muted),Text(j.Title,16,bold:true));Gap(stack,9);stack.Children.Add(Text($"{j.Changes.Count} wartości  ·  "+(j.Status=="Applied"?"Zastosowano":j.Status=="Restored"?"Cofnięto":j.Status=="Pending"?"Operacja przerwana — wymaga cofnięcia":"Cofnięcie wymaga uwagi"),12,j.Status=="Restored"?Muted:Accent));var details=string.Join("\n",j.Changes.Select(c=>$"{c.Setting.Id}: {(c.Before.Exists?c.Before.Data:"brak wpisu")}  →  {c.Setting.Data}"));stack.Children.Add(new Expander{Header="Zapisane wartości",Foreground=Muted,FontSize=12,Margin=new Thickness(0,10,0,0),Content=Text(details,11,Muted)});if(j.Error.Length>0)stack.Children.Add(Text(j.Error,12,Brush("#FFC28A")));
   // Undo confirms with the recorded values and then runs engine.Restore inside Work.
   if(j.Id==latest?.Id){Gap(stack,14);stack.Children.Add(Button("Cofnij tę operację",async()=>{if(!Confirm("Przywrócić poprzednie wartości?",j.Title+"\n\n"+details+"\n\nZmiany z innych programów nie zostaną nadpisane w przypadku konfliktu."))return;await Work(()=>{engine.Restore(j);return "Przywrócono i zweryfikowano poprzednie wartości. Może być wymagane ponowne logowanie.";});},true));}
   Page.Children.Add(Card(stack));}
  Page.Children.Add(Text("Kopie obejmują wyłącznie ustawienia zmieniane przez 1TAP. Nie są pełną kopią systemu ani punktem przywracania Windows.",11,Muted));
 }
 /// <summary>
 /// Modal dialog owned by this window. The cancel button has IsCancel, so Esc returns false, and
 /// closing by the title bar gives null, also false. The buttons are docked to the bottom before
 /// the scroll area is added, so the body fills the remaining space.
 /// </summary>
 bool Confirm(string title,string body){var dialog=new Window{Title=title,Width=620,Height=480,MinHeight=350,Owner=this,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Brush("#111824"),FontFamily=FontFamily};var panel=new DockPanel{Margin=new Thickness(24)};var buttons=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,20,0,0)};buttons.Children.Add(Button("Anuluj",()=>{dialog.DialogResult=false;}));((Button)buttons.Children[0]).IsCancel=true;var ok=Button("Potwierdź",()=>{dialog.DialogResult=true;},true);ok.Margin=new Thickness(10,0,0,0);buttons.Children.Add(ok);DockPanel.SetDock(buttons,Dock.Bottom);panel.Children.Add(buttons);var scroll=new ScrollViewer{Content=Text(body,14),VerticalScrollBarVisibility=ScrollBarVisibility.Auto};panel.Children.Add(scroll);dialog.Content=panel;return dialog.ShowDialog()==true;}
 /// <summary>
 /// A call made while busy returns at once and its task never runs. Page, menu and action bar are
 /// disabled while the task runs on the thread pool. An exception becomes the status text and is
 /// also shown in a warning box. busy is cleared in finally before Navigate runs, because Navigate
 /// does nothing while busy.
 /// </summary>
 async Task Work(Func<string> task){if(busy)return;busy=true;Page.IsEnabled=false;Navigation.IsEnabled=false;ActionBar.IsEnabled=false;Status.Text="Pracuję… Kopia i weryfikacja mogą potrwać kilka sekund.";string result;try{result=await Task.Run(task);}catch(Exception e){result="Operacja nie została ukończona: "+e.Message;MessageBox.Show(this,result,"1TAP — szczegóły",MessageBoxButton.OK,MessageBoxImage.Warning);}finally{busy=false;Page.IsEnabled=true;Navigation.IsEnabled=true;ActionBar.IsEnabled=true;}
  Navigate(current);Status.Text=result;}
 /// <summary>
 /// Shell execution lets ms-settings links and folder paths open with their default handler;
 /// failures go to the status line.
 /// </summary>
 void Open(string uri){try{Process.Start(new ProcessStartInfo(uri){UseShellExecute=true});}catch(Exception e){Status.Text="Nie udało się otworzyć: "+e.Message;}}
}
