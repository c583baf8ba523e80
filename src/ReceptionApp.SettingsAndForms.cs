/*
 * Builds the settings and learning screens and the pop-up forms of a WPF reception app. Each form
 * hands the entered values to Call with a route string such as "settings/save", then runs Reload
 * and Show to redraw the current page. Form turns "key|label|default" specs into a two-column grid
 * of labelled text boxes and registers each box in a caller-owned dictionary. Values and
 * SimpleForm read those boxes back as string maps. The dossier, content, transport, provider,
 * finance, intervention and account forms all reuse this pipeline. Modal either opens a dialog
 * owned by win or, when modalRenderFolder is set, saves the window as a PNG instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

partial class ReceptionApp {
    /// <summary>
    /// Appends cards to page. Each save button posts only its own card's dictionary, so the
    /// business settings and the ABC thresholds are saved independently, and each save ends with
    /// Reload then Show("Paramètres") to rebuild this page.
    /// </summary>
    void SettingsPage(){
        Title("Paramètres","Tarifs, capacité, importations et sécurité locale", B("Sauvegarder",()=>Backup(),true), B("Restaurer",()=>Restore(),false));
        // Form fills this dictionary with one text box per spec, keyed by the text before the
        // first '|', such as hourly_rate.
        var values=new Dictionary<string,TextBox>();
        Grid f=Form(new[]{
            "hourly_rate|Coût horaire chargé (€/h)|"+S(G(Settings,"hourly_rate")),
            "daily_capacity|Capacité journalière (h·p)|"+S(G(Settings,"daily_capacity")),
            "daily_fee|Frais indicatifs (€/jour)|"+S(G(Settings,"daily_fee")),
            "budget|Budget de référence (€)|"+S(G(Settings,"budget"))},values);
        // Values sends the text of all four boxes as strings, so a box the user cleared is sent as
        // an empty string rather than left out.
        page.Children.Add(Card(V(T("Hypothèses métier",15,Navy,true),f,B("Enregistrer",()=>{Call("settings/save",Values(values));Reload();Show("Paramètres");},true))));
        // A second dictionary keeps the ABC card's six keys apart from the four keys above.
        var zone=new Dictionary<string,TextBox>();
        Grid abc=Form(new[]{
            "abc_a|Seuil cumulé ABC A (%)|"+S(G(Settings,"abc_a")),"abc_b|Seuil cumulé ABC B (%)|"+S(G(Settings,"abc_b")),
            "annual_budget|Budget annuel (€)|"+S(G(Settings,"annual_budget")),
            "target_units_per_hp|Objectif unités / h·p|"+S(G(Settings,"target_units_per_hp")),
            "dock_count|Quais (paramètre)|"+S(G(Settings,"dock_count")),
            "team_count|Équipes (paramètre)|"+S(G(Settings,"team_count"))},zone);
        page.Children.Add(Card(V(T("ABC et objectifs",15,Navy,true),abc,B("Enregistrer les seuils",()=>{Call("settings/save",Values(zone));Reload();Show("Paramètres");},true))));
        page.Children.Add(Card(V(T("Comptes Windows et rôles",15,Navy,true),B("Gérer les accès",()=>Accounts(),false))));
        var imports=Rows("imports");
        // Each import row is cast to Dictionary<string,object>, so the cast throws if Rows returns
        // rows of any other type; the delegate runs when a row is double-clicked.
        page.Children.Add(Card(V(T("Lots d’importation de dossiers",15,Navy,true),Table(new[]{"Fichier","Feuille","Date","Annulé"},new[]{"filename","sheet","ts","undone"},imports.Select(x=>(Dictionary<string,object>)x).ToList(),delegate(Dictionary<string,object> r){
            // Only the batch id is sent to import/undo, and only after the user answers Yes; No
            // leaves everything unchanged.
            if(MessageBox.Show(win,"Annuler le lot sélectionné ? Les valeurs originales resteront conservées.","Annulation de lot",MessageBoxButton.YesNo)==MessageBoxResult.Yes){Call("import/undo",D("id",G(r,"id")));Reload();Show("Paramètres");}},220),
            T("Double-cliquez un lot pour demander son annulation. Un lot utilisé ne peut pas être annulé.",10,Muted,false))));
        page.Children.Add(Note(
          "Authentification nominative par compte Windows et droits contrôlés par le moteur local. Les bases restent locales : protéger le dossier avec les permissions Windows. La production V0.7 chiffre la base et les pièces internes avec SQLCipher. Un compte Windows responsable détient ce profil ; utiliser un coffre distinct par responsable. Le serveur multiutilisateur est hors de ce déploiement local.",true));
    }
    /// <summary>
    /// Each spec is split on '|' into a key, a label that also becomes the box's accessibility
    /// name, and an optional default value; parts after the third are ignored. Items fill the grid
    /// left to right, and a row is added at every even index. For example, five specs give three
    /// rows, with the fifth item at row 2, column 0. A spec without a '|' throws at p[1]. If two
    /// specs share a key, both boxes are shown but the dictionary keeps only the later one.
    /// </summary>
    Grid Form(string[] specs,Dictionary<string,TextBox> values){
        Grid g=new Grid{Margin=new Thickness(0,12,0,12)};
        g.ColumnDefinitions.Add(new ColumnDefinition());g.ColumnDefinitions.Add(new ColumnDefinition());
        for(int i=0;i<specs.Length;i++){
            if(i%2==0)g.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            string[] p=specs[i].Split('|');
            TextBox box=new TextBox{Text=p.Length>2?p[2]:"",Margin=new Thickness(0,6,0,0)};AutomationProperties.SetName(box,p[1]);
            values[p[0]]=box;
            var panel=V(T(p[1],11,Muted,false),box);panel.Margin=new Thickness(0,0,16,13);Grid.SetRow(panel,i/2);Grid.SetColumn(panel,i%2);
            g.Children.Add(panel);
        }
        return g;
    }
    /// <summary>
    /// Copies the current text of every box, keyed as in Form; nothing is parsed or trimmed.
    /// </summary>
    Dictionary<string,object> Values(Dictionary<string,TextBox> values){return values.ToDictionary(k=>k.Key,k=>(object)k.Value.Text);}
    /// <summary>
    /// Normally blocks on ShowDialog until the user closes the window. With modalRenderFolder set,
    /// it instead shows the window without blocking, forces layout at width by height, renders it
    /// to a PNG named after the title, and closes it. In both cases the returned window is already
    /// closed.
    /// </summary>
    Window Modal(string title,UIElement body,double width=790,double height=650){
        Window w=new Window{Title=title,Owner=win,Width=width,Height=height,WindowStartupLocation=WindowStartupLocation.CenterOwner,
          Background=Brushes.White,FontFamily=new FontFamily("Segoe UI"),FontSize=13,Foreground=Navy,Resources=win.Resources};
        w.Content=new ScrollViewer{Background=Brushes.White,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,
          HorizontalContentAlignment=HorizontalAlignment.Stretch,Content=new Border{Padding=new Thickness(25),Child=body},VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        if(modalRenderFolder!=null){
            w.Show();w.UpdateLayout();
            FrameworkElement element=(FrameworkElement)w.Content;
            element.Measure(new Size(width,height));
            element.Arrange(new Rect(0,0,width,height));
            element.UpdateLayout();
            // Invoking an empty delegate at ApplicationIdle priority returns only after pending
            // higher-priority dispatcher work, such as layout and rendering, has been processed,
            // so the bitmap captures the finished layout.
            w.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle,new Action(delegate{}));
            element.UpdateLayout();
            // The size is truncated to whole pixels, so a width of 790.6 gives a 790-pixel image
            // at 96 dpi.
            RenderTargetBitmap bitmap=new RenderTargetBitmap((int)width,(int)height,96,96,System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(element);PngBitmapEncoder encoder=new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // File.Create replaces any existing file with the same title, so two modals with the
            // same title overwrite each other's image.
            using(FileStream stream=File.Create(Path.Combine(modalRenderFolder,title+".png")))encoder.Save(stream);
            w.Close();
        }else w.ShowDialog();
        return w;
    }
    /// <summary>
    /// Builds a dialog from specs and calls submit with the typed values. fixedValues are merged in
    /// last, so a fixed key overrides a typed key with the same name; AddContent uses this to
    /// attach the dossier id.
    /// </summary>
    void SimpleForm(string title,string[] specs,Action<Dictionary<string,object>> submit,Dictionary<string,object> fixedValues=null,string note=null){
        var values=new Dictionary<string,TextBox>();
        var body=V(T(title,22,Navy,true),Form(specs,values));
        // Declared before the button so the click delegate can capture it; it is assigned further
        // down, before ShowDialog makes the button clickable.
        Window modal=null;
        if(note!=null) body.Children.Add(Note(note,false));
        body.Children.Add(B("Enregistrer",delegate{
            var p=new Dictionary<string,object>();
            foreach(var kv in values)p[kv.Key]=kv.Value.Text;
            if(fixedValues!=null)foreach(var kv in fixedValues)p[kv.Key]=kv.Value;
            // Close, Reload and the page's redraw run only if submit returns. If the call throws, the
            // form stays open with its entries intact.
            submit(p);modal.Close();Reload();Show(current);
        },true));
        modal=new Window{Title=title,Owner=win,Width=800,Height=700,WindowStartupLocation=WindowStartupLocation.CenterOwner,
          Background=Brushes.White,FontFamily=new FontFamily("Segoe UI"),Foreground=Navy,Resources=win.Resources};
        modal.Content=new ScrollViewer{Content=new Border{Padding=new Thickness(25),Child=body},VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        // Blocks until the dialog closes, so the caller resumes only after a save or a cancel.
        modal.ShowDialog();
    }

    /// <summary>
    /// With d null, the form opens empty with defaults such as Maritime, Prévu and zero counts, and
    /// no id is sent. With a dossier, every field is prefilled and its id is added, so dossier/save
    /// receives the existing id.
    /// </summary>
    void EditDossier(object d){
        string[] specs={
            "ref|Référence TC / LTA|"+S(G(d,"ref")),"supplier|Fournisseur|"+S(G(d,"supplier")),
            "mode|Flux : Maritime ou Aérien|"+(d==null?"Maritime":S(G(d,"mode"))),"eta|Date prévue AAAA-MM-JJ|"+S(G(d,"eta")),"status|Statut|"+(d==null?"Prévu":S(G(d,"status"))),
            "free_until|Fin de franchise AAAA-MM-JJ|"+S(G(d,"free_until")),"bex|Nombre de BEX|"+(d==null?"0":S(G(d,"bex"))),
            "orders|Nombre de commandes|"+(d==null?"0":S(G(d,"orders"))),"units|Unités|"+(d==null?"0":S(G(d,"units"))),
            "volume|Volume m³|"+(d==null?"0":S(G(d,"volume"))),"complexity|Conditionnement|"+(d==null?"Palettes mixtes":S(G(d,"complexity")))};
        var values=new Dictionary<string,TextBox>();Window modal=null;
        // Convert.ToBoolean returns false for a null value; for a new dossier the check
        // short-circuits on d!=null before reading anything.
        CheckBox available=new CheckBox{Content="Disponibilité effective confirmée",IsChecked=d!=null&&Convert.ToBoolean(G(d,"available")),Margin=new Thickness(0,12,0,12)};
        var body=V(T(d==null?"Nouveau dossier":"Modifier "+S(G(d,"ref")),22,Navy,true),Form(specs,values),available,
          Note("Statuts : Prévu, Disponible, Planifié, En cours, Réceptionné. Conditionnements : Palettes homogènes, Palettes mixtes, Cartons multiréférences, Vrac, Volumineux.",false));
        body.Children.Add(B("Enregistrer le dossier",delegate{
            // available is the only value sent as a bool; all other fields go as raw box text.
            var p=new Dictionary<string,object>();foreach(var kv in values)p[kv.Key]=kv.Value.Text;p["available"]=available.IsChecked==true;
            // If Call throws, the statements after it are skipped, so the dialog stays open with
            // its entries.
            if(d!=null)p["id"]=G(d,"id");Call("dossier/save",p);modal.Close();Reload();Show(current);},true));
        modal=new Window{Title="Dossier d’arrivage",Owner=win,Width=800,Height=800,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Brushes.White,Resources=win.Resources};
        modal.Content=new ScrollViewer{Content=new Border{Padding=new Thickness(25),Child=body}}; modal.ShowDialog();
    }
    /// <summary>
    /// Every field starts blank or at 0, and the dossier id is passed as a fixed value, so the user
    /// cannot change which dossier the line belongs to.
    /// </summary>
    void AddContent(object d){
        string title="Contenu — "+S(G(d,"ref"));
        string[] specs={"bex|Référence BEX|","order_ref|Commande|","sku|Référence article|","description|Désignation|",
          "quantity|Quantité entrante|0","value|Valeur unitaire (€)|0","annual_consumption|Consommation annuelle (unités)|0",
          "stock|Stock disponible (unités)|0","daily_consumption|Consommation quotidienne (unités)|0","pending|Commandes en attente (unités)|0","source|Source|Saisie manuelle"};
        SimpleForm(title,specs,p=>Call("content/save",p),D("dossier",G(d,"id")));
    }
    void AddTransport(object d){
        string title="Événement transport";
        // The event date defaults to today in yyyy-MM-dd, for example 2024-03-05.
        string[] specs={"event|Événement|","event_date|Date AAAA-MM-JJ|"+DateTime.Today.ToString("yyyy-MM-dd"),"source|Source / document / portail|","reliability|Fiabilité|À vérifier"};
        SimpleForm(title,specs,p=>Call("transport/save",p),D("dossier",G(d,"id")),
          "Saisie manuelle sourcée. Les sources contradictoires ne sont pas écrasées : chaque événement reste distinct.");
    }
    void AddProvider(){
        string[] specs={"name|Nom|","category|Catégorie|Fournisseur","email|E-mail|","phone|Téléphone|","notes|Notes|"};
        SimpleForm("Nouveau prestataire",specs,p=>Call("provider/save",p));
    }
    void AddFinance(){
        // The period defaults to the current month in yyyy-MM, and kind defaults to Réalisé.
        string[] specs={"period|Période AAAA-MM|"+DateTime.Today.ToString("yyyy-MM"),"category|Catégorie|Moyens humains","amount|Montant (€)|0","kind|Nature : Réalisé, Prévision ou Budget|Réalisé","source|Source / facture / hypothèse|"};
        SimpleForm("Montant financier",specs,p=>Call("financial/save",p),null,"Conservez la source et distinguez toujours réalisé et prévision. Les corrections de montants restent à développer.");
    }
    /// <summary>
    /// Keeps only the sessions whose dossier matches d's id. Both sides are compared as strings
    /// through S, so a numeric id and a text id with the same digits still match.
    /// </summary>
    void Operation(object d){
        var sessions=A(G(G(state,"learning"),"sessions")).Where(x=>S(G(x,"dossier"))==S(G(d,"id"))).ToList();
        var page=V(T("Interventions — "+S(G(d,"ref")),22,Navy,true),
          Note("Ajoutez un relevé par intervalle à effectif constant. Plusieurs jours et reprises sont possibles. Clôturez la phase lorsque toutes ses interventions sont saisies.",false),
          H(B("+ Intervention",()=>SessionForm(d,null),true),B("Clôturer une phase",new DossierSessions{app=this,d=d}.FinishPhase,false)),
          Table(new[]{"Phase","Début","Fin","Effectif","Heures-personnes","Unités"},new[]{"phase","start","end","operators","hours","units"},sessions.Select(r=>(Dictionary<string,object>)r).ToList(),delegate(Dictionary<string,object> r){SessionForm(d,r);},350),
          Note("Double-cliquez un relevé pour une correction motivée. Sa version précédente reste conservée au journal.",false));
        // Uses a larger 1000 by 720 window than Modal's default of 790 by 650, so the six-column
        // table fits.
        Modal("Interventions de réception",page,1000,720);
    }
    /// <summary>
    /// For a new intervention, the form defaults to today from 07:30 to 10:30 with one operator and
    /// no breaks. For a correction, the old values are prefilled and the old id is sent as
    /// supersedes. The reason field always starts empty.
    /// </summary>
    void SessionForm(object d,object old){
        string title=old==null?"Nouvelle intervention":"Correction d’une intervention";
        string[] specs={"phase|Phase|"+(old==null?"Dépotage":S(G(old,"phase"))),
          "start|Début AAAA-MM-JJTHH:MM|"+(old==null?DateTime.Today.ToString("yyyy-MM-dd")+"T07:30":S(G(old,"start"))),
          "end|Fin AAAA-MM-JJTHH:MM|"+(old==null?DateTime.Today.ToString("yyyy-MM-dd")+"T10:30":S(G(old,"end"))),
          "operators|Nombre d’opérateurs|"+(old==null?"1":S(G(old,"operators"))),
          "break_minutes|Pauses par opérateur (minutes)|"+(old==null?"0":S(G(old,"break_minutes"))),
          "units|Unités de cette intervention|"+(old==null?"0":S(G(old,"units"))),
          "source|Source|"+(old==null?"Relevé terrain":S(G(old,"source"))),
          "waiting_reason|Motif des interruptions|"+S(G(old,"waiting_reason")),
          "reason|Motif de correction (obligatoire si correction)|"};
        // Both branches send the dossier id, and only a correction adds supersedes.
        SimpleForm(title,specs,p=>Call("phase/session",p),old==null?D("dossier",G(d,"id")):D("dossier",G(d,"id"),"supersedes",G(old,"id")),
          "Les tarifs sont conservés à la date du relevé. Les pauses sont déduites avant multiplication par l’effectif.");
    }
    void Accounts(){
        // The users list is fetched once when this window opens and feeds the table below.
        List<object> users=A(Call("security/users",null));
        Modal("Comptes Windows",V(T("Accès nominatifs",22,Navy,true),
          Note("Le premier compte Windows devient administrateur à l’installation. Ajouter uniquement des utilisateurs Windows existants ; aucun mot de passe n’est stocké.",false),
          B("Ajouter ou modifier un accès",delegate{
            SimpleForm("Droits d’un compte Windows",new[]{"name|Compte Windows (DOMAINE ou PC\\utilisateur)|","role|Administrateur, Responsable, Opérateur, Lecture, Finance, RH|Lecture","enabled|Actif : OUI ou NON|OUI"},
              p=>{p["enabled"]=S(G(p,"enabled")).ToUpperInvariant()=="OUI";Call("security/save",p);},null,null);
          },false),Table(new[]{"Compte","Rôle","Actif"},new[]{"name","role","enabled"},users.Select(r=>(Dictionary<string,object>)r).ToList(),null,320)),850,650);
    }

    void LearningPage(){
        Title("Prévisions et apprentissage contrôlé","Durées réelles, validation séparée et versions de modèle",
          B("Évaluer un nouveau modèle",delegate{Call("model/train",null);Reload();Show("Apprentissage");Toast("Modèle évalué sur un jeu de contrôle distinct. Aucune activation automatique.");},true),
          B("Revenir aux règles initiales",delegate{if(MessageBox.Show(win,"Désactiver la calibration locale et revenir aux règles initiales ?","Retour de modèle",MessageBoxButton.YesNo)==MessageBoxResult.Yes){Call("model/reset",null);Reload();Show("Apprentissage");}},false));
        // With no selected dossier, the button throws with a message instead of opening the
        // intervention window.
        page.Children.Add(H(B("Saisir des interventions",delegate{var r=Selected();if(r==null)throw new Exception("Créer un dossier avant de saisir une intervention.");Operation(r);},false)));
        var learning=G(state,"learning");var runs=A(G(learning,"runs"));
        // Each closed run is looked up in Ds by comparing ids as strings to show the dossier
        // reference, and hours, baseline and breaks are passed through Dec.
        page.Children.Add(Card(V(T("Phases clôturées",15,Navy,true),Table(new[]{"Dossier","Phase","Heures-personnes","Prévision initiale","Opérateurs","Interruptions min"},new[]{"ref","phase","hours","base","operators","breaks"},
          runs.Select(r=>D("ref",G(Ds.FirstOrDefault(d=>G(d,"id")?.ToString()==S(G(r,"dossier"))),"ref"),"phase",G(r,"phase"),"hours",Dec(G(r,"hours")),
            "base",Dec(G(r,"baseline")),"operators",G(r,"operators"),"breaks",Dec(G(r,"break_minutes")))).ToList(),null,250))));
        var models=A(G(learning,"models"));
        page.Children.Add(Card(V(T("Versions et contrôle de non-dégradation",15,Navy,true),
          Table(new[]{"Date","État","Entraînement","Contrôle","Erreur référence h·p","Erreur candidate h·p"},new[]{"ts","status","training","holdout","reference","candidate"},
            models.Select(m=>{var metrics=Json.DeserializeObject(S(G(m,"metrics")));return D("id",G(m,"id"),"ts",G(m,"ts"),"status",G(m,"status"),
              "training",G(metrics,"training"),"holdout",G(metrics,"holdout"),"reference",Dec(G(metrics,"reference_mae")),"candidate",Dec(G(metrics,"candidate_mae")));}).ToList(),
            delegate(Dictionary<string,object> r){if(S(G(r,"status"))=="Refusé")throw new Exception("Le contrôle a refusé ce modèle : activation bloquée.");if(MessageBox.Show(win,"Activer cette version pour les nouvelles estimations ? Les mesures sources et versions antérieures restent conservées.","Validation du responsable",MessageBoxButton.YesNo)==MessageBoxResult.Yes){Call("model/activate",D("id",G(r,"id")));Reload();Show("Apprentissage");}},250),
          Note("Au moins 10 phases réelles non exceptionnelles sont nécessaires. Entraînement sur les 70 % premières mesures, contrôle sur les suivantes. Les valeurs atypiques sont comptées comme exclues. Double-cliquez une version éligible pour l’activer ou revenir à une version antérieure. Le classeur historique en jours ouvrés n’est jamais utilisé comme des heures-personnes.",false))));
    }
}
