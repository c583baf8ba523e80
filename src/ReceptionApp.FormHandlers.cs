/*
 * Holds small WPF handler objects for the reception app. Each one captures what it needs in
 * fields, such as the app, a record dictionary or form controls, and exposes a method used as a
 * predicate, an event handler or a form callback. Most submit paths work the same way: they gather
 * values into a dictionary, copy ids from the captured record into it, pass it to app.Call with a
 * route string, then call Reload and either Show or Toast. Predicates compare values as strings
 * through S(G(...)). Passwords typed into password boxes are put into the dictionary only for the
 * duration of the call and are removed in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

internal partial class ReceptionApp {
 private sealed partial class TariffAssessment {
  /// <summary>
  /// Looks up the dossier in app.Ds whose ref equals the form's ref, comparing the values as
  /// strings. If several dossiers share a ref, the first one wins. If none matches, an exception is
  /// thrown and nothing is sent.
  /// </summary>
  public void Assess(Dictionary<string, object> p) {
   object d=app.Ds.FirstOrDefault(x=>S(G(x,"ref"))==S(G(p,"ref")));
   if(d==null) throw new Exception("Dossier introuvable.");
   // The dossier id and the grid's tariff id overwrite any "dossier" or "tariff" keys the form may
   // already hold before the assessment call.
   p["dossier"]=G(d,"id"); p["tariff"]=G(grid,"id"); app.Call("tariff/assess",p);
  }
 }
 private sealed class AnalysisView {
  public string year;
  public ComboBox yearSelect;
  public DateTime weekStart;
  public ReceptionApp app;
  /// <summary>
  /// Stores the selected item as a string in app.analysisYear and re-renders the whole Analyses
  /// page instead of filtering in place.
  /// </summary>
  public void YearChanged(object o, SelectionChangedEventArgs e){app.analysisYear=S(yearSelect.SelectedItem);app.Show("Analyses");}
  /// <summary>
  /// Matches by prefix on the unload value. For example, year "2024" accepts "2024-03-15" but
  /// rejects "2023-12-31".
  /// </summary>
  public bool InYear(object r)=>S(G(r,"unload")).StartsWith(year);
  /// <summary>
  /// Offsets by whole weeks, so i=2 with weekStart on 6 January gives "20/01". The '/' in the
  /// format is the current culture's date separator.
  /// </summary>
  public string WeekLabel(int i)=>weekStart.AddDays(i*7).ToString("dd/MM");
 }
 private sealed class AnalysisModeOption {
  public AnalysisView view;
  public string mode;
  /// <summary>
  /// Writes the mode onto the app, then re-renders Analyses so that every panel picks it up.
  /// </summary>
  public void Choose(){view.app.analysisMode=mode;view.app.Show("Analyses");}
 }
 private sealed class YearEntryFilter {
  public int year;
  /// <summary>
  /// Uses the year as a period prefix, so 2025 accepts "2025-06". It drops only kind "Budget", so
  /// every other kind is kept, including an empty one.
  /// </summary>
  public bool IsYearEntry(object x)=>S(G(x,"period")).StartsWith(year.ToString())&&S(G(x,"kind"))!="Budget";
 }
 private sealed class ProjectionHelp {
  public object projection;
  public ReceptionApp app;
  /// <summary>
  /// Shows a prompt text until a projection exists, and after that the projection's hypothesis
  /// field. The dialog is sized 670×280.
  /// </summary>
  public void ShowHypotheses()=>app.Modal("Hypothèses de projection",app.Note(projection==null?"Saisissez vos montants réalisés et prévisionnels pour calculer une projection.":S(G(projection,"hypothesis")),false),670,280);
 }
 private sealed class YearScope {
  public int year;
 }
 private sealed class CategoryYearFilter {
  public YearScope scope;
  public ProjectionHelp projectionHelp;
  public string category;
  /// <summary>
  /// Requires all three conditions: the year prefix on period, an exact category, and kind
  /// "Réalisé".
  /// </summary>
  public bool IsRealized(object r)=>S(G(r,"period")).StartsWith(scope.year.ToString())&&S(G(r,"category"))==category&&S(G(r,"kind"))=="Réalisé";
  /// <summary>
  /// Same test shifted one year back. With scope.year 2025, the prefix becomes "2024".
  /// </summary>
  public bool IsPreviousRealized(object r)=>S(G(r,"period")).StartsWith((scope.year-1).ToString())&&S(G(r,"category"))==category&&S(G(r,"kind"))=="Réalisé";
 }
 private sealed class DossierDetailFilter {
  public ReceptionApp app;
  public string dossier;
  /// <summary>
  /// A null dossier turns the filter off. Otherwise the match is by substring in detail, so "D12"
  /// also matches a detail containing "D123".
  /// </summary>
  public bool Matches(object r)=>dossier==null||S(G(r,"detail")).Contains(dossier);
 }
 private sealed class ModeFilter {
  public ReceptionApp app;
  public string mode;
  public bool HasMode(object d)=>S(G(d,"mode"))==mode;
 }
 private sealed class IdMatch {
  public Dictionary<string, object> r;
  /// <summary>
  /// The ids are compared through S on both sides, so the two values match only if their string
  /// forms are equal.
  /// </summary>
  public bool SameId(object x)=>S(G(x,"id"))==S(G(r,"id"));
 }
 private sealed class SettingsSave {
  public Dictionary<string, TextBox> values;
  public Dictionary<string, TextBox> advanced;
  public ReceptionApp app;
  /// <summary>
  /// Each save posts only its own group of text boxes. The reload and re-render then show the
  /// values as the app reloads them, not as they were typed.
  /// </summary>
  public void SaveSettings(){app.Call("settings",app.Values(values));app.Reload();app.Show("Paramètres");}
  public void SaveAdvanced(){app.Call("settings/advanced",app.Values(advanced));app.Reload();app.Show("Paramètres");}
 }
 private sealed class SimpleFormSubmit {
  public Dictionary<string, TextBox> fields;
  public Window modal;
  public ReceptionApp app;
  public Action<Dictionary<string, object>> submit;
  public Dictionary<string, object> fixedValues;
  /// <summary>
  /// If submit throws, the modal stays open and no reload happens, so the user can correct the form
  /// and retry.
  /// </summary>
  public void Submit(){
   Dictionary<string, object> values=app.Values(fields);
   // Fixed values are applied after the field values, so they override any field that has the same
   // key.
   if(fixedValues!=null) foreach(KeyValuePair<string, object> kv in fixedValues) values[kv.Key]=kv.Value;
   submit(values);
   if(modal!=null) modal.Close();
   // Re-renders whichever page is current, so the same form class works from any page.
   app.Reload();app.Show(app.current);
  }
 }
 private sealed class DossierSave {
  public Dictionary<string, TextBox> fields;
  public Window modal;
  public CheckBox available;
  public ReceptionApp app;
  public object d;
  public void Save(){
   Dictionary<string, object> values=app.Values(fields);
   // IsChecked is a nullable bool; an indeterminate checkbox is sent as false.
   values["available"]=available.IsChecked==true;
   // An id is sent only when an existing dossier was passed in; with d null, the values go out
   // without one.
   if(d!=null) values["id"]=G(d,"id");
   app.Call("dossier",values);modal.Close();app.Reload();app.Show("Arrivages");
  }
 }
 private sealed class DossierSessions {
  public ReceptionApp app;
  public object d;
  /// <summary>
  /// Counts a session only if it belongs to this dossier and its status is exactly "Actif".
  /// </summary>
  public bool IsActiveSession(object r)=>S(G(r,"dossier"))==S(G(d,"id"))&&S(G(r,"status"))=="Actif";
  public void NewSession()=>app.SessionForm(d,null);
  /// <summary>
  /// The dossier id is passed as a fixed value, so it is merged after the form fields and cannot be
  /// changed by typing. In each spec string, the third '|' part holds the prefilled value, here
  /// "Dépotage".
  /// </summary>
  public void FinishPhase()=>app.SimpleForm("Clôturer la phase complète",new string[]{"phase|Phase : Dépotage, Pointage, Rangement|Dépotage"},v=>app.Call("phase/finish",v),D("dossier",G(d,"id")),null);
  public void EditSession(Dictionary<string, object> r)=>app.SessionForm(d,r);
 }
 private sealed class DossierOfRow {
  public object r;
  /// <summary>
  /// Compares in the opposite direction from the other matchers: the candidate's id against the
  /// row's dossier field.
  /// </summary>
  public bool MatchesDossier(object d)=>S(G(d,"id"))==S(G(r,"dossier"));
 }
 private sealed class RefMatch {
  public Dictionary<string, object> p;
  /// <summary>
  /// Matches on ref as strings; IdMatch does the same on id.
  /// </summary>
  public bool SameRef(object x)=>S(G(x,"ref"))==S(G(p,"ref"));
 }
 private sealed class ProgramApply {
  public object pr;
  public ReceptionApp app;
  /// <summary>
  /// Applies the program, then reloads and switches to Planning so the proposed slots are visible;
  /// the toast states that manager validation is still needed.
  /// </summary>
  public void Apply(){app.Call("optimizer/apply",D("program",pr));app.Reload();app.Show("Planning");app.Toast("Créneaux proposés ; validation du responsable encore requise.");}
 }
 private sealed class RefLookup {
  public Dictionary<string, object> p;
  public bool SameRef(object x)=>S(G(x,"ref"))==S(G(p,"ref"));
 }
 private sealed class CarrierSearchActions {
  public ReceptionApp app;
  public Dictionary<string, object> search;
  public bool BelongsToSearch(Dictionary<string, object> r)=>S(G(r,"search"))==S(G(search,"id"));
  /// <summary>
  /// Prefills both dates from the search's current window, so submitting without edits sends the
  /// existing values back.
  /// </summary>
  public void EditPeriod()=>app.SimpleForm("Période de l’expédition",new string[]{"window_start|Début AAAA-MM-JJ|"+S(G(search,"window_start")),"window_end|Fin AAAA-MM-JJ|"+S(G(search,"window_end"))},SavePeriod,null,null);
  /// <summary>
  /// The allowed carriers and outcomes appear only in the label text. The values themselves are
  /// free text, which SaveFinding partly normalizes.
  /// </summary>
  public void AddFinding()=>app.SimpleForm("Constat issu d’un suivi officiel",new string[]{"carrier|Compagnie : MSC, CMA CGM, Maersk, Hapag-Lloyd, ONE|","outcome|Résultat : Trouvé, Introuvable, Accès bloqué, Ambigu|","event_date|Date de l’événement AAAA-MM-JJ, si connue|","voyage|Voyage, BL ou booking corroborant, si connu|","source|URL HTTPS officielle sans paramètres privés|","proof|Emplacement de preuve ou référence documentaire|","note|Commentaire et limites|"},SaveFinding,null,null);
  public void ShowFees()=>app.CarrierFees(search);
  public void SavePeriod(Dictionary<string, object> p){
   // The search id is added after the form values, so it overrides any "id" key. The toast asks
   // the user to reopen the search because no view is re-rendered here.
   p["id"]=G(search,"id");app.Call("carrier/scope",p);app.Reload();app.Toast("Période enregistrée ; rouvrir la recherche.");
  }
  public void SaveFinding(Dictionary<string, object> p){
   string outcome=S(G(p,"outcome"));
   // Maps the four French labels to codes by exact, case-sensitive match; "Accès bloqué" becomes
   // "BLOCKED". Any other text, including a miscased label, is passed on unchanged.
   p["outcome"]=outcome=="Trouvé"?"FOUND":outcome=="Introuvable"?"NOT_FOUND":outcome=="Accès bloqué"?"BLOCKED":outcome=="Ambigu"?"AMBIGUOUS":outcome;
   p["search"]=G(search,"id");
   app.Call("carrier/finding",p);app.Reload();app.Toast("Constat conservé. Une absence de résultat ne désigne pas une autre compagnie.");
  }
 }
 private sealed class CarrierConfirmation {
  public Dictionary<string, object> r;
  public ReceptionApp app;
  public void Confirm(Dictionary<string, object> p){
   // Ties the confirmation to the captured row's id, overriding any "id" that came from the form.
   p["id"]=G(r,"id");app.Call("carrier/confirm",p);app.Reload();app.Toast("Compagnie confirmée pour la période. Tarifs et terminal à qualifier séparément.");
  }
 }
 private sealed class CarrierFeeEstimate {
  public ReceptionApp app;
  public Dictionary<string, object> search;
  public void ChooseTariff(Dictionary<string, object> r){
   // The tariff row's company, terminal and container type, along with the search id, travel as
   // fixed values, so Estimate receives them merged with the three dates the user typed.
   app.SimpleForm("Dates et conditions contractuelles",new string[]{"start|Date déclenchante contractuelle AAAA-MM-JJ|","end|Date de fin de calcul AAAA-MM-JJ|","source|Preuve des dates, franchise et applicabilité du contrat|"},Estimate,D("search",G(search,"id"),"tariff",G(r,"id"),"company",G(r,"company"),"terminal",G(r,"terminal"),"container_type",G(r,"container_type")),null);
  }
  private void Estimate(Dictionary<string, object> p){
   // The route returns the fee object that is displayed below. Reload runs first, and then the
   // result is shown in a 900×500 modal.
   object fee=app.Call("carrier/fees",p);
   app.Reload();
   app.Modal("Estimation des frais",app.V(app.T(Eur(G(fee,"amount")),24,Navy,true),app.Row("Catégorie",S(G(fee,"category")),null),app.Row("Facturant / terminal",S(G(fee,"charged_by"))+" / "+S(G(fee,"terminal")),null),app.Row("Jours facturables",S(G(fee,"charge_days")),null),app.Note(S(G(fee,"status")),false),app.Note(S(G(fee,"rule")),false),app.Note(S(G(fee,"limitation")),false)),900,500);
  }
 }
 private sealed class MailboxMatch {
  public Dictionary<string, object> r;
  public ReceptionApp app;
  public void ChooseDossier(){
   // Lists every dossier in app.Ds with Match as the row callback. Each entry is cast to a
   // dictionary, so a non-dictionary entry throws before the modal opens.
   app.Modal("Choisir le dossier de cette réponse",app.Table(new string[]{"Référence","Fournisseur"},new string[]{"ref","supplier"},app.Ds.Select(d=>(Dictionary<string, object>)d).ToList(),Match,250),850,400);
  }
  public void Match(Dictionary<string, object> d){
   // Only an explicit Yes records the match, and it is sent with confirmed set to true. No leaves
   // everything unchanged.
   if(MessageBox.Show(app.win,"Confirmer le rapprochement avec "+S(G(d,"ref"))+" ?","Rapprochement",MessageBoxButton.YesNo)==MessageBoxResult.Yes){
    app.Call("mailbox/match",D("id",G(r,"id"),"dossier",G(d,"id"),"confirmed",true));
    app.Reload();app.Toast("Rapprochement journalisé.");
   }
  }
 }
 private sealed class MailboxConfiguration {
  public ReceptionApp app;
  public Dictionary<string, object> existing;
  public void Configure(Dictionary<string, object> p){
   if(existing!=null) p["id"]=G(existing,"id");
   // "oui" in any case becomes true; any other text, or a missing value, becomes false.
   p["authorized"]=S(G(p,"authorized")).ToUpperInvariant()=="OUI";
   p["enabled"]=S(G(p,"enabled")).ToUpperInvariant()=="OUI";
   PasswordBox secret=new PasswordBox{Margin=new Thickness(0,12,0,12)};
   // The variable is declared before the delegate so the delegate captures it; by the time the
   // button can be clicked, ShowDialog has run and dialog is set.
   Window dialog=null;
   StackPanel panel=app.V(app.T("Secret de la boîte",21,Navy,true),app.Note("Secret protégé pour votre compte Windows. Laisser vide conserve le secret d’une configuration inchangée. Ne pas utiliser de compte dont l’organisation interdit IMAP/SMTP par mot de passe.",false),secret,app.B("Enregistrer",new Action(delegate {
    try{
     // The password enters p only inside this try, and the finally block removes it and clears the
     // box even when the call throws. On failure the dialog stays open, and a retry reuses the
     // same p.
     p["password"]=secret.Password;
     app.Call("mailbox/configure",p);
     dialog.Close();
     app.Reload();
     app.Toast("Boîte enregistrée ; recette réelle encore requise.");
    }finally{
     p.Remove("password");
     secret.Clear();
    }
   }),true));
   // Borrows the main window's resources so the dialog uses the same styles, and is centered on
   // that window as its owner.
   dialog=new Window{Title="Secret professionnel",Owner=app.win,Width=650,Height=330,WindowStartupLocation=WindowStartupLocation.CenterOwner,Content=new Border{Padding=new Thickness(24),Child=panel},Resources=app.win.Resources};
   // Blocks until the dialog closes; Configure returns only afterwards.
   dialog.ShowDialog();
  }
 }
 private sealed class MailboxDraftForm {
  public Dictionary<string, object> account;
  public ReceptionApp app;
  public void Prepare(Dictionary<string, object> d){
   // Purpose defaults to "Demande". The callback adds the account and the dossier, creates the
   // draft and opens its review by the returned id.
   app.SimpleForm("Préparer un brouillon",new string[]{"recipient|Destinataire professionnel vérifié|","purpose|Demande / Relance|Demande","note|Complément à inclure|"},delegate(Dictionary<string, object> p) {
    p["account"]=G(account,"id");p["dossier"]=G(d,"id");
    object draft=app.Call("mailbox/draft",p);
    app.Reload();app.MailboxReview(D("id",G(draft,"id")));
   },null,null);
  }
 }
 private sealed class AlertReminder {
  public ReceptionApp app;
  public Dictionary<string, object> dossier;
  public void Prepare(Dictionary<string, object> account){
   // Same flow as MailboxDraftForm, but the dossier comes from the field and the account arrives
   // as the parameter, and purpose defaults to "Relance".
   app.SimpleForm("Relance proposée depuis les alertes",new string[]{"recipient|Destinataire professionnel vérifié|","purpose|Demande / Relance|Relance","note|Complément à inclure|"},delegate(Dictionary<string, object> p) {
    p["account"]=G(account,"id");p["dossier"]=G(dossier,"id");
    object draft=app.Call("mailbox/draft",p);
    app.Reload();app.MailboxReview(D("id",G(draft,"id")));
   },null,null);
  }
 }
 private sealed class DraftApproval {
  public object r;
  public ReceptionApp app;
  public void Approve(){
   if(MessageBox.Show(app.win,"Valider le contenu affiché et son destinataire ? Aucun envoi à cette étape.","Validation responsable",MessageBoxButton.YesNo)!=MessageBoxResult.Yes) return;
   // Sends the sha256 held by the displayed record together with the id, so the approval refers to
   // that exact content. Sending remains a separate step.
   app.Call("mailbox/approve",D("id",G(r,"id"),"sha256",G(r,"sha256"),"approved",true));
   app.Reload();app.Toast("Validation enregistrée. Rouvrez le brouillon pour confirmer l’envoi.");
  }
  public void Send(){
   if(MessageBox.Show(app.win,"Envoyer maintenant à "+S(G(r,"recipient"))+" ?","Envoi professionnel",MessageBoxButton.YesNo)!=MessageBoxResult.Yes) return;
   // Also carries the record's sha256, and shows the status returned by the call as the toast
   // text.
   object result=app.Call("mailbox/send",D("id",G(r,"id"),"sha256",G(r,"sha256"),"confirmed",true));
   app.Reload();app.Toast(S(G(result,"status")));
  }
 }
 private sealed class NotificationSetup {
  public Dictionary<string, object> r;
  public ReceptionApp app;
  public void Configure(Dictionary<string, object> p){
   // Links the settings to the captured record. Both flags use the same "OUI" test as the mailbox
   // setup.
   p["link"]=G(r,"id");
   p["authorized"]=S(G(p,"authorized")).ToUpperInvariant()=="OUI";
   p["enabled"]=S(G(p,"enabled")).ToUpperInvariant()=="OUI";
   app.Call("notifications/configure",p);app.Reload();app.Toast("Surveillance enregistrée. Vérifiez les messages non reconnus dans le journal.");
  }
 }
 private sealed class ApiConnection {
  public Window modal;
  public PasswordBox key;
  public PasswordBox bearer;
  public ReceptionApp app;
  public Dictionary<string, object> p;
  public void Save(){
   p["secret"]=key.Password;
   p["bearer"]=bearer.Password;
   // Forced to true here whatever the form holds; there is no refusal path in this handler.
   p["authorized"]=true;
   // Converted on the first click only, so that a retry after a refusal keeps the choice.
   p["enabled"]=G(p,"enabled") is bool enabled?enabled:S(G(p,"enabled")).ToUpperInvariant()=="OUI";
   // Close runs only after a successful call, so a refused call leaves the modal open for a retry.
   // The finally block wipes both boxes and both keys either way.
   try{
    app.Call("api/configure",p);
    modal.Close();
    app.Reload();
    app.Toast("Connexion configurée. Recette réelle requise avant de la déclarer opérationnelle.");
   }finally{
    key.Clear();bearer.Clear();p.Remove("secret");p.Remove("bearer");
   }
  }
 }
 private sealed class ApiWatchScope {
  public Dictionary<string, object> r;
  public ReceptionApp app;
  public void Save(Dictionary<string, object> p){
   p["link"]=G(r,"id");
   // Only enabled is converted here; every other value is passed as entered.
   p["enabled"]=S(G(p,"enabled")).ToUpperInvariant()=="OUI";
   app.Call("api/watch",p);app.Reload();app.Toast("Périmètre enregistré ; nécessite une connexion API active et autorisée.");
  }
 }
 private sealed class RefFinder {
  public Dictionary<string, object> p;
  public bool SameRef(object x)=>S(G(x,"ref"))==S(G(p,"ref"));
 }
 private sealed class TrackingImportFile {
  public OpenFileDialog file;
  public ReceptionApp app;
  public void Import(Dictionary<string, object> p){
   // Uses the file already chosen in the captured dialog; both flags follow the "OUI" rule.
   p["path"]=file.FileName;
   p["authorized"]=S(G(p,"authorized")).ToUpperInvariant()=="OUI";
   p["watch"]=S(G(p,"watch")).ToUpperInvariant()=="OUI";
   object result=app.Call("tracking/import",p);
   // The count returned by the import is formatted with F and shown in the toast.
   app.Reload();app.Toast(F(G(result,"count"))+" nouvelles observations. Consultez Sources et événements.");
  }
 }
 private sealed class TrackingReview {
  public ReceptionApp app;
  public Dictionary<string, object> r;
  public void Simulate(){
   // Asks for a preview dated today in yyyy-MM-dd form. The reload happens before the modal so the
   // rest of the app reflects any change.
   object preview=app.Call("tracking/preview",D("id",G(r,"id"),"day",DateTime.Today.ToString("yyyy-MM-dd")));
   app.Reload();
   object programs=G(preview,"programs");
   object forecast=G(preview,"forecast");
   app.Modal("Simulation ETA",app.V(
    app.T("Proposition — planning officiel inchangé",20,Navy,true),
    app.Row("ETA acceptée → observée",S(G(preview,"accepted_eta"))+" → "+S(G(preview,"observed_eta")),null),
    app.Row("Stratégie proposée",S(G(programs,"recommendation")),null),
    app.Row("Charge restante h·p",S(G(forecast,"remaining")),null),
    app.Note(string.Join("\n",A(G(preview,"warnings")).Select(w=>S(w))),false),
    app.Note(S(G(preview,"financial_limit")),false),
    app.Table(new string[]{"Programme","Dossiers terminés","Valorisation permanente","Coût RH ajouté","Exposition indicative"},new string[]{"strategy","completed","permanent_valuation","additional_labor_cost","remaining_fee_exposure"},A(G(programs,"programs")).Select(x=>{
     // Each program entry is cast to a dictionary. Its completed list is joined with ", ", so
     // ["D1","D2"] shows as "D1, D2", and the money fields go through Eur.
     Dictionary<string, object> d=(Dictionary<string, object>)x;
     return D("strategy",G(d,"strategy"),"completed",string.Join(", ",A(G(d,"completed")).Select(c=>S(c))),"permanent_valuation",Eur(G(d,"permanent_valuation")),"additional_labor_cost",Eur(G(d,"additional_labor_cost")),"remaining_fee_exposure",Eur(G(d,"remaining_fee_exposure")));
    }).ToList(),null,220)),1000,650);
  }
  /// <summary>
  /// Accept and Reject differ only in the decision code passed to TrackingDecision.
  /// </summary>
  public void Accept()=>app.TrackingDecision(r,"ACCEPT");
  public void Reject()=>app.TrackingDecision(r,"REJECT");
  public void Draft()=>app.ObservationDraft(r);
 }
 private sealed class ObservationDraftExport {
  public ReceptionApp app;
  public Dictionary<string, object> r;
  public void Export(Dictionary<string, object> p){
   SaveFileDialog dialog=new SaveFileDialog{Filter="Brouillon e-mail|*.eml",FileName="relance-maritime.eml"};
   // ShowDialog returns a nullable bool, and only true continues; on cancel nothing is added to p
   // and nothing is called.
   if(dialog.ShowDialog(app.win)!=true) return;
   p["path"]=dialog.FileName;
   // The dossier comes from the observation row rather than from the form, and the row's id is
   // sent as the observation.
   p["dossier"]=G(r,"dossier");
   p["observation"]=G(r,"id");
   app.Call("maritime/draft",p);
   app.Reload();app.Toast("Brouillon sourcé préparé. Relisez-le dans Valider un brouillon ; aucun envoi effectué.");
  }
 }
 private sealed partial class TrackingChoice {
  public ReceptionApp app;
  public Dictionary<string, object> r;
  public string choice;
 }
}
