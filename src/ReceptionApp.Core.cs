/*
 * A WPF desktop shell with a French interface that sends requests to a local Python engine, one
 * JSON line each way, and draws its pages from the replies. Main creates the Application and calls
 * Open, which builds the window; the window's Loaded event runs Reload (the engine's "state"
 * action) and then Show("Accueil"). Pages read the cached `state`, `Ds` and `Settings` through the
 * loose accessors G, S, A and N, and rebuild the shared `page` panel with the building-block
 * methods. User actions go through Run, which turns any exception into a warning box, so a failing
 * engine call never closes the window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

// Core of the shell: values, building blocks, engine calls, navigation, main window and Main.
internal partial class ReceptionApp
{
 private sealed partial class TariffAssessment{public ReceptionApp app;public object grid;}
 /// <summary>
 /// fr-FR formatting uses a comma as the decimal mark and a space-like group separator, so
 /// Eur(1234.5) gives "1 234,50 €".
 /// </summary>
 static readonly CultureInfo Fr=CultureInfo.GetCultureInfo("fr-FR");
 /// <summary>
 /// The default maximum JSON length is lifted so that large state replies still deserialize;
 /// objects come back as Dictionary&lt;string,object&gt; and arrays as object arrays, which is why
 /// G and A work on those types.
 /// </summary>
 static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=int.MaxValue};
 // Root holds app\ and runtime\: the exe's folder, or its parent when app\ is not beside the exe.
 static readonly string Root=Directory.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"app"))?AppDomain.CurrentDomain.BaseDirectory:Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,".."));
 /// <summary>
 /// Each brush is created once and shared by every control that uses that colour.
 /// </summary>
 static readonly Brush Navy=C("#17324D"),Teal=C("#0E9F8E"),Orange=C("#F08A24"),Blue=C("#2B91F4"),Green=C("#12A37F"),Muted=C("#6B7D90"),Line=C("#DDE7EE");

 /// <summary>
 /// `page` is the panel that every page renderer fills; `engine` and `input` keep one process alive
 /// across Calls; `sel` is the selected dossier's id, which Selected and OpenDetail use.
 /// </summary>
 Window win;StackPanel page;TextBox search;TextBlock toast;Process engine;StreamWriter input;string sel;
 /// <summary>
 /// `state` holds the engine's last "state" result, and Reload caches `Settings`, `Historical`,
 /// `snapshot` and the dossier rows `Ds` from it; `compact` lowers table row height from 30 to 22.
 /// </summary>
 object state=new Dictionary<string,object>(),Settings,Historical,snapshot;List<object> Ds=new List<object>();bool Demo,compact;
 /// <summary>
 /// The view choices are kept in fields so they survive Show, which clears only the page; the
 /// initial values are the labels that the pages compare against.
 /// </summary>
 string current="Accueil",filter="Tous les statuts",detailTab="Vue d’ensemble",planView="Journée",analysisYear="",analysisMode="Mois",reportTab="Synthèse",modalRenderFolder;DateTime planDay=DateTime.Today;

 // Values read from JavaScriptSerializer data: G returns null when the key or the object is missing.
 static object G(object o,string k){var d=o as IDictionary<string,object>;object v;return d!=null&&k!=null&&d.TryGetValue(k,out v)?v:null;}
 /// <summary>
 /// Null becomes "" so string comparisons never meet null; the invariant culture keeps 1.5 as
 /// "1.5".
 /// </summary>
 static string S(object o){return o==null?"":Convert.ToString(o,CultureInfo.InvariantCulture);}
 /// <summary>
 /// Strings and dictionaries are excluded because they are also IEnumerable; any other value,
 /// including null, gives an empty list, so a missing key iterates as nothing.
 /// </summary>
 static List<object> A(object o){return o is IEnumerable&&!(o is string)&&!(o is IDictionary)?((IEnumerable)o).Cast<object>().ToList():new List<object>();}
 /// <summary>
 /// Arguments are read as key/value pairs: a trailing odd key is dropped, a repeated key keeps its
 /// last value, and a null key becomes "".
 /// </summary>
 static Dictionary<string,object> D(params object[] kv){var d=new Dictionary<string,object>();for(int i=0;i+1<kv.Length;i+=2)d[S(kv[i])]=kv[i+1];return d;}
 /// <summary>
 /// Commas become dots and spaces and non-breaking spaces are removed, so "1 234,5" gives 1234.5;
 /// true gives 1, and null or unparseable text gives 0.
 /// </summary>
 static double N(object o){double v;return o is bool?((bool)o?1:0):double.TryParse(S(o).Replace(',','.').Replace(" ","").Replace("\u00A0",""),NumberStyles.Float,CultureInfo.InvariantCulture,out v)?v:0;}
 /// <summary>
 /// Numeric text is rounded to a whole number with grouping ("12,7" gives "13"); spaces are not
 /// stripped, so "1 234" fails to parse and is returned unchanged.
 /// </summary>
 static string F(object o){double v;return double.TryParse(S(o).Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out v)?v.ToString("N0",Fr):S(o);}
 /// <summary>
 /// Shows at most two decimals, so 2.5 gives "2,5" and 3 gives "3".
 /// </summary>
 static string Dec(object o){return N(o).ToString("#,##0.##",Fr);}
 static string Eur(object o){return N(o).ToString("#,##0.00",Fr)+" €";}
 static string Money(object o){return N(o).ToString("#,##0",Fr)+" €";}
 /// <summary>
 /// Text that fails to parse is returned as it is; the '/' in the format is the current culture's
 /// date separator.
 /// </summary>
 static string Date(object o){DateTime d;return DateTime.TryParse(S(o),CultureInfo.InvariantCulture,DateTimeStyles.None,out d)?d.ToString("dd/MM/yyyy"):S(o);}
 /// <summary>
 /// Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
 /// </summary>
 static int Int(object o){return (int)Math.Round(N(o));}
 /// <summary>
 /// Trims the text, then replaces each run of characters other than letters, digits, underscore or
 /// colon with one hyphen: "Quai A / 2" gives "Quai-A-2".
 /// </summary>
 static string Tok(string s){return Regex.Replace(s.Trim(),@"[^\w:]+","-");}
 static double U(double x){return Math.Round(x,2);}
 /// <summary>
 /// Reads estimate.phases[phase]; a missing level anywhere gives null from G and therefore 0.
 /// </summary>
 static double Hp(object d,string phase){return N(G(G(G(d,"estimate"),"phases"),phase));}
 static SolidColorBrush C(string hex){return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));}

 // Building blocks.
 TextBlock T(string s,double size=12,Brush b=null,bool bold=false){return new TextBlock{Text=s,FontSize=size,Foreground=b??Navy,FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal,TextWrapping=TextWrapping.Wrap};}
 StackPanel V(params UIElement[] items){var p=new StackPanel();foreach(var i in items)p.Children.Add(i);return p;}
 StackPanel H(params UIElement[] items){var p=V(items);p.Orientation=Orientation.Horizontal;return p;}
 /// <summary>
 /// An empty label collapses the button; clicks go through Run so errors show as a message box;
 /// `main` selects the teal primary style.
 /// </summary>
 Button B(string s,Action a,bool main=false){var b=new Button{Content=s,Padding=new Thickness(14,7,14,7),Margin=new Thickness(0,0,8,6),Background=main?Teal:Brushes.White,Foreground=main?Brushes.White:Navy,BorderBrush=main?Teal:Line,HorizontalAlignment=HorizontalAlignment.Left,Cursor=Cursors.Hand,Visibility=s==""?Visibility.Collapsed:Visibility.Visible};b.Click+=delegate{if(a!=null)Run(a);};return b;}
 Border Card(UIElement c,Thickness? p=null){return new Border{Child=c,Background=Brushes.White,BorderBrush=Line,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8),Padding=p??new Thickness(18),Margin=new Thickness(0,0,0,14)};}
 /// <summary>
 /// A label/value line in a 1 : 1.3 column ratio, with the value in bold.
 /// </summary>
 Grid Row(string a,string b,Brush c=null){var g=Columns(new[]{1.0,1.3},T(a,12,Muted),T(b,12,c??Navy,true));g.Margin=new Thickness(0,3,0,3);return g;}
 Border Note(string s,bool warn=false){return new Border{Background=C(warn?"#FFF4E5":"#EEF5FB"),CornerRadius=new CornerRadius(6),Padding=new Thickness(12,9,12,9),Margin=new Thickness(0,8,0,8),Child=T(s,11,warn?C("#9A5B13"):Muted)};}
 Border Pill(string s,string bg,string fg){return new Border{Background=C(bg),CornerRadius=new CornerRadius(11),Padding=new Thickness(10,3,10,3),HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Center,Child=T(s,11,C(fg),true)};}
 Border Gap(double h=10){return new Border{Height=h};}
 // A double-click on a row opens it through Run; the rows are shown by key with a dictionary binding.
 DataGrid Table(string[] heads,string[] keys,IEnumerable<Dictionary<string,object>> rows,Action<Dictionary<string,object>> open,double height)
 {
  // The rows are copied into a list when the grid is built, so later changes to the source do not
  // appear; sorting and editing are turned off.
  var g=new DataGrid{AutoGenerateColumns=false,IsReadOnly=true,CanUserSortColumns=false,HeadersVisibility=DataGridHeadersVisibility.Column,GridLinesVisibility=DataGridGridLinesVisibility.Horizontal,HorizontalGridLinesBrush=Line,BorderBrush=Line,Background=Brushes.White,Height=height,MinRowHeight=compact?22:30,Margin=new Thickness(0,8,0,8),ItemsSource=rows.ToList()};
  // The binding path "[key]" uses the dictionary indexer; `keys` must have at least as many
  // entries as `heads`, or indexing fails.
  for(int i=0;i<heads.Length;i++)g.Columns.Add(new DataGridTextColumn{Header=heads[i],Binding=new Binding("["+keys[i]+"]"),Width=new DataGridLength(1,DataGridLengthUnitType.Star)});
  // ContainerFromElement walks from the clicked element up to its row; a double-click on the
  // header or on empty space finds no row, so nothing opens.
  if(open!=null)g.MouseDoubleClick+=(o,e)=>{var row=ItemsControl.ContainerFromElement(g,(DependencyObject)e.OriginalSource) as DataGridRow;if(row!=null)Run(()=>open((Dictionary<string,object>)row.Item));};
  return g;
 }
 /// <summary>
 /// Columns gives the text a star width of 1 and the buttons a width of 0, which is then replaced
 /// by Auto so the buttons sit on the right at their natural width.
 /// </summary>
 void Title(string t,string sub,params UIElement[] buttons){var g=Columns(new[]{1.0,0},V(T(t,24,Navy,true),T(sub,12,Muted)),H(buttons));g.ColumnDefinitions[1].Width=GridLength.Auto;g.Margin=new Thickness(0,0,0,14);page.Children.Add(g);}
 /// <summary>
 /// The selected tab is drawn as a primary button; each click passes its own name to `on`.
 /// </summary>
 void Tabs(string[] names,string sel,Action<string> on){var h=H();foreach(var n in names){var x=n;h.Children.Add(B(x,()=>on(x),x==sel));}page.Children.Add(h);}
 /// <summary>
 /// A missing weight defaults to 1; every item except the last gets a right margin of 14.
 /// </summary>
 Grid Columns(double[] w,params UIElement[] items){var g=new Grid();for(int i=0;i<items.Length;i++){g.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(i<w.Length?w[i]:1,GridUnitType.Star)});var b=new Border{Child=items[i],Margin=new Thickness(0,0,i<items.Length-1?14:0,0)};Grid.SetColumn(b,i);g.Children.Add(b);}return g;}
 Border Metric(string icon,string value,string label,string sub,Brush c,string bg){return Card(H(IconTile(icon,c,bg),V(T(value,22,Navy,true),T(label,12,Navy,true),T(sub,10,Muted))));}
 /// <summary>
 /// Unknown icon names fall back to "▣"; HomePage's "arrivals" is one such name.
 /// </summary>
 Border IconTile(string icon,Brush c,string bg){return new Border{Width=42,Height=42,CornerRadius=new CornerRadius(10),Background=C(bg),Margin=new Thickness(0,0,12,0),VerticalAlignment=VerticalAlignment.Top,Child=new TextBlock{Text=icon=="people"?"☺":icon=="alert"?"!":icon=="clock"?"◷":icon=="chart"?"▥":icon=="cost"?"€":"▣",FontSize=18,FontWeight=FontWeights.Bold,Foreground=c,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center}};}
 /// <summary>
 /// Each toast starts its own 6-second timer, which hides the text only if it still shows the same
 /// message, so a newer toast is not hidden early by an older timer.
 /// </summary>
 void Toast(string m){if(toast==null)return;toast.Text=m;toast.Visibility=Visibility.Visible;var t=new DispatcherTimer{Interval=TimeSpan.FromSeconds(6)};t.Tick+=delegate{t.Stop();if(toast.Text==m)toast.Visibility=Visibility.Collapsed;};t.Start();}
 /// <summary>
 /// The two values are read back under the keys "a" and "b" and passed on as strings.
 /// </summary>
 void Prompt(string title,string a,string b,Action<string,string> done){SimpleForm(title,new[]{"a|"+a+"|","b|"+b+"|"},p=>done(S(p["a"]),S(p["b"])));}
 bool Confirm(string m){return MessageBox.Show(win,m,"Confirmation",MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes;}

 // Engine: one process Root\runtime\python.exe app\service.py, one JSON line in, one JSON line out.
 object Call(string action,object payload)
 {
  // The process is started on the first call, or again after it has exited; the working directory
  // is Root, so the relative script path app\service.py resolves from there.
  if(engine==null||engine.HasExited){var p=new ProcessStartInfo(Path.Combine(Root,"runtime","python.exe"),Path.Combine("app","service.py")){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,StandardOutputEncoding=new UTF8Encoding(false),WorkingDirectory=Root};
   // PYTHONIOENCODING makes the engine write UTF-8, which matches the decoder set on standard
   // output.
   p.EnvironmentVariables["RC360_USER"]=Environment.UserDomainName+"\\"+Environment.UserName;p.EnvironmentVariables["PYTHONIOENCODING"]="utf-8";
   // The writer uses UTF-8 without a byte order mark, so the first JSON line stays valid;
   // AutoFlush sends each line before ReadLine starts waiting.
   engine=Process.Start(p);input=new StreamWriter(engine.StandardInput.BaseStream,new UTF8Encoding(false)){AutoFlush=true,NewLine="\n"};}
  // The request is {"action","payload"}; ReadLine blocks the UI thread until the engine answers,
  // so calls are strictly one at a time.
  input.WriteLine(Json.Serialize(D("action",action,"payload",payload)));var line=engine.StandardOutput.ReadLine();
  // A null line means the engine closed its output; clearing `engine` makes the next Call start a
  // new process.
  if(line==null){engine=null;throw new Exception("Le moteur local s’est arrêté. Relancez l’action.");}
  // The reply is {ok, error, result}; a missing "ok" converts to false, so the call throws with
  // the error text, which may be empty.
  var r=Json.DeserializeObject(line);if(!Convert.ToBoolean(G(r,"ok")))throw new Exception(S(G(r,"error")));return G(r,"result");
 }
 /// <summary>
 /// Returns false when the state has no "allowed" list.
 /// </summary>
 bool Can(string action){return A(G(state,"allowed")).Any(x=>S(x)==action);}
 /// <summary>
 /// `state` is replaced only after Call returns, so a failed reload leaves the previous data and
 /// caches in place.
 /// </summary>
 void Reload(){state=Call("state",null);Ds=Rows("dossiers");Settings=G(state,"settings");Historical=G(state,"historical");snapshot=G(state,"snapshot");}
 void Run(Action a){try{a();}catch(Exception e){MessageBox.Show(win,e.Message,"RECEPTION CONTROL 360",MessageBoxButton.OK,MessageBoxImage.Warning);}}
 List<object> Rows(string key){return A(G(state,key));}
 /// <summary>
 /// Returns null when nothing is selected or when the id is no longer in Ds.
 /// </summary>
 object Selected(){return Ds.FirstOrDefault(d=>S(G(d,"id"))==sel);}
 /// <summary>
 /// The detail tab is reset so every dossier opens on its overview.
 /// </summary>
 void OpenDetail(object d){sel=S(G(d,"id"));detailTab="Vue d’ensemble";Show("Dossier");}
 void Show(string name)
 {
  // `current` is set before rendering; a name with no case leaves the page empty.
  current=name;page.Children.Clear();
  switch(name){case "Accueil":HomePage();break;case "Arrivages":Arrivals();break;case "Dossier":Detail();break;case "Priorités":Priorities();break;case "Planning":Planning();break;case "Effectifs":Staff();break;case "Coûts":Costs();break;case "Grilles tarifaires":TariffPage();break;case "Analyses":Analysis();break;case "Rapports":Reports();break;
   case "Prestataires":Providers();break;case "Journal d’audit":Audit();break;case "Suivi maritime":Transport("Maritime");break;case "Suivi aérien":Transport("Aérien");break;case "Stocks / WMS":Wms();break;case "Paramètres":SettingsPage();break;case "Apprentissage":LearningPage();break;}
 }
 /// <summary>
 /// These labels must match Show's cases exactly, including the typographic apostrophe; "Dossier"
 /// is not listed and is reached through OpenDetail.
 /// </summary>
 static readonly string[] Menu={"Accueil","Arrivages","Priorités","Planning","Effectifs","Coûts","Grilles tarifaires","Analyses","Rapports","Prestataires","Suivi maritime","Suivi aérien","Stocks / WMS","Journal d’audit","Apprentissage","Paramètres"};
 // Main window: side menu (a click clears the selected dossier) with the search box, page area, toast; a timer reloads the state while it is open.
 void Open()
 {
  // Every change to the search text renders the Arrivages page again.
  page=V();search=new TextBox{Padding=new Thickness(6),Margin=new Thickness(0,0,0,14),ToolTip="Rechercher un dossier (TC, fournisseur, conditionnement)"};search.TextChanged+=delegate{Run(()=>Show("Arrivages"));};
  var menu=V(T("RECEPTION CONTROL 360",16,Brushes.White,true),T("Contrôle des réceptions",10,C("#BFD3E0")),Gap(14),search);
  // Clearing `sel` means pages opened from the menu start with no dossier selected.
  foreach(var n in Menu){var x=n;var b=B(x,()=>{sel=null;Show(x);});b.HorizontalAlignment=HorizontalAlignment.Stretch;b.HorizontalContentAlignment=HorizontalAlignment.Left;menu.Children.Add(b);}
  // The page area and the toast share column 1; the toast is added later, so it is drawn over the
  // page at the bottom right.
  var area=new ScrollViewer{Content=new Border{Padding=new Thickness(26),Child=page},VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Background=C("#F4F8FB")};Grid.SetColumn(area,1);
  toast=new TextBlock{Background=Navy,Foreground=Brushes.White,Padding=new Thickness(16,10,16,10),Margin=new Thickness(20),MaxWidth=520,TextWrapping=TextWrapping.Wrap,HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Bottom,Visibility=Visibility.Collapsed};Grid.SetColumn(toast,1);
  var g=new Grid();g.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(230)});g.ColumnDefinitions.Add(new ColumnDefinition());
  g.Children.Add(new Border{Background=Navy,Padding=new Thickness(14),Child=new ScrollViewer{Content=menu,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}});g.Children.Add(area);g.Children.Add(toast);
  win=new Window{Title="RECEPTION CONTROL 360",Width=1400,Height=900,WindowStartupLocation=WindowStartupLocation.CenterScreen,Content=g,FontFamily=new FontFamily("Segoe UI"),Foreground=Navy};
  // The reload only refreshes data and does not redraw the page; errors are ignored so a stopped
  // engine does not raise a box every minute.
  var timer=new DispatcherTimer{Interval=TimeSpan.FromMinutes(1)};timer.Tick+=delegate{try{Reload();}catch{}};timer.Start();
  // Marking the exception handled keeps the application running after errors that Run did not
  // catch.
  Application.Current.DispatcherUnhandledException+=(o,e)=>{e.Handled=true;MessageBox.Show(win,e.Exception.Message,"RECEPTION CONTROL 360");};
  // The first load runs once the window exists, so a startup failure is reported in a box owned by
  // the window.
  win.Loaded+=delegate{Run(()=>{Reload();Show("Accueil");});};
  // Blocks until the main window closes.
  Application.Current.Run(win);
 }

 // Home page, dossier actions, cost tabs, generic import, draft composing, the plan's start and the measured hours.
 void HomePage()
 {
  // Clears and sets `current` itself so it can also be called without going through Show; "open"
  // means any status other than Réceptionné.
  page.Children.Clear();current="Accueil";var open=Ds.Where(d=>S(G(d,"status"))!="Réceptionné").ToList();
  Title("Tableau de bord","Réceptions à venir, charge estimée et capacité",B("+ Nouveau dossier",()=>EditDossier(null),true));
  page.Children.Add(Columns(new[]{1.0,1.0,1.0},Metric("arrivals",F(open.Count),"Dossiers ouverts","Hors réceptionnés",Teal,"#EAF8F6"),Metric("people",Dec(open.Sum(d=>N(G(G(d,"estimate"),"hours"))))+" h·p","Charge estimée","Dossiers ouverts",Blue,"#E8F4FF"),Metric("clock",Dec(G(Settings,"daily_capacity"))+" h·p","Capacité journalière","Paramètre",Orange,"#FFF2DD")));
  // Shows the next eight dossiers, sorted by their eta text, so a dossier with no eta comes first.
  var list=V(T("Prochains arrivages",15,Navy,true),Gap(10));foreach(var d in open.OrderBy(d=>S(G(d,"eta"))).Take(8))list.Children.Add(SmallDossier(d));
  if(!open.Any())list.Children.Add(Note("Aucun dossier ouvert. Créez ou importez un dossier dans Arrivages."));
  page.Children.Add(Columns(new[]{1.6,1.0},list,V(PortCard(),Card(V(T("Charge estimée par phase",14,Navy,true),Gap(10),PhaseBars(open))))));
 }
 /// <summary>
 /// TrackingLink is passed as the button's action directly, without the dossier.
 /// </summary>
 void Actions(object d){Modal("Actions — "+S(G(d,"ref")),V(T(S(G(d,"ref")),20,Navy,true),Gap(),B("Interventions de réception",()=>Operation(d)),B("Compléter le contenu",()=>AddContent(d)),B("Événement transport",()=>AddTransport(d)),B("Joindre un document",()=>AddDoc(d)),B("Associer TC / BL / booking",TrackingLink)),520,420);}
 /// <summary>
 /// Cancelling the dialog returns before any engine call; on success the dossier page is reloaded
 /// and shown again.
 /// </summary>
 void AddDoc(object d){var f=new OpenFileDialog{Title="Joindre un document"};if(f.ShowDialog(win)!=true)return;Call("document/add",D("dossier",G(d,"id"),"path",f.FileName));Reload();Show("Dossier");Toast("Document joint ; copie et empreinte conservées.");}
 void CostsTab(string tab,List<object> ds)
 {
  // The detail view is drawn in place without Show, so `current` stays the costs page and its
  // Synthèse button returns there; Comparaison sets `reportTab` before opening Rapports.
  if(tab=="Détail des coûts"){page.Children.Clear();Title("Détail des coûts","Charge, temps valorisé et frais potentiels par dossier",B("Synthèse",()=>Show(current)));CostDetails(ds);}
  else if(tab=="Scénarios de renfort")Show("Effectifs");else if(tab=="Comparaison"){reportTab="Comparaison N/N−1";Show("Rapports");}else if(tab=="Historique")Show("Journal d’audit");else Show(current);
 }
 // Generic import: import/load gives {key, sheets[]}; ImportMapping reads the headers, previews and commits.
 void ImportGeneric()
 {
  var f=new OpenFileDialog{Filter="Classeur Excel ou CSV|*.xlsx;*.xlsm;*.csv"};if(f.ShowDialog(win)!=true)return;
  // The workbook is loaded by the engine before the dialog opens, so a load error stops here
  // through the caller's Run.
  var m=new ImportMapping{owner=this,loaded=Call("import/load",D("path",f.FileName)),controls=new Dictionary<string,ComboBox>(),mapsPanel=V(),output=V(),headerRow=new TextBox{Text="1",Width=80,HorizontalAlignment=HorizontalAlignment.Left}};
  m.sheet=new ComboBox{ItemsSource=A(G(m.loaded,"sheets")).Select(S).ToList(),Width=280,HorizontalAlignment=HorizontalAlignment.Left};m.payload=m.Payload;m.build=m.Build;m.commit=B("Importer",m.Commit,true);m.commit.IsEnabled=false;
  // The handlers are attached before SelectedIndex is set, so choosing the first sheet raises
  // OnSheetChanged at once.
  m.sheet.SelectionChanged+=m.OnSheetChanged;m.headerRow.TextChanged+=m.OnHeaderChanged;
  m.modal=new Window{Title="Importer des dossiers",Owner=win,Width=900,Height=800,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Brushes.White,Resources=win.Resources,Content=new ScrollViewer{Content=new Border{Padding=new Thickness(25),Child=V(T(Path.GetFileName(f.FileName),22,Navy,true),T("Feuille",11,Muted),m.sheet,T("Ligne d’en-tête",11,Muted),m.headerRow,Gap(),H(B("Relire les colonnes",m.Build),B("Prévisualiser",m.Preview)),m.mapsPanel,m.output,m.commit)}}};
  // ShowDialog blocks until the import window is closed.
  m.sheet.SelectedIndex=0;m.modal.ShowDialog();
 }
 // ctx = {dossier, account, mode}; the "relance" mode opens the alert reminder form (purpose Relance).
 void ComposeDraft(Dictionary<string,object> ctx){var dossier=D("id",G(ctx,"dossier"));var account=D("id",G(ctx,"account"));if(S(G(ctx,"mode"))=="relance")new AlertReminder{app=this,dossier=dossier}.Prepare(account);else new MailboxDraftForm{app=this,account=account}.Prepare(dossier);}
 // Start of the plan in minutes: the earliest declared resource start, or now when planning today.
 double PlanStartMinutes(){var start=A(G(G(state,"resources"),"items")).Select(r=>N(G(r,"start"))).DefaultIfEmpty(7.5).Min()*60;return planDay.Date==DateTime.Today?Math.Max(start,DateTime.Now.TimeOfDay.TotalMinutes):start;}
 /// <summary>
 /// Sums the measured hours of every learning session, whatever its dossier.
 /// </summary>
 double RealHours(){return A(G(G(state,"learning"),"sessions")).Sum(s=>N(G(s,"hours")));}
 /// <summary>
 /// Only sessions whose dossier is in `ds` count; a session with no rate uses the settings
 /// hourly_rate, so 3 h with hourly_rate 40 adds 120.
 /// </summary>
 double RealValuation(List<object> ds){return A(G(G(state,"learning"),"sessions")).Where(s=>ds.Any(d=>S(G(d,"id"))==S(G(s,"dossier")))).Sum(s=>N(G(s,"hours"))*N(G(s,"rate")??G(Settings,"hourly_rate")));}

 // --reprise starts the stand-alone recovery; --captures FOLDER writes each modal to a PNG instead of waiting.
 [STAThread]
 static void Main(string[] args){var app=new ReceptionApp();new Application();int i=Array.IndexOf(args,"--captures");if(i>=0&&i+1<args.Length)app.modalRenderFolder=args[i+1];if(args.Contains("--reprise"))app.RecoverOnly();else app.Open();}
}
