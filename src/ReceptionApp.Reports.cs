/*
 * Builds the finance report screens and several read-only list pages (providers, audit, maritime
 * or air transport, stock) as WPF elements added to the shared page panel. Reports switches on the
 * reportTab field, and the tab callback stores the new tab and calls Show("Rapports"), so each tab
 * click rebuilds the whole page. The projection tab combines the result of Call("projection") with
 * the cumulative monthly totals from MonthlyFinance and draws them with Chart. PrintReport lays
 * out a short FlowDocument summary and sends it to the Windows print dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows;
 
partial class ReceptionApp{
 
    /// <summary>
    /// Splits the given year's finance rows into two 12-slot monthly totals, one for "Moyens
    /// humains" and one for every other category. The month is taken from the text after the last
    /// '-' in period, and rows whose month does not parse or falls outside 1–12 are skipped. The
    /// year filter is a plain prefix match on period, without the Budget rows.
    /// </summary>
    Tuple<double[],double[]> MonthlyFinance(int year){var humanCosts=new double[12];var otherCosts=new double[12];foreach(object r in Rows("finance").Where(new YearEntryFilter{year=year}.IsYearEntry)){int m;if(!int.TryParse(S(G(r,"period")).Split('-').Last(),out m)||m<1||m>12)continue;if(S(G(r,"category"))=="Moyens humains")humanCosts[m-1]+=N(G(r,"amount"));else otherCosts[m-1]+=N(G(r,"amount"));}return Tuple.Create(humanCosts,otherCosts);}
    /// <summary>
    /// Draws two series on a 390×230 canvas with the baseline at y=190 and a plot height of 156.
    /// The scale max is the largest pairwise sum first[i]+second[i], floored at 1, because bars are
    /// stacked; the arrays must be non-empty, and axis needs at least first.Length labels. Five
    /// gridlines sit 39 px apart, labelled max·i/4, so a max of 400 gives 0, 100, 200, 300 and 400,
    /// and a value of 200 rises 78 px to y=112. With 12 points, x steps by 28 from 45. Negative bar
    /// heights are clamped to 0, and the DownOnly Viewbox shrinks the chart but never enlarges it.
    /// </summary>
    UIElement Chart(double[]first,double[]second,bool line,string[]axis=null){var canvas=new Canvas(){Width=390,Height=230,Background=Brushes.White};double max=Math.Max(1,first.Zip(second,(a,b)=>a+b).Max());for(int i=0;i<5;i++){double y=190-i*39;canvas.Children.Add(new System.Windows.Shapes.Line(){X1=37,Y1=y,X2=385,Y2=y,Stroke=Line,StrokeThickness=.6});var label=T(F(max*i/4),8,Muted,false);Canvas.SetLeft(label,0);Canvas.SetTop(label,y-6);canvas.Children.Add(label);}var months=axis?? new[]{"Jan","Fév","Mar","Avr","Mai","Juin","Juil","Aoû","Sep","Oct","Nov","Déc"};var p1=new Polyline(){Stroke=Blue,StrokeThickness=2};var p2=new Polyline(){Stroke=Orange,StrokeThickness=2};for(int i=0;i<first.Length;i++){double x=45+i*(336.0/Math.Max(1,first.Length));var m=T(months[i],8,Muted,false);Canvas.SetLeft(m,x-6);Canvas.SetTop(m,199);canvas.Children.Add(m);double h1=first[i]/max*156,h2=second[i]/max*156;if(line){p1.Points.Add(new Point(x,190-h1));p2.Points.Add(new Point(x,190-h2));}else{var r1=new Rectangle(){Width=17,Height=Math.Max(0,h1),Fill=Blue};var r2=new Rectangle(){Width=17,Height=Math.Max(0,h2),Fill=Orange};Canvas.SetLeft(r1,x-3);Canvas.SetTop(r1,190-h1);Canvas.SetLeft(r2,x-3);Canvas.SetTop(r2,190-h1-h2);canvas.Children.Add(r1);canvas.Children.Add(r2);}}if(line){canvas.Children.Add(p1);canvas.Children.Add(p2);}return new Viewbox(){Child=canvas,Stretch=Stretch.Uniform,StretchDirection=StretchDirection.DownOnly,HorizontalAlignment=HorizontalAlignment.Stretch};}
    /// <summary>
    /// Header buttons stay the same on every tab; only the body below depends on reportTab.
    /// </summary>
    void Reports(){Title("Rapport financier — Année "+DateTime.Today.Year,"Analyse comptable, comparaisons et projection de fin d’année",B("Ajouter un montant",AddFinance,false),B("Rapport PDF",PrintReport,true));
        // The callback must both store the tab and call Show, because the page is only rebuilt
        // through Show.
        Tabs(new[]{"Synthèse","Détail des coûts","Comparaison N/N−1","Projection","Rapport PDF / CSV"},reportTab,t=>{reportTab=t;Show("Rapports");});
        // Export tab: "Bilan texte" calls SaveReport, which goes to PeriodExport rather than to
        // the file dialog in SaveLegacyReport.
        if(reportTab=="Rapport PDF / CSV"){page.Children.Add(Card(V(T("Produire un rapport",17,Navy,true),Gap(15),H(B("Imprimer / enregistrer en PDF",PrintReport,true),B("Exporter les dossiers CSV",Export,false),B("Bilan texte",SaveReport,false)),Gap(12),Note("Le PDF est généré par l’impression native Windows. Les envois programmés et l’export Excel natif ne sont pas encore disponibles.",false))));}
        else if(reportTab=="Détail des coûts")page.Children.Add(Card(Table(new[]{"Période","Catégorie","Nature","Montant","Source"},new[]{"period","cat","kind","amount","source"},Rows("finance").Select(r=>D("period",G(r,"period"),"cat",G(r,"category"),"kind",G(r,"kind"),"amount",Eur(G(r,"amount")),"source",G(r,"source"))).ToList(),null,430)));
        else if(reportTab=="Comparaison N/N−1"){int year=DateTime.Today.Year;var rows=new List<Dictionary<string,object>>();foreach(string cat in Rows("finance").Select(r=>S(G(r,"category"))).Distinct()){var realized=new CategoryYearFilter{scope=new YearScope{year=year},category=cat};var currentRows=Rows("finance").Where(realized.IsRealized).ToList();var prev=Rows("finance").Where(realized.IsPreviousRealized).ToList();double currentSum=currentRows.Sum(r=>N(G(r,"amount"))),previousSum=prev.Sum(r=>N(G(r,"amount"))); rows.Add(D("category",cat,"current",currentRows.Any()?Eur(currentSum):"—","previous",prev.Any()?Eur(previousSum):"—","delta",currentRows.Any()&&prev.Any()&&previousSum!=0?Dec((currentSum/previousSum-1)*100)+" %":"—"));}
            // The table has one row per distinct category found in any finance row, headed by the
            // current and previous year. The gap is (current/previous−1)·100, for example 1,100
            // against 1,000 gives 10 %. It shows a dash unless both years have rows and the
            // previous sum is non-zero.
            page.Children.Add(Card(V(T("Comparaison des réalisés saisis",16,Navy,true),Table(new[]{"Catégorie",year.ToString(),(year-1).ToString(),"Écart"},new[]{"category","current","previous","delta"},rows,null,350),Note("L’absence de données sur un exercice reste indiquée par un tiret. Cette vue compare les montants saisis ; une période comptable comparable doit être contrôlée avant interprétation.",false))));
        }else{
            // Projection is requested only when finance rows exist; otherwise it stays null, and
            // every display below checks for null and shows a dash instead of an amount.
            var projection=Rows("finance").Any()?Call("projection",D("year",DateTime.Today.Year)):null;double budget=N(G(projection,"budget"));
            // Each scenario is read from the projection under its key and compared with the
            // budget, for example a central 132,000 against a budget of 120,000 gives 10 %. The
            // gap is a dash when the budget is zero or negative. The hypothesis label is chosen by
            // key only.
            var panel=V(T("Projection de fin d’année",15,Navy,true));var scenarios=new List<Dictionary<string,object>>();foreach(var pair in new[]{new[]{"Optimisé","optimized"},new[]{"Central","central"},new[]{"Prudent","prudent"}}){double amount=N(G(projection,pair[1]));scenarios.Add(D("scenario",pair[0],"amount",projection==null?"—":Eur(amount),"delta",projection!=null&&budget>0?Dec((amount/budget-1)*100)+" %":"—","hyp",pair[1]=="central"?"Prévisions saisies":pair[1]=="optimized"?"−8 % sur prévisions":"+8 % sur prévisions"));}
            // The scenario table is followed by a button that opens the projection assumptions as
            // a modal note.
            panel.Children.Add(Table(new[]{"Scénario","Coût estimé","Écart budget","Hypothèse"},new[]{"scenario","amount","delta","hyp"},scenarios,null,191));panel.Children.Add(Gap(12));panel.Children.Add(B("Voir les hypothèses",()=>Modal("Hypothèses de projection",Note("Points budget saisis avec progression temporelle, réalisé cumulé, urgences, heures-personnes saisies + supplémentaires et quantités importées. Aucun coût historique n’est inventé ; les coûts saisis font la différence.",false)),false));
            // real[i] is the running total of both cost groups through month i, so a month with no
            // entries repeats the previous total. plan spreads the budget evenly, so a budget of
            // 120,000 gives 10,000 in January and 120,000 in December.
            var mf=MonthlyFinance(DateTime.Today.Year);var real=new double[12];var plan=new double[12];double rs=0;for(int i=0;i<12;i++){rs+=mf.Item1[i]+mf.Item2[i];real[i]=rs;plan[i]=budget*(i+1)/12;}
            // real is drawn in blue and plan in orange. Because Chart scales to the pairwise sum,
            // two lines that both end at 120,000 give a max of 240,000 and reach only half the
            // plot height.
            page.Children.Add(Columns(new[]{1.2,1.4},Card(panel),Card(V(T("Évolution des coûts cumulés",15,Navy,true),Chart(real,plan,true),Legend("Saisi / prévision","Budget réparti linéairement")))));
            // Four metric tiles follow. The savings tile always shows a dash, and the hours tile
            // comes from RealHours, not from the projection.
            page.Children.Add(Columns(new double[]{1,1,1,1},Metric("cost",projection==null?"—":Eur(G(projection,"real")),"Réalisé saisi","Sources conservées",Teal,"#E8F8F4"),Metric("cost",projection==null?"—":Eur(G(projection,"forecast")),"Prévision saisie","Montants encore estimés",Orange,"#FFF2E0"),Metric("people",Dec(RealHours()),"Heures-personnes mesurées","Pas un effectif calendaire",Blue,"#E8F4FF"),Metric("alert","—","Économies réalisées","Non démontrées",Orange,"#FFF4DE")));
            // This explanatory note is added only when no projection was requested.
            if(projection==null)page.Children.Add(Note("Aucun réalisé ni prévision financière saisi. Le classeur historique ne contient pas une comptabilité de coûts : les montants restent indisponibles.",false));
        }
    }
    /// <summary>
    /// Nothing is built if the print dialog is cancelled. The large ColumnWidth keeps the
    /// FlowDocument in one column per printed page instead of splitting it into several.
    /// </summary>
    void PrintReport(){var dialog=new PrintDialog();if(dialog.ShowDialog()!=true)return;var doc=new FlowDocument(){FontFamily=new FontFamily("Segoe UI"),FontSize=12,PagePadding=new Thickness(45),ColumnWidth=1000};
        // The summary body gives a timestamp, a demo marker only when Demo is set, the dossier
        // count, the historical reception count and the entered person-hours.
        doc.Blocks.Add(new Paragraph(new Run("RECEPTION CONTROL 360 — Bilan")){FontSize=24,FontWeight=FontWeights.Bold});doc.Blocks.Add(new Paragraph(new Run(DateTime.Now.ToString("dd/MM/yyyy HH:mm")+"\n"+(Demo?"DÉMONSTRATION SYNTHÉTIQUE\n":"")+"Dossiers opérationnels : "+Ds.Count+"\nRéceptions historiques : "+F(G(Historical,"count"))+"\nHeures-personnes saisies : "+Dec(RealHours())+"\n\nPérimètre : état courant de la base, sans clôture comptable. Estimations et sources à vérifier avant décision.")));
        // The FlowDocument is printed through its paginator, and the toast appears after
        // PrintDocument returns.
        dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator,"RECEPTION CONTROL 360");Toast("Rapport transmis à l’impression Windows.");}
    /// <summary>
    /// The text report is delegated wholly to PeriodExport.
    /// </summary>
    void SaveReport(){PeriodExport();}
    /// <summary>
    /// Calls "report/save" only when the user confirms a file name, always with the fixed period
    /// label "État courant", then reloads before showing the toast.
    /// </summary>
    void SaveLegacyReport(){var dialog=new Microsoft.Win32.SaveFileDialog{Filter="Texte UTF-8|*.txt",FileName="bilan-reception.txt"};if(dialog.ShowDialog(win)==true){Call("report/save",D("path",dialog.FileName,"period","État courant"));Reload();Toast("Rapport texte enregistré.");}}
    // Prestataires, audit, transport, WMS
    void Providers(){Title("Prestataires","Annuaire et coordonnées professionnelles",B("+ Ajouter un prestataire",AddProvider,true));page.Children.Add(Card(Table(new[]{"Nom","Catégorie","E-mail","Téléphone","Notes"},new[]{"name","category","email","phone","notes"},Rows("providers").Select(r=>(Dictionary<string,object>)r).ToList(),null,390)));page.Children.Add(Note("Évaluation des délais, fiabilité ETA, incidents et relances automatiques : données et connecteurs à compléter. Aucun e-mail n’est envoyé sans validation.",false));}
    /// <summary>
    /// With a dossier id, the entries are filtered to those whose detail text contains "id="
    /// followed by that id and a space, so id 1 does not take id 12's entries, and the page title
    /// is not set again.
    /// </summary>
    void Audit(string dossier=null){if(dossier==null)Title("Journal d’audit","Sources, décisions, anciennes/nouvelles valeurs et provenance");var rows=Rows("audit").Where(x=>dossier==null||S(G(x,"detail")).Contains("id="+dossier+" "));page.Children.Add(Card(Table(new[]{"Horodatage","Action","Acteur","Détails"},new[]{"ts","action","actor","detail"},rows.Select(r=>(Dictionary<string,object>)r).ToList(),r=>Modal("Trace détaillée",T(S(G(r,"detail"))+"\n\nSHA-256 : "+S(G(r,"hash")),12,null,false),820,620),470)));page.Children.Add(Note("Chaînage SHA-256 et blocage des modifications ordinaires. Pas d’ancrage externe contre le remplacement complet de la base par un administrateur.",false));}
    /// <summary>
    /// In maritime mode, a bar of navigation buttons is added first. Rows are dossiers whose mode
    /// equals the given mode exactly. A row click finds the dossier by comparing ids as strings,
    /// opens it, and sets detailTab to "Transport" before Show so the dossier page opens on that
    /// tab.
    /// </summary>
    void Transport(string mode){if(mode=="Maritime")page.Children.Add(V(H(B("Sources et événements",TrackingPage,false),B("Positions AIS publiques",AisPage,false)),H(B("Importer / contrôler un export",MaritimeImport,false),B("Écarts ETA et relances",MaritimePage,false),B("Boîte professionnelle",MailboxPage,false),B("Surveillances locales",WatchPage,false))));Title((mode=="Maritime"?"Suivi maritime":"Suivi aérien"),mode=="Maritime"?"Événements sourcés et informations de transport":"Saisie manuelle rapide des LTA / AWB",B("+ Nouveau dossier",()=>EditDossier(null),true));var rows=Ds.Where(d=>S(G(d,"mode"))==mode).ToList();page.Children.Add(Card(Table(new[]{"Référence","Fournisseur","Date prévue","Disponibilité","Statut"},new[]{"ref","supplier","eta","available","status"},rows.Select(d=>D("id",G(d,"id"),"ref",G(d,"ref"),"supplier",G(d,"supplier"),"eta",Date(G(d,"eta")),"available",Convert.ToBoolean(G(d,"available"))?"Confirmée":"À confirmer","status",G(d,"status"))).ToList(),r=>{OpenDetail(Ds.First(d=>S(G(d,"id"))==S(r["id"])));detailTab="Transport";Show("Dossier");},380)));page.Children.Add(Note(mode=="Maritime"?"V0.6 : messagerie IMAP/SMTP sous TLS et validation explicite avant envoi. Adaptateurs API DCSA pour MSC, CMA CGM et Maersk à qualifier avec des accès officiels ; aucun accès fourni dans le paquet. Qualification de production incomplète.":"Le suivi aérien reste manuel, conformément au cahier des charges.",false));}
    /// <summary>
    /// Lists the imported "content" rows as they are, with no edit action and no row click handler.
    /// </summary>
    void Wms(){Title("Stocks / WMS","Lecture des données importées, sans modification transactionnelle du WMS");var rows=Rows("content");page.Children.Add(Card(Table(new[]{"Article","Désignation","Stock lu","Consommation/jour","Quantité entrante","Source"},new[]{"sku","description","stock","daily_consumption","quantity","source"},rows.Select(x=>(Dictionary<string,object>)x).ToList(),null,420)));page.Children.Add(Note("L’interface lit les données de contenu saisies/importées. Aucun connecteur Reflex validé, aucune réception, mouvement, lot ou inventaire n’est écrit dans le WMS.",false));}
}
