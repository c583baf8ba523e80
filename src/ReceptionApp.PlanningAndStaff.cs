/*
 * Builds three pages of the reception app into the shared page panel: a prioritised list of
 * receptions, a reception schedule with a load gauge, and a staffing simulator. Each page reads
 * shared state (ranked rows, blocks, resources, settings, backlog) through Rows, G, A and N.
 * Actions go to the server through Call, after which Reload and Show rebuild the page from the
 * refreshed state. The planning page changes planDay or planView and shows itself again, then
 * draws either a day canvas with one lane per dock and team or a table with one row per day. The
 * staffing page posts its form values to a simulation endpoint and redraws the scenario cards from
 * the response.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

internal partial class ReceptionApp
{
    /// <summary>
    /// Lists the ranked reception rows; clicking a row opens the dossier in Ds with the same id, so
    /// each ranked id must exist in Ds.
    /// </summary>
    void Priorities()
    {
        Title("Priorités des réceptions", "ABC sur valeur consommée, couverture et contraintes de disponibilité");
        var rows=Rows("ranked");
        // A null coverage shows as a dash rather than zero days; score and reason come from the
        // nested priority object.
        page.Children.Add(Card(V(T("Programme priorisé",15,Navy,true),Table(new[]{"TC","Contenu","ABC","Couverture","Score","Justification"},new[]{"ref","lines","abc","cover","score","reason"},
            rows.Select(d=>D("id",G(d,"id"),"ref",G(d,"ref"),"lines",G(d,"content_count"),"abc",G(d,"abc"),"cover",G(d,"coverage")==null?"—":Dec(G(d,"coverage"))+" j",
                "score",Dec(G(G(d,"priority"),"score")),"reason",G(G(d,"priority"),"reason"))).ToList(),
            r=>OpenDetail(Ds.First(d=>S(G(d,"id"))==S(r["id"]))),380),
            Note("Le besoin commun d’un article est alloué progressivement aux arrivages pour limiter le double compte. Le classement utilise le contenu disponible ; une absence de ligne article ne signifie pas une absence de risque."))));
    }
    /// <summary>
    /// Turns decimal hours into HH:MM. The whole part gives the hour, and the fraction times 60,
    /// rounded, gives the minutes, so 8.5 becomes 08:30 and 13.25 becomes 13:15.
    /// </summary>
    static string Time(double h){return ((int)h).ToString("00")+":"+((int)Math.Round(h%1*60)).ToString("00");}
    Brush PhaseColor(string p)
    {
        // Maps a phase to its block colour; any phase other than the three named ones, such as
        // Préparation in the legend, gets the purple fallback.
        return p=="Dépotage"?Blue:p=="Pointage"?Orange:p=="Rangement"?Green:C("#AF91EA");
    }
    /// <summary>
    /// Redraws the whole planning page; each navigation button changes planDay or planView and
    /// calls Show("Planning") so the page is rebuilt from that state.
    /// </summary>
    void Planning()
    {
        Title("Planning des réceptions","Organisation des équipes, quais et opérations",
            B("‹",()=>{planDay=planDay.AddDays(-1);Show("Planning");}),
            B(planDay.ToString("dddd d MMMM yyyy",Fr),()=>{planDay=DateTime.Today;Show("Planning");}),
            B("›",()=>{planDay=planDay.AddDays(1);Show("Planning");}));
        page.Children.Add(H(B("Ressources et contraintes",ResourcePage),
            B("Comparer les programmes",ComparePrograms),
            B("Prévoir la charge",ForecastPage)));
        var toolbar=H();
        foreach(string v in new[]{"Journée","Semaine","Mois"})
        {
            string x=v;toolbar.Children.Add(B(x,()=>{planView=x;Show("Planning");},x==planView));
        }
        toolbar.Children.Add(B("+ Créneau",()=>AddBlock()));
        // Asks the server to propose blocks for the shown day, reloads state before showing the
        // page again so the new blocks appear, and reports the count the server returned.
        toolbar.Children.Add(B("Proposer",()=>{var r=Call("schedule/propose",D("day",planDay.ToString("yyyy-MM-dd")));Reload();Show("Planning");Toast(F(G(r,"count"))+" créneaux proposés.");}));
        // Validation reaches the server only after the manager confirms the dialog; answering No
        // leaves the plan untouched.
        toolbar.Children.Add(B("Valider le planning",()=>{if(MessageBox.Show(win,"Confirmez-vous la faisabilité des quais, effectifs, compétences, équipements et documents ?","Validation du responsable",MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes){Call("schedule/validate",D("day",planDay.ToString("yyyy-MM-dd")));Reload();Show("Planning");}},true));
        page.Children.Add(toolbar);
        page.Children.Add(Gap(14));
        // Blocks are matched to the day by comparing yyyy-MM-dd strings, so the stored day must
        // use the same format.
        var daysBlocks=Rows("blocks").Where(b=>S(G(b,"day"))==planDay.ToString("yyyy-MM-dd")).ToList();
        // Load is in person-hours: each block's duration times its operators, e.g. 8.0 to 11.5
        // with 2 operators adds 7.
        double load=daysBlocks.Sum(b=>(N(G(b,"end"))-N(G(b,"start")))*N(G(b,"operators")));
        // The settings value is only a fallback and is replaced below whenever at least one
        // validated team exists.
        double capacity=N(G(Settings,"daily_capacity"));
        var availableTeams=A(G(G(state,"resources"),"items")).Where(r=>S(G(r,"kind"))=="Équipe" && N(G(r,"validated"))==1).ToList();
        // For each validated team whose weekdays list contains this day, capacity adds (end −
        // start − total break length, floored at 0) × capacity. ((int)DayOfWeek+6)%7 makes Monday
        // 0 and Sunday 6. A team working 6 to 14 with one 12 to 12.5 break and capacity 3 adds 7.5
        // × 3 = 22.5. If validated teams exist but none works that day, capacity becomes 0.
        if(availableTeams.Any()) capacity=availableTeams.Where(r=>A(Json.DeserializeObject(S(G(r,"weekdays")))).Any(x=>N(x)==(((int)planDay.DayOfWeek)+6)%7)).Sum(r=>Math.Max(0,N(G(r,"end"))-N(G(r,"start"))-A(Json.DeserializeObject(S(G(r,"breaks")))).Sum(pair=>N(A(pair).LastOrDefault())-N(A(pair).FirstOrDefault())))*N(G(r,"capacity")));
        // Day view draws the canvas; week and month views show one table row per day, 7 for a week
        // or the month's day count.
        UIElement schedule=planView=="Journée" ? ScheduleCanvas(daysBlocks) : (UIElement)Table(new[]{"Journée","Créneaux","Charge h·p","Dossiers"},new[]{"day","count","hours","refs"},
            Enumerable.Range(0,planView=="Semaine"?7:DateTime.DaysInMonth(planDay.Year,planDay.Month)).Select(n=>{
                // Week rows start on the Monday of planDay's week. A Wednesday has DayOfWeek 3, so
                // (3+6)%7 = 2 and two days are subtracted; month rows start on the 1st.
                var dd=(planView=="Semaine"? planDay.AddDays(-(((int)planDay.DayOfWeek)+6)%7):new DateTime(planDay.Year,planDay.Month,1)).AddDays(n);
                var rows=Rows("blocks").Where(b=>S(G(b,"day"))==dd.ToString("yyyy-MM-dd")).ToList();
                // Dossier references are looked up per block and de-duplicated, so a dossier with
                // several blocks that day is listed once.
                return D("day",dd.ToString("ddd dd/MM",Fr),"count",rows.Count,
                    "hours",Dec(rows.Sum(b=>(N(G(b,"end"))-N(G(b,"start")))*N(G(b,"operators")))),
                    "refs",string.Join(", ",rows.Select(b=>S(G(Ds.FirstOrDefault(d=>S(G(d,"id"))==S(G(b,"document_id"))),"ref"))).Distinct()));
            }).ToList(),null,410);
        // The gauge divides load by capacity and shows 0 % when capacity is 0, which avoids
        // dividing by zero. The status reads "to validate" as soon as any block of the day is not
        // Validé.
        page.Children.Add(Columns(new[]{4.6,1},
            Card(schedule,new Thickness(14)),
            Card(V(T("Charge du jour",14,Navy,true),Gap(15),Donut(capacity>0?load/capacity*100:0,Dec(capacity>0?load/capacity*100:0)+" %","CAPACITÉ"),Gap(18),Pill(Dec(load)+" / "+Dec(capacity)+" h·p","#FFF0ED","#A74C3C"),Gap(16),T(F(daysBlocks.Count)+" créneaux",12,Muted),T(daysBlocks.Any(b=>S(G(b,"status"))!="Validé")?"Proposition à valider":"Planning validé",11,Teal,true)))));
        page.Children.Add(H(Pill("● Dépotage","#E8F3FF","#2B91F4"),new Border{Width=15},
            Pill("● Pointage / contrôle","#FFF0E2","#C97420"),new Border{Width=15},
            Pill("● Rangement","#DFF8EF","#078878"),new Border{Width=15},
            Pill("● Préparation","#F0EBFC","#775BAF")));
        page.Children.Add(Note("Les ressources déclarées sont affichées avec leurs créneaux. Compétences, matériel, pauses et documents sont contrôlés ; le responsable confirme le programme et les règles de travail du site."));
    }
    /// <summary>
    /// Draws one lane per dock, then per team, on a fixed 820-pixel canvas. Its 06:00–19:00 axis
    /// spans the 700 pixels to the right of a 120-pixel label column, and the Viewbox only shrinks
    /// it to fit.
    /// </summary>
    UIElement ScheduleCanvas(List<object> blocks)
    {
        var resources=A(G(G(state,"resources"),"items"));
        var docks=resources.Where(r=>S(G(r,"kind"))=="Quai").Select(r=>S(G(r,"name")));
        var teams=resources.Where(r=>S(G(r,"kind"))=="Équipe").Select(r=>S(G(r,"name")));
        // Lane names come from declared resources plus any dock or team named on a block, so a
        // block naming an undeclared resource still gets a lane; empty names are dropped.
        string[] dockNames=docks.Concat(blocks.Select(b=>S(G(b,"dock")))).Where(x=>x!="").Distinct().ToArray();
        var teamNames=teams.Concat(blocks.Select(b=>S(G(b,"team")))).Where(x=>x!="").Distinct().ToArray();
        // A name used both as a dock and as a team yields a single lane, which is treated as a
        // dock lane below.
        string[] lanes=dockNames.Concat(teamNames).Distinct().ToArray();
        if(lanes.Length==0) return Note("Déclarez les équipes et quais disponibles dans Ressources et contraintes, puis comparez les programmes.");
        var panel=V();
        // Each lane takes 71 pixels below a 47-pixel header, with at least 350 pixels overall;
        // e.g. 6 lanes give 47 + 426 = 473.
        double width=820,left=120,span=width-left,height=Math.Max(350,47+lanes.Length*71);
        var canvas=new Canvas{Height=height,Background=C("#FCFEFF"),ClipToBounds=true};
        for(int h=6;h<=19;h++)
        {
            // Hour h sits at 120 + (h−6)/13 × 700, so 06:00 is at 120 and 19:00 at 820. Labels
            // near the right edge are pulled left to stay inside.
            double x=left+(h-6)/13.0*span;
            canvas.Children.Add(new System.Windows.Shapes.Line{X1=x,Y1=36,X2=x,Y2=height-15,Stroke=Line,StrokeThickness=.6});
            var label=T(h.ToString("00")+":00",9,Muted);Canvas.SetLeft(label,Math.Min(width-33,x-12));Canvas.SetTop(label,5);canvas.Children.Add(label);
        }
        for(int i=0;i<lanes.Length;i++)
        {
            bool isDock=dockNames.Contains(lanes[i]);
            double y=47+i*71; var n=T(lanes[i],11,Navy,true);n.Width=112;Canvas.SetTop(n,y+10);Canvas.SetLeft(n,3);canvas.Children.Add(n);
            canvas.Children.Add(new System.Windows.Shapes.Line{X1=0,Y1=y+59,X2=width,Y2=y+59,Stroke=Line,StrokeThickness=.6});
            // A block goes into a dock lane by its dock field and into a team lane by its team
            // field. A block with both appears twice: taller and more opaque in the dock lane,
            // flatter and fainter in the team lane.
            foreach(var item in blocks.Where(b=>S(G(b,isDock?"dock":"team"))==lanes[i]))
            {
                // Here h is the block's width in pixels. A block from 8 to 10 starts at 120 + 2/13
                // × 700 ≈ 227.7 and is ≈ 107.7 wide.
                double start=left+(N(G(item,"start"))-6)/13.0*span,h=(N(G(item,"end"))-N(G(item,"start")))/13.0*span;
                var dossier=Ds.FirstOrDefault(d=>S(G(d,"id"))==S(G(item,"document_id")));
                // Blocks narrower than 85 pixels, about 1.6 hours, show only the phase's first
                // letter. Wider team blocks show reference and headcount; wider dock blocks show
                // reference, phase and times.
                StackPanel content=h<85 ? V(T(S(G(item,"phase")).Substring(0,1),11,Navy,true)) :
                    (!isDock ? V(T(S(G(dossier,"ref"))+" · "+F(G(item,"operators"))+" pers.",10,Navy)) :
                    V(T(S(G(dossier,"ref")),12,Navy,true),T(S(G(item,"phase")),10,Navy),T(Time(N(G(item,"start")))+" — "+Time(N(G(item,"end"))),9,Navy)));
                // Width stays at least 10 pixels so very short blocks remain clickable; the
                // tooltip carries the full detail that narrow layouts hide.
                var r=new Border{Width=Math.Max(10,h-2),Height=isDock?55:33,CornerRadius=new CornerRadius(4),
                    Background=PhaseColor(S(G(item,"phase"))),Opacity=isDock?.7:.45,Padding=new Thickness(4),Child=content,
                    ClipToBounds=true,Cursor=Cursors.Hand,
                    ToolTip=S(G(dossier,"ref"))+" · "+S(G(item,"phase"))+" · "+Time(N(G(item,"start")))+"–"+Time(N(G(item,"end")))+" · "+S(G(item,"status"))};
                // Clicking a block opens AddBlock with that block's id.
                r.MouseLeftButtonUp+=(o,e)=>AddBlock(S(G(item,"id")));
                Canvas.SetLeft(r,start);Canvas.SetTop(r,y+2);canvas.Children.Add(r);
            }
        }
        if(!blocks.Any()){var n=T("Aucun créneau pour cette journée. Ajoutez un créneau ou comparez les programmes.",13,Muted);Canvas.SetLeft(n,150);Canvas.SetTop(n,160);canvas.Children.Add(n);}
        var view=new Viewbox{Stretch=Stretch.Uniform,StretchDirection=StretchDirection.DownOnly,HorizontalAlignment=HorizontalAlignment.Stretch,Child=new Border{Width=width,Child=canvas}};
        panel.Children.Add(view);
        return panel;
    }
    /// <summary>
    /// Draws a ring gauge: a grey full circle plus a teal arc of radius 60 that starts at 12
    /// o'clock, (78,18), and sweeps clockwise by the percentage.
    /// </summary>
    UIElement Donut(double percentage,string label,string sub)
    {
        var g=new Grid{Width=156,Height=156,HorizontalAlignment=HorizontalAlignment.Center};
        g.Children.Add(new System.Windows.Shapes.Ellipse{Stroke=C("#E2EEF1"),StrokeThickness=16,Margin=new Thickness(10)});
        // The value is capped at 99.99 because an arc whose end point equals its start point draws
        // nothing, so 100 % would show an empty ring. The large-arc flag is set above 50 %.
        // Example: 25 % gives a = π/2 and an end point at (138,78), the 3 o'clock position.
        double clamped=Math.Max(0,Math.Min(99.99,percentage));double a=clamped/100*Math.PI*2;
        var geometry=new System.Windows.Media.PathGeometry();
        var start=new Point(78,18);
        var end=new Point(78+60*Math.Sin(a),78-60*Math.Cos(a));
        var figure=new System.Windows.Media.PathFigure{StartPoint=start};
        figure.Segments.Add(new System.Windows.Media.ArcSegment(end,new Size(60,60),0,clamped>50,System.Windows.Media.SweepDirection.Clockwise,true));
        geometry.Figures.Add(figure);
        g.Children.Add(new System.Windows.Shapes.Path{Data=geometry,Stroke=Teal,StrokeThickness=16,StrokeStartLineCap=System.Windows.Media.PenLineCap.Flat,StrokeEndLineCap=System.Windows.Media.PenLineCap.Flat});
        var valuePanel=V(T(label,26,Navy,true),T(sub,9,Navy));
        valuePanel.HorizontalAlignment=HorizontalAlignment.Center;valuePanel.VerticalAlignment=VerticalAlignment.Center;
        foreach(TextBlock item in valuePanel.Children)item.TextAlignment=TextAlignment.Center;
        g.Children.Add(valuePanel);
        return g;
    }
    /// <summary>
    /// Builds the staffing simulator. The form values and the blocking flag are read only when
    /// Comparer or Enregistrer is pressed, and the result panel is rebuilt from the server response
    /// each time.
    /// </summary>
    void Staff()
    {
        Title("Simulation des effectifs","France · Comparer les solutions de renfort, leur capacité et leur coût additionnel",
            B("Prévisions par ressource",ForecastPage),
            B("Étude de renfort complète",Reinforcement));
        page.Children.Add(Note("Référence pays : France. Convention collective, accords et tarifs internes non renseignés : ces résultats restent des estimations. Les taux affichés sont des hypothèses à valider, pas des barèmes légaux.",true));
        var values=new Dictionary<string,TextBox>();
        // Each entry is key|label|default; the permanent rate defaults to the hourly_rate setting.
        var form=Form(new[]{"hours|Charge à absorber (h·p)|150","capacity|Capacité existante cumulée (h·p)|84","people|Nombre de personnes|2",
            "days|Durée en jours travaillés|5","rate|Coût permanent chargé (€/h)|"+S(G(Settings,"hourly_rate")),
            "premium|Majoration heures supplémentaires (%)|25","interim_rate|Intérim (€/h)|32","cdd_rate|CDD (€/h)|26","onboarding|Formation / intégration (€)|150"},
            values);
        var blocked=new CheckBox{Content="Blocage de quai, de documents ou de matériel",Margin=new Thickness(0,12,0,12)};
        var result=V(T("Renseignez les hypothèses, puis comparez les scénarios.",12,Muted));
        // With save false only the simulation runs; with save true the same inputs are then stored
        // as a printable reinforcement scenario. Text fields are converted with N on each call.
        Action<bool> calc=save=>{
            var response=Call("staff/simulate",D("hours",N(values["hours"].Text),"capacity",N(values["capacity"].Text),"people",N(values["people"].Text),
                "days",N(values["days"].Text),"rate",N(values["rate"].Text),"premium",N(values["premium"].Text),
                "interim_rate",N(values["interim_rate"].Text),"cdd_rate",N(values["cdd_rate"].Text),"onboarding",N(values["onboarding"].Text),"blocked",blocked.IsChecked==true));
            var scenarios=A(G(response,"scenarios"));
            result.Children.Clear();
            var scenarioGrid=new Grid();
            // Scenario cards go into a two-column grid, which is added to the results once the
            // second scenario has been placed.
            for(int i=0;i<2;i++)scenarioGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
            for(int i=0;i<scenarios.Count;i++)
            {
                var sc=scenarios[i];
                var col=V(T(S(G(sc,"name")),13,Navy,true),Pill(S(G(sc,"status")),N(G(sc,"feasible"))==1?"#DFF8EF":"#FFE8E8",N(G(sc,"feasible"))==1?"#078878":"#B34242"),Gap(),
                 T("Couverture : "+Dec(G(sc,"coverage"))+" %",11,Muted,true),T("Coût additionnel : "+Money(G(sc,"extra")),11,Muted,true),
                 T("Gain estimé : "+Dec(G(sc,"gain"))+" h·p",11,Muted,true),T("Quotas : "+Dec(G(sc,"quota_violations"))+" · Mouvements : "+Dec(G(sc,"movements")),11,Muted,true),Gap(),
                 T("Rappel de faisabilité",11,Navy,true));
                foreach(object issue in A(G(sc,"issues"))) col.Children.Add(T("• "+S(issue),11,Muted));
                var card=Card(col);
                // The first card gets a teal border only when that scenario is feasible.
                if(i==0 && N(G(sc,"feasible"))==1) card.BorderBrush=Teal;
                Grid.SetColumn(card,i);scenarioGrid.Children.Add(card);scenarioGrid.RowDefinitions.Add(new RowDefinition());Grid.SetColumn(scenarioGrid,0);
                if(i==1) result.Children.Add(scenarioGrid);
            }
            // Gap between the permanent choice (id 0) and overtime (id 1), whichever card comes first.
            double gap=scenarios.Where(x=>N(G(x,"id"))==0).Sum(x=>N(G(x,"extra")))-scenarios.Where(x=>N(G(x,"id"))==1).Sum(x=>N(G(x,"extra")));
            // The wording depends on which scenario the server lists first. If id 0 comes first,
            // the text calls it the permanent choice that costs gap more; otherwise it reads as
            // overtime saving gap. Extras of 1,200 € for id 0 and 800 € for id 1 give a gap of 400
            // €.
            result.Children.Add(V(T("⟡ Arbitrage pré-calculé",12,Navy,true),
                T(scenarios.Count>0 && N(G(scenarios[0],"id"))==0
                    ? "Choix permanent. "+Dec(N(values["days"].Text))+" jours couvrent "+Dec(G(scenarios[0],"coverage"))+" % de la charge et coûtent "+Money(gap)+" de plus que le temps supplémentaire."
                    : "Heures supplémentaires. Blocage exogène ou urgence sans recrutement ; "+Money(gap)+" sont économisés par rapport au choix permanent.",11,Muted,true)));
            // Saving repeats the simulation inputs, adds a fixed title, and adds a note only when
            // the blocking box is ticked.
            if(save){Call("reinforcement/save",D("hours",N(values["hours"].Text),"capacity",N(values["capacity"].Text),"people",N(values["people"].Text),
                "days",N(values["days"].Text),"rate",N(values["rate"].Text),"premium",N(values["premium"].Text),
                "interim_rate",N(values["interim_rate"].Text),"cdd_rate",N(values["cdd_rate"].Text),"onboarding",N(values["onboarding"].Text),
                "blocked",blocked.IsChecked==true,"title","Scénario stocké imprimable","note",blocked.IsChecked==true?"Limite opérationnelle lors du calcul.":""));Toast("Renfort sauvegardé. Imprimable depuis le document PDF.");}
        };page.Children.Add(Columns(new[]{1.15,1},
            Card(V(T("Hypothèses RH",15,Navy,true),form,blocked,H(B("Comparer",()=>calc(false),true),B("Enregistrer le scénario",()=>calc(true))))),
            Card(V(T("Scénarios de renfort d’équipe",15,Navy,true),result,Note("Modèle initial : 2 h supplémentaires/jour ou 7 h de renfort/jour. Règles locales, habilitations, délai de recrutement et primes contractuelles à valider avec les RH.",true)))));

        // Each phase has one backlog array, read by position: index 6 feeds J+7 and index 364
        // feeds twelve months. A shorter array yields the default value for horizons past its end.
        var backlog=G(state,"backlog");
        var phaseRows=new List<Dictionary<string,object>>();
        foreach(string p in new[]{"Dépotage","Pointage","Rangement"})
        {
            var phaseBacklog=A(G(backlog,p));
            phaseRows.Add(D("phase",p,"7",Dec(phaseBacklog.ElementAtOrDefault(6)),"15",Dec(phaseBacklog.ElementAtOrDefault(14)),
                "30",Dec(phaseBacklog.ElementAtOrDefault(29)),"60",Dec(phaseBacklog.ElementAtOrDefault(59)),
                "90",Dec(phaseBacklog.ElementAtOrDefault(89)),"365",Dec(phaseBacklog.ElementAtOrDefault(364))));
        }
        page.Children.Add(Card(V(T("Engorgements prévisionnels · arriéré en heures-personnes",15,Navy,true),
            Table(new[]{"Étape","J+7","J+15","J+30","J+60","J+90","12 mois"},
                new[]{"phase","7","15","30","60","90","365"},phaseRows,null,180),
            T("Projection indicative V0.3 : répartition égale lundi–vendredi. Utilisez « Prévisions par ressource » pour la nouvelle projection sur équipes, compétences, quais et matériels déclarés.",11,Muted))));
    }
}
