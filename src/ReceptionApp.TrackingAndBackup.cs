/*
 * Builds the dialogs for maritime tracking, public vessel positions, ETA updates, reception slots,
 * CSV export, backups and historical import. Each handler reads prepared rows from the shared
 * state dictionary, then shows a modal, form or file dialog. It forwards the user's choice as a
 * dictionary to Call under a route name such as "tracking/decision" or "backup/package". After
 * most calls the handlers invoke Reload, and often Show or Toast, so state is re-read before the
 * next view. Backup and restore branch on the profile's encrypted flag, choosing between plain
 * archives and phrase-protected .rc360 archives.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Globalization; using System.IO; using System.Linq; using System.Net; using System.Reflection; using System.Text; using System.Windows; using System.Windows.Controls; using System.Windows.Media; using Microsoft.Win32;
partial class ReceptionApp {
 /// <summary>
 /// Vessel, voyage and port come from the nested "raw" entry, and the other fields come from the
 /// observation itself. Simulation runs through a new TrackingReview holding this window and the
 /// row. Accept, refuse and draft each open their own form.
 /// </summary>
 void TrackingDetail(Dictionary<string,object> r){var raw=G(r,"raw");Modal("Observation maritime",V(T(S(G(r,"carrier"))+" · "+S(G(r,"reference")),20,Navy,true),Row("Jalon / statut",S(G(r,"milestone"))+" / "+S(G(r,"event_status")),null),Row("Heure source",S(G(r,"event_time")),null),Row("Récupération",S(G(r,"retrieved")),null),Row("Source",S(G(r,"source")),null),Row("ETA précédente → observée",S(G(r,"previous_eta"))+" → "+S(G(r,"eta")),null),Row("Navire / voyage / escale",S(G(raw,"vessel"))+" / "+S(G(raw,"voyage"))+" / "+S(G(raw,"port")),null),Note("Conflit : "+S(G(r,"conflict"))+". Révision remplacée : "+S(G(r,"replaced"))+". "+S(G(raw,"note")),false),H(B("Simuler l’impact",new TrackingReview{app=this,r=r}.Simulate,false),B("Accepter l’ETA",()=>TrackingDecision(r,"ACCEPT"),false),B("Refuser",()=>TrackingDecision(r,"REFUSE"),false),B("Préparer une relance",()=>ObservationDraft(r),false))),1050,650);}
 /// <summary>
 /// The form asks only for the recipient. The observation's id is added as "alert_id" before the
 /// request, which ties the draft to the alert being shown.
 /// </summary>
 void ObservationDraft(Dictionary<string,object> r){SimpleForm("Relance sourcée — brouillon uniquement",new[]{"recipient|Destinataire vérifié|"},p=>{p["alert_id"]=S(G(r,"id"));Call("tracking/draft",p);Reload();Toast("Brouillon .eml créé. Vérifiez-le avant envoi.");},null,null);}
 /// <summary>
 /// Form values are copied into the observation row itself, then "choice" is set, and the whole
 /// enriched row is sent. A form key therefore overwrites any field of the same name in r. The
 /// title depends only on choice: any value other than "ACCEPT" is shown as a refusal.
 /// </summary>
 void TrackingDecision(Dictionary<string,object> r,string choice){SimpleForm(choice=="ACCEPT"?"Accepter l’ETA — planning inchangé":"Refuser l’observation",new[]{"reason|Motif et arbitrage des sources|"},p=>{foreach(var pair in p)r[pair.Key]=pair.Value;r["choice"]=choice;Call("tracking/decision",r);Reload();Show("Suivi maritime");Toast("Décision enregistrée.");},null,null);}
 /// <summary>
 /// Double-clicking a row sends only its id for acknowledgement, then reloads so the new alert
 /// state is redrawn.
 /// </summary>
 void TrackingAlerts(){Modal("Alertes maritimes",V(T("Changements à examiner",20,Navy,true),Note("Double-cliquez une alerte pour l’acquitter. Chaque nouvelle observation crée sa propre alerte ; un doublon d’import n’en crée pas."),Table(new[]{"Type","Message","État","Date"},new[]{"category","message","status","ts"},A(G(G(state,"tracking"),"alerts")).Select(r=>(Dictionary<string,object>)r).ToList(),r=>{Call("tracking/acknowledge",D("id",G(r,"id")));Reload();Toast("Alerte acquittée.");},380)),1050,600);}
 /// <summary>
 /// Double-clicking toggles a watch. The request carries enabled = true unless the current value
 /// equals 1, so a row showing 1 is switched off and any other value is switched on.
 /// </summary>
 void TrackingWork(){var tr=G(state,"tracking");Modal("Recalculs et surveillance locale",V(T("Simulations automatiques",20,Navy,true),Note("Les changements ETA alimentent une file persistante de simulations. Jusqu’à cinq calculs sont traités par actualisation. Aucun planning officiel ne change. Ressources manquantes : calcul signalé incomplet."),Table(new[]{"Observation","État","Date"},new[]{"observation","status","ts"},A(G(tr,"jobs")).Select(r=>(Dictionary<string,object>)r).ToList(),null,190),T("Exports locaux surveillés",15,Navy,true),Note("Double-cliquez un fichier pour arrêter ou reprendre. Contrôle pendant l’ouverture du logiciel ; temporisation progressive en cas d’erreur."),Table(new[]{"Fichier","Actif","Prochain contrôle","Échecs","Dernier succès"},new[]{"path","enabled","next_attempt","failures","last_success"},A(G(tr,"watches")).Select(r=>(Dictionary<string,object>)r).ToList(),r=>{Call("tracking/watch",D("path",G(r,"path"),"enabled",N(G(r,"enabled"))!=1));Reload();Toast("Surveillance modifiée.");},190)),1100,700);}
 /// <summary>
 /// Each communication row gets a "review" label from the first review whose "communication"
 /// matches the row's id. No match gives "À relire", a valid review gives "Validé — non envoyé",
 /// and an invalid one gives "Fichier modifié — à régénérer". The label is written into the row
 /// dictionaries before the table is built.
 /// </summary>
 void MailReview(){var rows=A(G(G(state,"maritime"),"communications")).Select(r=>(Dictionary<string,object>)r).ToList();var reviews=A(G(G(state,"tracking"),"reviews"));foreach(var row in rows){var rv=reviews.FirstOrDefault(x=>S(G(x,"communication"))==S(G(row,"id")));row["review"]=rv==null?"À relire":(Convert.ToBoolean(G(rv,"valid"))?"Validé — non envoyé":"Fichier modifié — à régénérer");}
 // Approval needs a Yes in a message box that shows recipient, subject and body. No leaves the
 // draft untouched and sends nothing.
 Modal("Valider un brouillon sans envoi",V(T("Relances préparées",20,Navy,true),Note("Double-cliquez un brouillon pour relire son destinataire et son contenu. La validation porte sur le fichier exact ; toute modification ultérieure l’invalide."),Table(new[]{"Destinataire","Objet","Relecture","État"},new[]{"recipient","subject","review","status"},rows,r=>{if(MessageBox.Show(win,"Destinataire : "+S(G(r,"recipient"))+"\n\n"+S(G(r,"subject"))+"\n\n"+S(G(r,"body"))+"\n\nValider ce brouillon sans l’envoyer ?","Relecture obligatoire",MessageBoxButton.YesNo)==MessageBoxResult.Yes){Call("tracking/mail-review",D("id",G(r,"id"),"approved",true));Reload();Toast("Brouillon validé et empreinte enregistrée. Aucun envoi effectué.");}},340)),1050,600);}
 void AisPage() {
  var ais=G(state,"ais"); var control=G(ais,"control");
  // The read button's toast prefers a "skipped" message when the result has one. Otherwise it
  // shows the received count when "ok" is true, and the error text when it is not. The toggle
  // inverts like the watch table: a current value of 1 sends false and anything else sends true.
  // Its label follows the same value.
  Modal("Positions AIS publiques",V(T("AIS Fintraffic — voies finlandaises",22,Navy,true),Note(S(G(ais,"scope"))),Note(S(G(ais,"attribution"))),Row("Dernier succès",S(G(control,"last_success")),null),Row("Prochaine lecture autorisée",S(G(control,"next_attempt")),null),H(B("Lire l’API publique",()=>{var result=Call("ais/read",D());Reload();Toast(G(result,"skipped")!=null?S(G(result,"skipped")):Convert.ToBoolean(G(result,"ok"))?F(G(result,"count"))+" positions reçues.":S(G(result,"error")));},false),B(N(G(control,"enabled"))==1?"Arrêter la surveillance":"Activer toutes les 15 min",()=>{Call("ais/control",D("enabled",N(G(control,"enabled"))!=1));Reload();},false)),Table(new[]{"MMSI","Longitude","Latitude","Heure source UTC","Collecte UTC"},new[]{"mmsi","longitude","latitude","event_utc","retrieved"},A(G(ais,"positions")).Select(r=>(Dictionary<string,object>)r).ToList(),null,290),Note("Une position de navire ne confirme ni disponibilité du TC, ni documents, ni livraison. Les anciennes positions restent visibles après une panne : contrôlez l’heure source.")),1100,760);
 }
 /// <summary>
 /// Ingest is called first with the chosen path and source. The watch request follows only when the
 /// answer starts with "O" after uppercasing, so "oui", "Oui" or "o" enable it and the default
 /// "NON" does not.
 /// </summary>
 void MaritimeImport(){var dlg=new Microsoft.Win32.OpenFileDialog{Filter="Export maritime local|*.csv;*.json"};if(dlg.ShowDialog(win)==true)SimpleForm("Source de l’export maritime",new[]{"source|Compagnie / port / transitaire, date et origine|","watch|Surveiller ce fichier local toutes les 5 min : OUI / NON|NON"},p=>{Call("maritime/ingest",D("path",dlg.FileName,"source",S(p["source"])));if(S(p["watch"]).ToUpperInvariant().StartsWith("O"))Call("maritime/watch",D("path",dlg.FileName,"enabled",true));Reload();},null,"CSV UTF-8 séparé par ; : ref ; event ; event_date ; eta. Dates AAAA-MM-JJ. La lecture n’écrase pas l’ETA. Surveillance optionnelle uniquement pendant l’ouverture du logiciel, sur fichier local.");}
 /// <summary>
 /// The draft form proposes the reference of the selected dossier. The typed reference is then
 /// matched against the dossier list, and an unknown one throws before the save dialog opens.
 /// Accepting an ETA row needs a Yes confirmation and sends only the update's id.
 /// </summary>
 void MaritimePage(){var ma=G(state,"maritime");var updates=A(G(ma,"updates"));Modal("Écarts ETA et communications",V(T("Suivi maritime sourcé",22,Navy,true),Note("Double-cliquez un écart pour valider l’ETA proposée. Les informations anciennes restent conservées."),B("Préparer une relance",()=>SimpleForm("Brouillon de relance",new[]{"ref|Référence maritime|"+S(G(Selected(),"ref")),"recipient|Adresse du destinataire|"},p=>{var d=Ds.FirstOrDefault(x=>S(G(x,"ref"))==S(p["ref"]));if(d==null)throw new Exception("Dossier introuvable.");var dlg=new SaveFileDialog{Filter="Brouillon e-mail|*.eml",FileName="relance-"+S(G(d,"ref"))+".eml"};if(dlg.ShowDialog(win)==true){p["dossier"]=G(d,"id");p["path"]=dlg.FileName;Call("maritime/draft",p);}},null,null),false),Table(new[]{"Référence","Événement","Date","ETA lue","ETA précédente","État","Source"},new[]{"ref","event","event_date","eta","previous_eta","status","source"},updates.Select(r=>(Dictionary<string,object>)r).ToList(),r=>{if(MessageBox.Show(win,"Valider l’ETA proposée ?","Validation du responsable",MessageBoxButton.YesNo)==MessageBoxResult.Yes){Call("maritime/accept",D("id",G(r,"id")));Reload();Show("Suivi maritime");}},400),Note("Les brouillons .eml sont non envoyés. Vérifiez le destinataire et le contenu dans votre messagerie avant tout envoi.")),1150,760);}
 /// <summary>
 /// When a block matches id, the form is prefilled from it for editing, with its reference found
 /// through the block's "document_id". Otherwise defaults apply: start 7.5 and end 9.5 make a
 /// two-hour slot from 07:30 to 09:30 for four operators on the current plan day. The id goes back
 /// into the request only when editing, so a new slot is saved without one.
 /// </summary>
 void AddBlock(string id=null){var refs=Ds.Select(d=>S(G(d,"ref"))).ToList();var b=Rows("blocks").FirstOrDefault(x=>S(G(x,"id"))==id);Func<string,string,string> v=(k,x)=>b==null?x:S(G(b,k));SimpleForm("Créneau de réception",new[]{"ref|Référence du dossier|"+(b==null?refs.FirstOrDefault()??"":S(G(Ds.FirstOrDefault(d=>S(G(d,"id"))==S(G(b,"document_id"))),"ref"))),"day|Jour AAAA-MM-JJ|"+v("day",planDay.ToString("yyyy-MM-dd")),"phase|Phase : Dépotage, Pointage, Rangement, Préparation|"+v("phase","Dépotage"),"start|Heure de début décimale (7,5 = 07:30)|"+v("start","7.5"),"end|Heure de fin décimale|"+v("end","9.5"),"operators|Nombre d’opérateurs|"+v("operators","4"),"team|Équipe|"+v("team","Équipe A"),"dock|Quai|"+v("dock","Quai 1"),"equipment|Matériels requis séparés par ;|"+v("equipment","")},p=>{var d=Ds.FirstOrDefault(x=>S(G(x,"ref"))==S(p["ref"]));if(d==null)throw new Exception("Dossier introuvable.");p["dossier"]=G(d,"id");if(b!=null)p["id"]=id;Call("schedule/save",p);},null,"Créneau proposé, jamais officiel avant validation. Les conflits d’équipe et de quai sont bloqués.");}
 void Export(){var dlg=new SaveFileDialog{Filter="CSV|*.csv",FileName="arrivages.csv"};if(dlg.ShowDialog(win)==true){Call("export",D("path",dlg.FileName));Reload();Toast("Export CSV enregistré.");}}
 /// <summary>
 /// Chooses the backup and restore path by reading the "encrypted" flag of the profile held in
 /// state.
 /// </summary>
 bool ProtectedProfile{get{return Convert.ToBoolean(G(G(state,"profile"),"encrypted"));}}
 /// <summary>
 /// Builds the phrase dialog shared by encrypted backup and restore. Restore mode leaves out the
 /// confirmation box and the daily checkbox, which is why the window is shorter and daily stays
 /// false. A mismatch between the two phrases throws before perform runs. dialog is declared before
 /// the button so the click handler can close the window created afterwards, and Close is reached
 /// only after perform returns.
 /// </summary>
 void RecoveryPhrase(string title,bool restore,Action<string,bool> perform){var secret=new PasswordBox{Margin=new Thickness(0,10,0,10)};var repeat=new PasswordBox{Margin=new Thickness(0,10,0,10)};var daily=new CheckBox{Content="Créer ensuite une sauvegarde chiffrée quotidienne dans ce dossier (surveillance requise)",IsChecked=false,Margin=new Thickness(0,10,0,10)};Window dialog=null;var sp=V(T(title,22,Navy,true),Note("Phrase de reprise : 20 caractères minimum. Conservez-la dans votre coffre professionnel, séparément du poste et du fichier. Elle ne sera pas affichée dans le journal."),T("Phrase de reprise",13),secret);if(!restore){sp.Children.Add(T("Confirmer la phrase",13));sp.Children.Add(repeat);sp.Children.Add(daily);}sp.Children.Add(B(restore?"Restaurer l’archive":"Créer et vérifier l’archive",()=>{if(!restore&&secret.Password!=repeat.Password)throw new Exception("Les deux phrases de reprise diffèrent.");perform(secret.Password,daily.IsChecked==true);dialog.Close();},true));dialog=new Window{Title=title,Owner=win,Width=760,Height=restore?350:510,WindowStartupLocation=WindowStartupLocation.CenterOwner,Content=new Border{Padding=new Thickness(25),Child=sp},Resources=win.Resources};dialog.ShowDialog();}
 /// <summary>
 /// The default name carries the time to the second, so archives made in different seconds get
 /// distinct names. Cancelling the save dialog returns before any phrase is asked.
 /// </summary>
 void SecureBackup(){var dlg=new SaveFileDialog{Filter="Archive de reprise chiffrée|*.rc360",FileName="RC360-reprise-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".rc360"};if(dlg.ShowDialog(win)!=true)return;RecoveryPhrase("Sauvegarde chiffrée transportable",false,(secret,daily)=>{Call("profile/backup-secure",D("path",dlg.FileName,"phrase",secret,"daily",daily));Reload();Toast("Archive de reprise vérifiée.");});}
 /// <summary>
 /// After the restore call the main window is closed at once, with no Reload.
 /// </summary>
 void SecureRestore(){var dlg=new OpenFileDialog{Filter="Archive de reprise chiffrée|*.rc360"};if(dlg.ShowDialog(win)!=true)return;if(MessageBox.Show(win,"Restaurer cette archive ? Les connexions et validations d’envoi seront désactivées. Une sauvegarde préalable sera conservée.","Reprise chiffrée",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;RecoveryPhrase("Restaurer une archive chiffrée",true,(secret,daily)=>{Call("profile/restore-secure",D("path",dlg.FileName,"phrase",secret,"daily",daily));win.Close();});}
 /// <summary>
 /// Opens a standalone recovery window that replaces win and runs it through
 /// Application.Current.Run. Run blocks until the window closes and can be called only once per
 /// application. RecoveryTool receives the file box and the password box and handles both buttons.
 /// </summary>
 void RecoverOnly(){win=new Window{Title="RC360 — Reprise après perte du profil Windows",Width=820,Height=510,WindowStartupLocation=WindowStartupLocation.CenterScreen,Background=Brushes.White,FontFamily=new FontFamily("Segoe UI")};var file=new TextBox{IsReadOnly=true,Margin=new Thickness(0,12,0,12)};var phrase=new PasswordBox{Margin=new Thickness(0,12,0,12)};var tool=new RecoveryTool{archive=file,phrase=phrase,owner=this};var sp=V(T("Reprendre sur ce poste Windows",24,Navy,true),Note("Fermez RC360 et retirez la surveillance avant de continuer. L’archive est vérifiée dans un profil isolé avant remplacement. Le profil précédent est conservé. Les connexions et envois restent désactivés."),B("Choisir l’archive .rc360",tool.Browse,false),file,T("Phrase de reprise (20 caractères minimum)",13),phrase,B("Vérifier et reprendre",tool.Recover,true));win.Content=new Border{Padding=new Thickness(28),Child=sp};Application.Current.Run(win);}
 /// <summary>
 /// FilterIndex is 1-based. The first filter, the zip package of base and documents, goes to
 /// "backup/package", and the SQLite filter goes to "backup/export".
 /// </summary>
 void Backup(){if(ProtectedProfile){SecureBackup();return;}var dlg=new SaveFileDialog{Filter="Sauvegarde complète (base et documents)|*.zip|Base SQLite seule|*.sqlite",FileName="rc360-"+DateTime.Today.ToString("yyyy-MM-dd")+".zip"};if(dlg.ShowDialog(win)==true){Call(dlg.FilterIndex==1?"backup/package":"backup/export",D("path",dlg.FileName));Reload();Toast("Sauvegarde créée.");}}
 /// <summary>
 /// The route follows the lower-cased extension, so ".ZIP" also restores a package. Every other
 /// file, in practice .sqlite, goes to "restore/path".
 /// </summary>
 void Restore(){if(ProtectedProfile){SecureRestore();return;}var dlg=new OpenFileDialog{Filter="Sauvegarde complète ou SQLite|*.zip;*.sqlite"};if(dlg.ShowDialog(win)==true&&MessageBox.Show(win,"Remplacer la base courante par cette sauvegarde ? Une copie de sécurité sera créée.","Restauration",MessageBoxButton.YesNo)==MessageBoxResult.Yes){Call(Path.GetExtension(dlg.FileName).ToLowerInvariant()==".zip"?"restore/package":"restore/path",D("path",dlg.FileName));Reload();Show("Accueil");}}
 void ImportHistory(){var dlg=new OpenFileDialog{Filter="Excel XLSX|*.xlsx",Title="Importer le classeur historique Reflex"};
  // When a fixed workbook location exists, the dialog opens on it with that file preselected.
  if(File.Exists(@"F:\BDD RECEPTION reflex.xlsx")){dlg.InitialDirectory=@"F:\";dlg.FileName="BDD RECEPTION reflex.xlsx";}
  if(dlg.ShowDialog(win)!=true)return;
  // Analysis runs before anything is imported. Its counts, sheets, formula errors and anomalies
  // feed the preview.
  var a=Call("historical/analyze",D("path",dlg.FileName));
  var sp=V(T("Prévisualisation de l’import historique",22,Navy,true),Gap(12),T(Path.GetFileName(dlg.FileName),15,Teal,true),
    Row("Réceptions sources",F(G(a,"records")),null),Row("Feuilles conservées",F(A(G(a,"sheets")).Count),null),Row("Lignes à vérifier",F(G(a,"anomaly_rows")),null),Row("Erreurs de formule conservées",F(A(G(a,"formula_errors")).Count),null),
    Note(S(G(a,"rule"))),Note("Les anomalies restent dans l’historique, sans correction automatique. Aucun dossier actuel, planning ou montant financier fictif n’est créé.",true));
  // Only the first 30 anomalies are listed, each one's issues joined with " ; ". The "Lignes à
  // vérifier" figure above comes from anomaly_rows instead.
  var rows=A(G(a,"anomalies")).Take(30).Select(x=>D("row",G(x,"row"),"ref",G(x,"ref"),"issues",string.Join(" ; ",A(G(x,"issues")).Select(S)))).ToList();
  sp.Children.Add(Table(new[]{"Ligne","Référence","Anomalies"},new[]{"row","ref","issues"},rows,null,240));
  // The import is sent only when this button is clicked. modal is assigned later, before
  // ShowDialog, so the closure can still close it. Closing the preview any other way leaves the
  // workbook unimported.
  Window modal=null;sp.Children.Add(B("Valider l’import avec conservation des anomalies",()=>{Call("historical/import",D("path",dlg.FileName));modal.Close();Reload();Show("Arrivages");Toast("Import historique validé.");},true));
  // The ScrollViewer keeps the long preview reachable within the 800-pixel window height.
  modal=new Window{Title="Import historique — contrôle avant validation",Owner=win,Width=940,Height=800,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Brushes.White,Resources=win.Resources,Content=new ScrollViewer{Content=new Border{Padding=new Thickness(25),Child=sp}}};
  modal.ShowDialog();}
}
