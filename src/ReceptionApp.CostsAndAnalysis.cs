/*
 * Builds the cost simulation, tariff grid and performance analysis pages, and computes the
 * container fees they display. Costs works on the selected case, or on every case not yet marked
 * "Réceptionné". For each case, human cost is estimated hours times the hourly rate, and fees come
 * from Fee. Fee sums the stored assessments that FeeRows returns, or falls back to a per-day rate
 * after the free period. TariffForm and AssessTariff send grids and calculations through Call, and
 * TariffPage lists what is stored under "tariffs". Analysis reads the historical rows and keeps
 * the chosen year and granularity in analysisYear and analysisMode; changing either rebuilds the
 * page through Show("Analyses").
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

internal partial class ReceptionApp {
  /// <summary>
  /// Passing inside=true skips the page title, while tabs, cards and notes are still added to page.
  /// </summary>
  void Costs(bool inside=false) {
    // Users without the "financial/save" permission see only a note, and nothing else is built.
    if (!Can("financial/save")) { page.Children.Add(Note("Les montants financiers sont réservés aux rôles autorisés.", false)); return; }
    // A selected case narrows every total to that single case; otherwise all cases whose status is
    // not "Réceptionné" are summed.
    var selected = Selected(); var ds = selected!=null ? new List<object>{selected} : Ds.Where(x=>S(G(x,"status"))!="Réceptionné").ToList();
    if(!inside) Title("Simulation des coûts"+(selected==null?"":" — "+S(G(selected,"ref"))),"Estimation des moyens et comparaison des scénarios RH", B("Grilles tarifaires", ()=>Show("Grilles tarifaires")), B("Comparer",()=>Show("Effectifs")), B("Paramétrer",()=>Show("Paramètres")));
    Tabs(new[]{"Synthèse","Détail des coûts","Scénarios de renfort","Comparaison","Historique"},"Synthèse",tab=>CostsTab(tab,ds));
    // Example: 40 estimated hours at an hourly_rate of 35 give a human cost of 1400; with 600 of
    // fees, total is 2000.
    var human=ds.Sum(x=>N(G(G(x,"estimate"),"hours"))*N(G(Settings,"hourly_rate"))); var fees=ds.Sum(x=>Fee(x)); var total=human+fees;
    var cost=V(H(IconTile("people",Teal,"#E4F8F7"),V(T("Coût des moyens humains (estimé)",12,Navy,true),T(Eur(human),27,Navy,true),T(Dec(ds.Sum(x=>N(G(G(x,"estimate"),"hours"))))+" h·p · "+Dec(G(Settings,"hourly_rate"))+" €/h",10,Muted))),Gap(10),PhaseBars(ds));
    // calculated becomes true as soon as any case in ds has a stored assessment, which switches
    // the fee card from indicative wording to per-category rows.
    var feeRows=ds.SelectMany(x=>FeeRows(x)).ToList(); bool calculated=feeRows.Any();
    var fee=V(H(IconTile("arrivals",Orange,"#FFF2DD"),V(T(calculated?"Frais TC calculés":"Frais TC potentiels",12,Navy,true),T(Eur(fees),27,Navy,true),T(calculated?"Grilles validées, non facturé":"Tarif indicatif, non facturé",10,Muted))),Gap(14));
    // The lookup always finds a grid, because FeeRows keeps only assessments whose grid id exists
    // among the grids. It supplies the category label for each assessment amount.
    if(calculated){var grids=A(G(G(state,"tariffs"),"grids")); foreach(var row in feeRows) { var g=grids.FirstOrDefault(item=>S(G(item,"id"))==S(G(row,"grid"))); fee.Children.Add(Row(S(G(g,"category")), Eur(G(row,"amount")))); }}
    else { fee.Children.Add(Row("Après franchise",Eur(fees))); fee.Children.Add(Row("Tarif indicatif journalier",Eur(G(Settings,"daily_fee")))); }
    // Only expenses whose "supply" value equals the id of a case in ds are reconciled here.
    var expenses=A(G(G(state,"tariffs"),"expenses")).Where(x=>ds.Any(item=>S(G(item,"id"))==S(G(x,"supply")))).ToList();
    fee.Children.Add(Row("Dépenses rapprochées", expenses.Any()?Eur(expenses.Sum(x=>N(G(x,"amount")))):"Non disponibles"));
    fee.Children.Add(Note(calculated?"Dernier calcul par catégorie, selon grilles validées et dates saisies. Aucune facture ni charge comptable vérifiée.":"Aucune grille affectée : risque indicatif au tarif unique. Créez une grille sourcée et validée pour séparer les frais et appliquer les paliers.", !calculated));
    fee.Children.Add(B("Grilles et détail",()=>Show("Grilles tarifaires"), false));
    var reinforcement=V(T("Scénarios de renfort d’équipe",14,Navy,true),Gap(12));
    // The scenario request uses fixed assumptions (2 people, 5 days, premium 25, interim 32, CDD
    // 26, onboarding 150), the same ones the note below states.
    var scenarios=A(Call("scenario",D("hours",ds.Sum(x=>N(G(G(x,"estimate"),"hours"))),"capacity",G(Settings,"daily_capacity"),"rate",G(Settings,"hourly_rate"),"people",2,"days",5,"premium",25,"interim_rate",32,"cdd_rate",26,"onboarding",150,"blocked",false)));
    foreach(var s in scenarios) reinforcement.Children.Add(Row(S(G(s,"name")),Eur(G(s,"cost"))));
    reinforcement.Children.Add(Gap(14)); reinforcement.Children.Add(Note("Hypothèses : 2 personnes, 5 jours, tarifs initiaux. Modifiez-les dans le simulateur avant de décider.")); reinforcement.Children.Add(B("Étudier les scénarios",()=>Show("Effectifs"),true));
    page.Children.Add(Columns(new[]{1.0,1.0,1.1},Card(cost),Card(fee),Card(reinforcement)));
    // The bar shows the human share of the total as a percentage. With 1400 of 2000 it reads 70; a
    // zero total gives 0 instead of dividing by zero.
    var bar=Columns(new[]{1.0,2.0,1.0},V(T("Coût total estimé",13,Navy,true),T("Prévision au "+DateTime.Today.ToString("dd/MM/yyyy"),10,Muted)),V(new ProgressBar{Value=total>0?human/total*100:0,Maximum=100,Height=15,Foreground=Blue,Background=Orange,BorderThickness=new Thickness(0)},Gap(8),H(T("Moyens humains : "+Eur(human),12,Blue,true),new Border{Width=24},T("Frais TC : "+Eur(fees),12,C("#BD701E"),true))),T(Eur(total),29,Navy,true));
    page.Children.Add(Card(bar));
    var realAgentTime=RealValuation(ds); page.Children.Add(Note("Temps réellement saisi valorisé : "+Eur(realAgentTime)+" (tarifs conservés par intervention ; anciens relevés V0.3 au tarif courant). Le temps permanent valorisé n’est pas une nouvelle sortie de trésorerie. Les économies hypothétiques ne sont pas des économies réalisées."));
  }
  List<object> FeeRows(object d){
    var grids=A(G(G(state,"tariffs"),"grids"));
    // With a null case every assessment qualifies. The result is then grouped by grid id, and only
    // the first entry of each group is kept in list order, so a case contributes at most one
    // amount per grid.
    return A(G(G(state,"tariffs"),"assessments")).Where(x=>(d==null || S(G(x,"case"))==S(G(d,"id"))) && grids.Any(g=>S(G(g,"id"))==S(G(x,"grid")))).GroupBy(x=>S(G(x,"grid"))).Select(group=>group.First()).ToList();
  }
  double Fee(object d){
    var periods=FeeRows(d);
    // Stored assessments take precedence over the daily-rate estimate.
    if(periods.Any()) return periods.Sum(x=>N(G(x,"amount")));
    // A missing or unparsable "free_until" date yields a fee of 0.
    DateTime arrival; if(!DateTime.TryParse(S(G(d,"free_until")),out arrival)) return 0;
    // The fee counts whole days from the free_until date to today, and days in the future are
    // clamped to 0. Example: free_until three days ago and daily_fee 50 give 150.
    return Math.Max(0,(DateTime.Today.Date-arrival.Date).TotalDays)*N(G(Settings,"daily_fee"));
  }
  /// <summary>
  /// Each band from the JSON "bands" text becomes "J&lt;from&gt;–&lt;until&gt; : &lt;rate&gt;/j".
  /// An until of 0 prints "J&lt;from&gt;+" instead, marking the open-ended last band.
  /// </summary>
  string Bands(object grid){ return string.Join(" ; ",A(Json.DeserializeObject(S(G(grid,"bands")))).Select(b=>"J"+S(G(b,"from"))+(N(G(b,"until"))==0?"+":"–"+S(G(b,"until")))+" : "+Eur(G(b,"rate"))+"/j")); }
  void TariffPage(){
    Title("Grilles tarifaires et frais TC","Franchises, paliers et sources contractuelles séparés", B("+ Nouvelle grille",AddTariff,true));
    var grids=A(G(G(state,"tariffs"),"grids")); var assessments=A(G(G(state,"tariffs"),"assessments"));
    // Each table row carries the grid id, so the double-click handler can find the full grid
    // object for AssessTariff. "Validée" shows "Oui" only when validated equals 1.
    page.Children.Add(Card(V(T("Grilles enregistrées — double-cliquez pour calculer",15,Navy,true),
      Table(new[]{"Nom","Catégorie","Compagnie","Terminal","Franchise","Paliers","Validée"},new[]{"name","category","company","terminal","free","bands","validated"}, grids.Select(g=>D("id",G(g,"id"),"name",G(g,"name"),"category",G(g,"category"),"company",G(g,"company"),"terminal",G(g,"terminal"),"free",F(G(g,"free_days"))+" j "+S(G(g,"calendar")),"bands",Bands(g),"validated",N(G(g,"validated"))==1?"Oui":"Non")).ToList(),(r)=>AssessTariff(grids.First(g=>S(G(g,"id"))==S(r["id"]))),300))));
    // Opening a stored calculation shows its values in a modal. An invoice entered there is sent
    // through Call("categorize") tied to the assessment id, separate from the calculated amount.
    page.Children.Add(Card(V(T("Calculs enregistrés — non facturés",15,Navy,true),Table(new[]{"Dossier","Catégorie","Période","Jours facturables","Montant","État"},new[]{"ref","category","period","days","amount","status"},assessments.Select(a=>D("id",G(a,"id"),"ref",G(a,"ref"),"category",G(a,"category"),"period",S(G(a,"start_date"))+" - "+S(G(a,"end_date")),"days",Dec(G(a,"billable_days")),"amount",Eur(G(a,"amount")),"status",G(a,"status"))).ToList(),r=>Modal("Calcul contractuel",V(T(S(G(r,"category")),19,Navy,true),Row("Dossier",S(G(r,"ref"))),Row("Période",S(G(r,"period"))),Row("Jours après franchise",S(G(r,"days"))),Row("Montant calculé",S(G(r,"amount"))),B("Rapprocher une facture",()=>Prompt("Rapprocher la facture","Numéro de facture","Montant hors taxe",(n,m)=>Call("categorize",D("assessment",G(r,"id"),"invoice_no",n,"amount",m,"source","Saisie du responsable logistique."))),false),Note("Le rapprochement saisi par le responsable reste distinct du calcul et ne prouve pas une économie réalisée.")),750,400),260))));
    page.Children.Add(Note("Les catégories sont calculées séparément. La synthèse retient le dernier calcul par catégorie et dossier ; les versions antérieures restent dans l’historique. Vérifiez compagnie, terminal, type de conteneur et dates d’application avant affectation. Aucun calcul ne vaut facture vérifiée ni veille tarifaire automatique."));
  }
  /// <summary>
  /// This always starts TariffForm in creation mode, because previous is null.
  /// </summary>
  void AddTariff(){ TariffForm(null); }
  /// <summary>
  /// Each field spec is "key|label|default". Band n starts at the previous band's until plus 1, and
  /// bands with a rate of 0 or less are dropped. Example: until1=5, rate1=40, rate2=60 and rate3
  /// empty give [{1,5,40},{6,0,60}]. A new grid gets an id derived from its name and category; an
  /// edited grid keeps its previous id.
  /// </summary>
  void TariffForm(object previous){ SimpleForm("Nouvelle grille de frais",new[]{"name|Nom de la grille|","category|Catégorie|Magasinage portuaire","company|Compagnie|","terminal|Terminal / prestataire|","container_type|Type de conteneur|40 HC","free_days|Franchise (jours)|0","calendar|Calendaires ou Ouvrés|Calendaires","holidays|Jours fériés AAAA-MM-JJ séparés par ;|","until1|Fin du palier 1 (0 = illimité)|5","rate1|Tarif du palier 1 (€/jour)|","until2|Fin du palier 2 (0 = illimité)|0","rate2|Tarif du palier 2 (€/jour, vide = absent)|","until3|Fin du palier 3 (0 = illimité)|0","rate3|Tarif du palier 3 (€/jour, vide = absent)|","valid_from|Valide à partir du AAAA-MM-JJ (facultatif)|","valid_until|Valide jusqu’au AAAA-MM-JJ (facultatif)|","source|Source contractuelle et date de validité|","validated|Validation du responsable : saisir OUI|NON"},f=>{var bands=Json.Serialize(new[]{D("from",1,"until",Int(f["until1"]),"rate",N(f["rate1"])),D("from",Int(f["until1"])+1,"until",Int(f["until2"]),"rate",N(f["rate2"])),D("from",Int(f["until2"])+1,"until",Int(f["until3"]),"rate",N(f["rate3"]))}.Where(x=>N(G(x,"rate"))>0).ToList());bool creating=previous==null;Call("tariffGrid",D("id",creating?Tok("new:"+S(f["name"])+S(f["category"])):G(previous,"id"),"name",f["name"],"category",f["category"],"company",f["company"],"terminal",f["terminal"],"container_type",f["container_type"],"free_days",f["free_days"],"calendar",f["calendar"],"holidays",f["holidays"],"bands",bands,"valid_from",f["valid_from"],"valid_until",f["valid_until"],"source",f["source"],"validated",f["validated"],"editor","Responsable logistique"));},null,"Catégories : Magasinage portuaire, Surestaries, Détention, Stockage hors terminal, Autres frais logistiques. Paliers progressifs après franchise, dernier palier illimité. Une grille non validée ne peut pas être utilisée."); }
  /// <summary>
  /// The form is prefilled with the selected case's ref and today's date for both ends. At submit,
  /// the case id is read from Selected() again and sent as null when nothing is selected.
  /// </summary>
  void AssessTariff(object grid){ SimpleForm("Calculer — "+S(G(grid,"name")),new[]{"ref|Référence du dossier|"+S(G(Selected(),"ref")),"start|Date de départ AAAA-MM-JJ|"+DateTime.Today.ToString("yyyy-MM-dd"),"end|Date de fin AAAA-MM-JJ|"+DateTime.Today.ToString("yyyy-MM-dd")},f=>Call("assessTariff",D("case",Selected()==null?null:G(Selected(),"id"),"grid",G(grid,"id"),"start_date",f["start"],"end_date",f["end"],"assessment_ref",f["ref"])),null,S(G(grid,"category"))+" · "+S(G(grid,"company"))+" · "+S(G(grid,"terminal"))+" · "+S(G(grid,"container_type"))+". La date de départ est exclue du décompte. Source : "+S(G(grid,"source"))); }
  void CostDetails(List<object> ds){
    // Each row repeats the Costs formula for one case: estimated hours times hourly_rate, plus
    // Fee. Fee is evaluated twice per row, once for the column and once for the total.
    page.Children.Add(Card(Table(new[]{"Dossier","Charge h·p","Temps valorisé","Frais potentiels","Total estimé"},new[]{"ref","hp","human","fees","total"},ds.Select(d=>D("ref",G(d,"ref"),"hp",Dec(G(G(d,"estimate"),"hours")),"human",Eur(N(G(G(d,"estimate"),"hours"))*N(G(Settings,"hourly_rate"))),"fees",Eur(Fee(d)),"total",Eur(N(G(G(d,"estimate"),"hours"))*N(G(Settings,"hourly_rate"))+Fee(d)))).ToList(),null,300)));
  }
  void Analysis(){
    // Year choice falls back in order: the year picked by the user, then the last listed
    // historical year, then the current calendar year.
    var rows=A(G(Historical,"rows")); var years=A(G(Historical,"years")); string year=analysisYear!="" ? analysisYear : (years.Any()?S(years.Last()):DateTime.Today.Year.ToString());
    Title("Performance du service réception","Suivi des indicateurs et des tendances · "+(rows.Any()?"historique "+year:"données locales"), B("Modèles de durées",()=>Show("Apprentissage"),false),B("Exporter",Export,false));
    // Changing the year or the mode rebuilds the whole page through Show("Analyses").
    var tabs=H(T("Volumes :   ",11,Muted,false)); var yearSelect=new ComboBox{ItemsSource=years.Select(S).ToList(),SelectedItem=year,Width=95,Margin=new Thickness(0,0,15,0)}; yearSelect.SelectionChanged+=(_,e)=>{analysisYear=S(e.AddedItems[0]);Show("Analyses");}; tabs.Children.Add(yearSelect);
    // current copies the loop variable, so each button's closure stores its own mode. The button
    // matching analysisMode is drawn highlighted.
    foreach(string m in new[]{"Semaine","Mois","Année"}){ string current=m;tabs.Children.Add(B(current,()=>{analysisMode=current;Show("Analyses");},analysisMode==current));}
    page.Children.Add(tabs); page.Children.Add(Gap(12));
    var yearRows=rows.Where(r=>S(G(r,"year"))==year).ToList();
    // Missing delays and values outside [0, 100) are excluded before averaging, and the same holds
    // for receiveDays below.
    var cargoDays=yearRows.Where(r=>G(r,"delay_vaq")!=null).Select(r=>N(G(r,"delay_vaq"))).Where(n=>n>=0 && n<100).ToList();
    var receiveDays=yearRows.Where(r=>G(r,"delay_receive")!=null).Select(r=>N(G(r,"delay_receive"))).Where(n=>n>=0 && n<100).ToList();
    // This is the percentage of receptions within three days. Example: 8 of 10 rows at 3 days or
    // less give 80; with no rows it is 0 and the donut shows "—".
    var receive=receiveDays.Any()?receiveDays.Count(n=>n<=3)*100.0/receiveDays.Count:0;
    page.Children.Add(Columns(new[]{1.0,1.0,1.0,1.0},Metric("clock",cargoDays.Any()?Dec(cargoDays.Average())+" jours":"—","Délai VAQ → dépotage","Valeurs Excel historiques, jours ouvrés",Blue,"#E8F4FF"),Metric("clock",receiveDays.Any()?Dec(receiveDays.Average())+" jours":"—","Dépotage → réception","Pas des heures effectives",Teal,"#E5F8F2"),Metric("chart","—","Productivité en unités/h·p","Heures effectives et unités manquantes",Blue,"#E8F4FF"),Card(V(T("Réception ≤ 3 jours",12,Navy,true),Donut(receive,receiveDays.Any()?Dec(receive)+" %":"—","HISTORIQUE")))));
    // Defaults suit the "Mois" mode: twelve monthly buckets over the selected year's rows, with no
    // custom labels.
    string[] labels=null; var maritime=new double[12]; var air=new double[12]; var chartRows=yearRows; DateTime weekStart=DateTime.MinValue;
    // Year mode makes one bucket per historical year and uses all rows, not only the selected
    // year.
    if(analysisMode=="Année"){ labels=years.Select(S).ToArray(); if(labels.Length==0)labels=new[]{year};maritime=new double[labels.Length];air=new double[labels.Length];chartRows=rows;}
    if(analysisMode=="Semaine"){
      var last=yearRows.Select(r=>{DateTime date; return DateTime.TryParse(S(G(r,"unload")),out date)?date:DateTime.MinValue;}).DefaultIfEmpty(DateTime.MinValue).Max();
      if(last==DateTime.MinValue) last=new DateTime(int.Parse(year),12,31);
      // ((DayOfWeek+6)%7) counts days since Monday, where Sunday gives 6. Going back 77 more days
      // starts a twelve-week window whose last week contains the latest unload date.
      weekStart=last.AddDays(-(((int)last.DayOfWeek+6)%7)-77);
      labels=Enumerable.Range(0,12).Select(i=>weekStart.AddDays(i*7).ToString("dd/MM")).ToArray();
    }
    foreach(var row in chartRows){
      DateTime unload; if(!DateTime.TryParse(S(G(row,"unload")),out unload)) continue;
      // Month mode maps January to bucket 0 and December to 11.
      int index=unload.Month-1;
      if(analysisMode=="Année") index=Array.IndexOf(labels,unload.Year.ToString());
      // Week mode places rows by whole weeks elapsed since weekStart, so the first seven days go
      // to bucket 0.
      if(analysisMode=="Semaine") index=(int)Math.Floor((unload-weekStart).TotalDays/7);
      // Rows outside the buckets, such as years not in labels or weeks beyond the window, are
      // skipped.
      if(index<0 || index>=maritime.Length) continue;
      // Only "MARITIME" and "AERIEN" volumes are charted; any other mode value is ignored.
      if(S(G(row,"mode"))=="MARITIME") maritime[index]+=N(G(row,"volume")); else if(S(G(row,"mode"))=="AERIEN") air[index]+=N(G(row,"volume"));
    }
    // The cost chart uses the current calendar year, whatever year is selected for volumes.
    var finance=MonthlyFinance(DateTime.Today.Year);
    // The third card splits the same receiveDays list into ≤3, 4–6 and ≥7 days, with the donut
    // centred on the row count.
    page.Children.Add(Columns(new[]{1.25,1.25,1.0},Card(V(T("Volumes reçus · m³ · "+analysisMode.ToLowerInvariant(),14,Navy,true),Chart(maritime,air,false,labels),Legend("Maritime","Aérien"))),Card(V(T("Coûts mensuels · montants saisis",14,Navy,true),Chart(finance.Item1,finance.Item2,false,null),Legend("Moyens humains","Frais / autres"))),Card(V(T("Délais de réception",14,Navy,true),Donut(receive,receiveDays.Any()?F(receiveDays.Count):"—","RÉCEPTIONS"),Row("≤ 3 jours",receiveDays.Any()?F(receiveDays.Count(n=>n<=3)):"—"),Row("4 à 6 jours",receiveDays.Any()?F(receiveDays.Count(n=>n>=4 && n<=6)):"—"),Row("≥ 7 jours",receiveDays.Any()?F(receiveDays.Count(n=>n>=7)):"—")))));
    if(!rows.Any()) page.Children.Add(Note("Importez le classeur historique pour calculer les délais et volumes. Les indicateurs sans données ne sont pas remplacés par des valeurs fictives."));
    page.Children.Add(Note("Les volumes suivent la granularité sélectionnée. La vue semaine présente les 12 dernières semaines de l’exercice choisi. Les coûts restent mensuels. Les délais et pourcentages sont calculés sur les lignes de l’exercice choisi, sans additionner des moyennes."));
  }
  /// <summary>
  /// Two labelled dots, the first in Blue and the second in Orange, separated by a fixed 18-unit
  /// gap.
  /// </summary>
  UIElement Legend(string a,string b){ return H(T("● "+a,10,Blue,false),new Border{Width=18},T("● "+b,10,Orange,false)); }
}
