/*
 * Builds the arrivals screens of a WPF reception app: a filterable list of operational dossiers, a
 * summary of imported historical reception rows, and a tabbed detail page for one dossier. Each
 * screen is rebuilt from scratch. Controls only change shared fields such as filter, compact and
 * detailTab, and then call Show with a page name so the page is redrawn from those fields. The
 * dossier list and the history table both filter on the same trimmed, lowercased search text.
 * Clicking a table row looks the source record up again by id before opening OpenDetail or
 * HistoricalDetail.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

internal partial class ReceptionApp
{
 /// <summary>
 /// The background image comes from Root/app/assets/reference.png, cropped to a fixed absolute
 /// viewbox. If loading throws, for example because the file is missing, the catch sets a solid
 /// colour so the card still renders. A near-opaque gradient then runs from transparent at the top
 /// to dark at the bottom, under the bottom-aligned white titles.
 /// </summary>
 UIElement PortCard()
 {
  Grid card=new Grid{Height=148};
  try{ var img=new BitmapImage(new Uri(Path.Combine(Root,"app","assets","reference.png"))); card.Background=new ImageBrush(img){ViewboxUnits=BrushMappingMode.Absolute,Viewbox=new Rect(543,50,224,133),Stretch=Stretch.UniformToFill};}
  catch{ card.Background=C("#2D7193");}
  card.Children.Add(new Border{Background=new LinearGradientBrush(Colors.Transparent,Color.FromArgb(235,16,55,79),90)});
  var t=V(T("Port de La Réunion",15,Brushes.White,true),T("Plateforme logistique",10,C("#DBECF4")));
  t.Margin=new Thickness(16,0,16,14);t.VerticalAlignment=VerticalAlignment.Bottom;card.Children.Add(t);
  return new Border{CornerRadius=new CornerRadius(8),ClipToBounds=true,Child=card,Margin=new Thickness(0,0,0,14)};
 }

 /// <summary>
 /// The grid has three columns: an auto-width icon, a stretching middle and an auto-width right
 /// side. The icon is Teal only when complexity is exactly "Palettes homogènes" and Orange
 /// otherwise. The hours button hands this same dossier object to OpenDetail.
 /// </summary>
 UIElement SmallDossier(object d)
 {
  var g=new Grid();g.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});g.ColumnDefinitions.Add(new ColumnDefinition());g.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
  g.Children.Add(IconTile("arrivals",S(G(d,"complexity"))=="Palettes homogènes"?Teal:Orange,"#EAF8F6"));
  var mid=V(T(S(G(d,"ref")),17,Navy,true),T(S(G(d,"complexity")),11,Muted),Gap(7),T("Date prévue : "+Date(G(d,"eta")),11,Muted),T(F(G(d,"orders"))+" commandes · "+F(G(d,"units"))+" unités",10,Muted));Grid.SetColumn(mid,1);g.Children.Add(mid);
  var right=V(Pill(S(G(d,"status")),"#E8F2FF","#2470BB"),Gap(23),B(Dec(G(G(d,"estimate"),"hours"))+" h·p  ›",()=>OpenDetail(d)));Grid.SetColumn(right,2);g.Children.Add(right);
  return Card(g,new Thickness(13));
 }

 /// <summary>
 /// For each of the three phases, Hp is summed over all given dossiers. Max is floored at 1 so that
 /// all-zero loads never produce a ProgressBar Maximum of 0. With loads of 4, 2 and 0, max is 4, so
 /// the first bar is full and the second is half. The loop bound of 3 must match the phases and
 /// colors arrays.
 /// </summary>
 UIElement PhaseBars(List<object> ds)
 {
  var panel=V();string[] phases={"Dépotage","Pointage","Rangement"};Brush[] colors={Blue,Orange,Green};
  var vals=phases.Select(p=>U(ds.Sum(d=>Hp(d,p)))).ToArray();double max=Math.Max(1,vals.Max());
  for(int i=0;i<3;i++){panel.Children.Add(Row(phases[i],Dec(vals[i])+" h·p"));panel.Children.Add(new ProgressBar{Value=vals[i],Maximum=max,Height=8,Foreground=colors[i],Background=C("#E7EFF4"),BorderThickness=new Thickness(0),Margin=new Thickness(0,0,0,8)});}
  return panel;
 }

 void Arrivals()
 {
  Title("Arrivages","Dossiers opérationnels et historique de réception",B("Importer CSV / Excel",ImportGeneric),B("Historique Reflex",ImportHistory),B("+ Nouveau dossier",()=>EditDossier(null),true));
  var combo=new ComboBox{Width=170,ItemsSource=new[]{"Tous les statuts","Prévu","Disponible","Planifié","En cours","Réceptionné"},SelectedItem=filter,Margin=new Thickness(0,0,12,0)};
  // The chosen status is stored in filter, falling back to "Tous les statuts" when the selection
  // is not a string. The combo is recreated with SelectedItem=filter on every redraw, so the
  // choice survives Show.
  combo.SelectionChanged+=delegate{filter=combo.SelectedItem as string??"Tous les statuts";Show("Arrivages");};
  // Densité only flips compact and redraws; the other buttons switch pages by name.
  page.Children.Add(H(combo,B("Densité",()=>{compact=!compact;Show("Arrivages");}),B("Exporter CSV",Export),B("Suivi maritime",()=>Show("Suivi maritime")),B("Suivi aérien",()=>Show("Suivi aérien")),B("Stocks / WMS",()=>Show("Stocks / WMS"))));
  string q=search.Text.Trim().ToLowerInvariant();
  // A dossier passes when the status filter is the all-statuses option or matches exactly, and the
  // query is empty or is contained in ref, supplier and complexity joined by spaces. Because the
  // fields are joined, a query can match across a field boundary, such as the end of ref plus the
  // start of supplier.
  var rows=Ds.Where(d=>(filter=="Tous les statuts"||S(G(d,"status"))==filter)&&(q==""||String.Join(" ",S(G(d,"ref")),S(G(d,"supplier")),S(G(d,"complexity"))).ToLowerInvariant().Contains(q))).ToList();
  // Table rows are new dictionaries holding display-formatted values. The click handler therefore
  // finds the original dossier in Ds by comparing ids through F, and First throws if none matches.
  // The table height is 290 below 8 rows and 420 otherwise.
  page.Children.Add(Card(V(T(F(rows.Count)+" dossiers opérationnels",13,Navy,true),Table(new[]{"TC / LTA","Fournisseur","Flux","Date prévue","Statut","Commandes","Charge h·p"},new[]{"ref","supplier","mode","eta","status","orders","hp"},rows.Select(d=>D("id",G(d,"id"),"ref",G(d,"ref"),"supplier",G(d,"supplier"),"mode",G(d,"mode"),"eta",Date(G(d,"eta")),"status",G(d,"status"),"orders",F(G(d,"orders")),"hp",Dec(G(G(d,"estimate"),"hours")))).ToList(),r=>OpenDetail(Ds.First(d=>F(G(d,"id"))==F(G(r,"id")))),rows.Count<8?290:420))));
  HistorySummary();
 }

 void HistorySummary()
 {
  var rows=A(G(Historical,"rows"));string q=search.Text.Trim().ToLowerInvariant();
  // Matches on ref, complexity, order_ref and supplier, using the same search text as the dossier
  // list.
  var filtered=rows.Where(r=>q==""||String.Join(" ",S(G(r,"ref")),S(G(r,"complexity")),S(G(r,"order_ref")),S(G(r,"supplier"))).ToLowerInvariant().Contains(q)).ToList();
  var books=A(G(Historical,"books"));
  // The pill counts every source row, not only the filtered ones.
  var p=V(H(T("Historique BDD_RECEPTION",15,Navy,true),new Border{Width=15},Pill(F(rows.Count)+" lignes sources","#E8F2FF","#2873B6")),T("Toutes les lignes sont conservées séparément ; les références répétées ne sont pas supprimées.",11,Muted));
  // The table is shown whenever source rows exist, even if the search leaves none. It holds at
  // most the first 250 filtered rows, and a click resolves the row by id against the full rows
  // list.
  if(rows.Any())p.Children.Add(Table(new[]{"Ligne","TC / LTA","Type","BEX","Volume m³","Dépotage","Réception"},new[]{"line","ref","mode","bex","vol","unload","rec"},filtered.Take(250).Select(r=>D("id",G(r,"id"),"line",G(r,"source_row"),"ref",G(r,"ref"),"mode",G(r,"mode"),"bex",G(r,"bex"),"vol",Dec(G(r,"volume")),"unload",Date(G(r,"unload")),"rec",Date(G(r,"received")))).ToList(),r=>HistoricalDetail(rows.First(x=>S(G(x,"id"))==S(G(r,"id")))),300));
  else p.Children.Add(Note("Aucun classeur historique importé. Importez BDD RECEPTION reflex.xlsx pour retrouver les six onglets et leurs anomalies."));
  if(filtered.Count>250)p.Children.Add(T("250 premières lignes affichées sur "+F(filtered.Count)+" ; utilisez la recherche pour cibler une référence.",10,Muted));
  // Each book's summary is stored as a JSON string and parsed per book. The note reports records,
  // anomaly_rows and the number of formula_errors entries.
  foreach(var b in books){object summary=Json.DeserializeObject(S(G(b,"summary")));p.Children.Add(Note(S(G(b,"name"))+" · "+F(G(summary,"records"))+" lignes · "+F(G(summary,"anomaly_rows"))+" lignes à vérifier · "+F(A(G(summary,"formula_errors")).Count)+" erreur(s) Excel conservée(s)."));}
  page.Children.Add(Card(p));
 }

 /// <summary>
 /// Shows a fixed list of twenty fields, labelled by their raw key names, followed by the preserved
 /// issues, in a 700 by 760 modal.
 /// </summary>
 void HistoricalDetail(object r){var p=V();foreach(var k in new[]{"source_row","ref","mode","bex","volume","weight","vessel","activity","info","pallets","packages","embark","eta","vaq","bae","unload","machine","counted","received","comments"})p.Children.Add(Row(k,S(G(r,k))));p.Children.Add(Note("Anomalies conservées : "+S(G(r,"issues")),true));Modal("Réception historique — "+S(G(r,"ref")),p,700,760);}

 void Detail()
 {
  // Without a selected dossier the page falls back to the arrivals list and stops.
  var d=Selected();if(d==null){Show("Arrivages");return;}
  Title(S(G(d,"ref"))+"   "+S(G(d,"complexity")),S(G(d,"supplier")),B("Modifier",()=>EditDossier(d)),B("Actions  ···",()=>Actions(d)));
  // The priority reads "1" only when the eligible value renders as "True"; any other value,
  // including a missing one, gives "à examiner".
  page.Children.Add(H(Pill("Priorité "+(S(G(G(d,"priority"),"eligible"))=="True"?"1":"à examiner"),"#FF3150","#FFFFFF"),new Border{Width=10},Pill(S(G(d,"status")),"#E5F6F2","#06796C")));
  // A tab click stores detailTab and redraws the "Dossier" page, which calls back into this method
  // with the new tab.
  page.Children.Add(Gap(12));Tabs(new[]{"Vue d’ensemble","BEX","Commandes","Transport","Contenu","Coûts","Planning","Documents","Historique"},detailTab,t=>{detailTab=t;Show("Dossier");});
  // Costs and Planning take over the rest of the page and return before content rows are loaded.
  if(detailTab=="Coûts"){Costs(true);return;} if(detailTab=="Planning"){Planning();return;}
  // Content belongs to the dossier when dossier_id and id compare equal after F formatting.
  var content=Rows("content").Where(r=>F(G(r,"dossier_id"))==F(G(d,"id"))).ToList();
  if(detailTab=="BEX"||detailTab=="Commandes"||detailTab=="Contenu")
  {
   if(detailTab=="BEX"||detailTab=="Commandes")
   {string f=detailTab=="BEX"?"bex":"order_ref";page.Children.Add(H(B("+ Compléter le contenu",()=>AddContent(d),true)));var grouped=content.GroupBy(x=>S(G(x,f))).Select(group=>D("ref",group.Key==""?"Non renseigné":group.Key,"lines",group.Count(),"units",F(group.Sum(x=>N(G(x,"quantity")))),"articles",String.Join(", ",group.Select(x=>S(G(x,"sku"))).Distinct()))).ToList();
    page.Children.Add(Card(V(T(detailTab+" associés au contenu disponible",16,Navy,true),Table(new[]{"Référence","Lignes","Quantité totale","Articles"},new[]{"ref","lines","units","articles"},grouped,null,380),Note("Les compteurs déclarés du dossier peuvent dépasser les références détaillées disponibles. Aucun BEX ni commande absent du contenu n’est inventé."))));
   }
   else
   {page.Children.Add(H(B("+ Ajouter une ligne de contenu",()=>AddContent(d),true)));page.Children.Add(Card(V(T("Contenu détaillé · "+F(content.Count)+" lignes",15,Navy,true),Table(new[]{"BEX","Commande","Référence","Désignation","Quantité","Stock","ABC"},new[]{"bex","order","sku","desc","qty","stock","abc"},content.Select(x=>D("bex",G(x,"bex"),"order",G(x,"order_ref"),"sku",G(x,"sku"),"desc",G(x,"description"),"qty",F(G(x,"quantity")),"stock",F(G(x,"stock")),"abc",G(G(G(state,"abc"),S(G(x,"sku"))),"grade"))).ToList(),null,400))));}
  }
  else if(detailTab=="Transport")
  {
   page.Children.Add(H(B("+ Événement manuel",()=>AddTransport(d),true),B("",null)));page.Children.Add(Card(TransportTimeline(d)));
  }
  else if(detailTab=="Documents")
  {
   // The rows are cast to Dictionary<string,object> so they can be passed straight to Table.
   var docs=Rows("documents").Where(x=>F(G(x,"dossier_id"))==F(G(d,"id"))).Select(x=>(Dictionary<string,object>)x).ToList();
   page.Children.Add(H(B("+ Joindre un document",()=>AddDoc(d),true)));
   page.Children.Add(Card(V(T("Documents du dossier",15,Navy,true),Table(new[]{"Nom","Source","Horodatage","Empreinte SHA-256"},new[]{"name","source","ts","sha256"},docs,r=>{var payload=D("id",G(r,"id"));string path;
    // In ProtectedProfile mode the user must first choose where to export the decrypted file.
    // Cancelling returns before any backend call, and the chosen path is added to the payload.
    if(ProtectedProfile){var sfd=new SaveFileDialog{FileName=S(G(r,"name")),Title="Exporter explicitement la pièce déchiffrée"};if(sfd.ShowDialog(win)!=true)return;payload["path"]=sfd.FileName;}
    // The backend returns the path to open, and UseShellExecute lets Windows pick the associated
    // application.
    var res=Call("document/path",payload);path=S(G(res,"path"));Process.Start(new ProcessStartInfo(path){UseShellExecute=true});},350),Note("La copie originale et son empreinte sont conservées. Double-cliquez pour ouvrir la pièce avec son application Windows. L’extraction et le rapprochement automatiques restent à développer."))));
  }
  else if(detailTab=="Historique")Audit(S(G(d,"id")));
  else
  {
   // Coverage shows "non disponible" when null and otherwise a value in days; available goes
   // through Convert.ToBoolean.
   var info=V(T("Informations principales",14,Navy,true),Gap(12),Row("TC / référence",S(G(d,"ref"))),Row("Type de flux",S(G(d,"mode"))),Row("Date prévue",Date(G(d,"eta"))),Row("Disponibilité",Convert.ToBoolean(G(d,"available"))?"Confirmée":"À confirmer"),Row("Fournisseur",S(G(d,"supplier"))),Row("Volume",Dec(G(d,"volume"))+" m³"),Row("Unités",F(G(d,"units"))),Row("BEX / commandes",F(G(d,"bex"))+" / "+F(G(d,"orders"))),Row("ABC / couverture",S(G(d,"abc"))+" / "+(G(d,"coverage")==null?"non disponible":Dec(G(d,"coverage"))+" j")),Gap(8),B("Compléter le contenu",()=>AddContent(d)));
   var transport=V(T("Suivi du transport",14,Navy,true),Gap(14),TransportTimeline(d),Gap(10),B("Ajouter un événement",()=>AddTransport(d)),B("",null));
   // PhaseBars gets a one-element list, so the bars show only this dossier's load per phase.
   var analysis=V(T("Analyse et recommandation",14,Navy,true),Gap(10),H(IconTile("alert",C("#F32F56"),"#FFF0F3"),V(T("À examiner",19,C("#E62D50"),true),T("Décision du responsable",11,Muted))),Gap(12),T(S(G(G(d,"priority"),"reason")),12,Navy),Gap(12),PhaseBars(new List<object>{d}),Note(S(G(G(d,"estimate"),"confidence"))+". Les événements portent leur source et leur fiabilité."),B("Planifier ce TC",()=>Show("Planning"),true),Gap(8),B("Voir les scénarios",()=>Show("Effectifs")));
   // The three cards share the width in a 1 : 1 : 1.15 ratio.
   page.Children.Add(Columns(new double[]{1,1,1.15},Card(info),Card(transport),Card(analysis)));
  }
 }

 UIElement TransportTimeline(object d)
 {
  // Events are sorted by event_date as text rather than as dates. The order is chronological only
  // when dates are stored in a sortable form such as ISO yyyy-MM-dd.
  var panel=V();var events=Rows("transport").Where(e=>F(G(e,"dossier_id"))==F(G(d,"id"))).OrderBy(e=>S(G(e,"event_date"))).ToList();
  foreach(var e in events){panel.Children.Add(H(T("●  ",18,Teal),V(T(Date(G(e,"event_date"))+"   "+S(G(e,"event")),12,Navy,true),T(S(G(e,"source"))+" · "+S(G(e,"reliability")),10,Muted))));panel.Children.Add(Gap(12));}
  if(!events.Any())panel.Children.Add(Note("Aucun événement reçu. Ajoutez une information avec sa source ; aucun suivi maritime externe n’est connecté."));
  return panel;
 }
}
