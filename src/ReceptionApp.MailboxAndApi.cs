/*
 * Builds the manager's modal pages for mailbox exchanges, local e-mail notification watches, API
 * tracking connections and tracking-link import. Each page reads a section of the shared state
 * dictionary and lists rows in tables whose double-click handlers open pickers or forms. Submitted
 * values go to named routes through Call, and the code then calls Reload so the next page rebuild
 * sees fresh state. Pickers chain as nested modals, so a sender account is chosen before a
 * dossier, and a tracking link before a watch form. Secret API keys are typed in a separate
 * password window opened after the API parameter form is submitted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

internal partial class ReceptionApp
{
    /// <summary>
    /// The permission check runs before any state is read, so a user without mailbox/review gets an
    /// exception and no window opens.
    /// </summary>
    private void MailboxPage(){if(!Can("mailbox/review"))throw new Exception("Messagerie réservée au responsable.");var mb=G(state,"mailbox");
        var page=V(T("Boîte professionnelle et suivi des échanges",22,Navy,true),Note("IMAP TLS 993, SMTP TLS 465 ou STARTTLS 587. Mot de passe d’application si autorisé par votre administrateur. OAuth Microsoft/Google non intégré. Aucun envoi automatique ; relire, valider, puis confirmer l’envoi. Les réponses restent des informations à vérifier.",false),Note(S(G(G(state,"exploitation"),"status"))+" · Surveillance : "+S(G(G(state,"exploitation"),"monitoring")),true));
        if(Can("mailbox/configure"))page.Children.Add(B("Configurer une boîte",()=>MailboxConfigure(null),false));
        // The row handler exists only when the user may configure mailboxes. Without that right it
        // is null, and the account table is read-only.
        page.Children.Add(Table(new[]{"Adresse","IMAP","SMTP","Active","État"},new[]{"address","imap_host","smtp_host","enabled","status"},A(G(mb,"accounts")).Cast<Dictionary<string,object>>().ToList(),Can("mailbox/configure")?new Action<Dictionary<string,object>>(r=>MailboxConfigure(r)):null,120));
        // The toast joins the result's status text and its skipped text with no separator between
        // them.
        page.Children.Add(H(B("Lire une boîte due",()=>{var result=Call("mailbox/read",D());Reload();Toast(S(G(result,"status"))+S(G(result,"skipped")));},false),B("Préparer demande / relance",MailboxDraft,false)));
        page.Children.Add(T("Propositions de relance depuis les alertes",15,Navy,true));
        // Double-clicking a proposal skips dossier selection: the proposal row itself becomes the
        // dossier in MailboxDraftFor, and only the sender account is still asked for.
        page.Children.Add(Table(new[]{"Dossier","Alertes","Proposition"},new[]{"ref","alerts","reason"},A(G(mb,"proposals")).Cast<Dictionary<string,object>>().ToList(),r=>MailboxDraftFor(r),90));
        page.Children.Add(T("Brouillons — double-cliquer pour consulter et valider",15,Navy,true));
        page.Children.Add(Table(new[]{"Dossier","Boîte","État","Préparé"},new[]{"dossier_ref","address","status","ts"},A(G(mb,"drafts")).Cast<Dictionary<string,object>>().ToList(),MailboxReview,140));
        page.Children.Add(T("Réponses — double-cliquer pour consulter la preuve",15,Navy,true));
        // The message body is fetched again by id through mailbox/message rather than taken from
        // the table row. In the linking form, the dossier field accepts either a reference or an
        // id. The first dossier whose ref or id matches is used, and the field is replaced with
        // that dossier's id before mailbox/link is called. If nothing matches, the form gets an
        // exception and no link is sent.
        page.Children.Add(Table(new[]{"Reçu","Dossier proposé","Classement","Empreinte"},new[]{"ts","dossier_ref","classification","sha256"},A(G(mb,"messages")).Cast<Dictionary<string,object>>().ToList(),r=>{var m=Call("mailbox/message",D("id",G(r,"id")));Modal("Réponse reçue",V(T(S(G(m,"subject")),19,Navy,true),T("Expéditeur déclaré : "+S(G(m,"sender")),13),Note("L’expéditeur n’est pas certifié. Aucune ETA n’est adoptée depuis cette lecture.",false),new TextBox(){Text=S(G(m,"body")),IsReadOnly=true,TextWrapping=TextWrapping.Wrap,Height=260,VerticalScrollBarVisibility=ScrollBarVisibility.Auto},B("Rapprocher à un dossier",()=>{SimpleForm("Rapprochement",new[]{"message_id|Message|"+S(G(m,"id")),"dossier|Dossier destinataire|","justification|Raison du rapprochement|"},p=>{var dossier=Ds.FirstOrDefault(d=>S(G(d,"ref"))==S(p["dossier"])||S(G(d,"id"))==S(p["dossier"]));if(dossier==null)throw new Exception("Dossier introuvable.");p["dossier"]=G(dossier,"id");Call("mailbox/link",p);Reload();Toast("Message rapproché.");},null,"Le dossier confirmé devient prioritaire ; le destinataire d’origine reste visible dans le journal.");},false)),900,580);
        },140));Modal("Messagerie professionnelle",page,1200,850);}
    /// <summary>
    /// For a new account, the SMTP port defaults to 465 and the folder to INBOX. Username and
    /// evidence always start blank, even when editing, and both consent fields start at NON. The
    /// submitted values go to a MailboxConfiguration holding this app and the row being edited,
    /// which is null for a new account.
    /// </summary>
    private void MailboxConfigure(Dictionary<string,object> existing){SimpleForm("Configuration professionnelle autorisée",new[]{"address|Adresse e-mail|"+S(G(existing,"address")),"imap_host|Serveur IMAP TLS 993|"+S(G(existing,"imap_host")),"smtp_host|Serveur SMTP|"+S(G(existing,"smtp_host")),"smtp_port|Port SMTP 465 / 587|"+(existing==null?"465":S(G(existing,"smtp_port"))),"username|Identifiant de connexion|","folder|Dossier IMAP|"+(existing==null?"INBOX":S(G(existing,"folder"))),"evidence|Référence de l’autorisation administrateur|","authorized|Autorisation de cette boîte : OUI / NON|NON","enabled|Activer la lecture et autoriser les envois validés : OUI / NON|NON"},new MailboxConfiguration{app=this,existing=existing}.Configure,null,null);}
    /// <summary>
    /// Two nested pickers: choosing an account opens the dossier table. That second handler
    /// captures both rows and builds the draft request from the account id and the dossier id,
    /// always in relance mode.
    /// </summary>
    private void MailboxDraft(){var accounts=A(G(G(state,"mailbox"),"accounts")).Cast<Dictionary<string,object>>().ToList();Modal("Choisir la boîte expéditrice",Table(new[]{"Adresse","État"},new[]{"address","status"},accounts,a=>Modal("Choisir le dossier",Table(new[]{"Référence","Fournisseur"},new[]{"ref","supplier"},Ds.Cast<Dictionary<string,object>>().ToList(),d=>ComposeDraft(new Dictionary<string,object>{{"dossier",G(d,"id")},{"account",G(a,"id")},{"mode","relance"}}),300),850,460),200),850,400);}
    /// <summary>
    /// Same request as MailboxDraft, but the dossier is fixed by the proposal row, so only the
    /// account picker is shown.
    /// </summary>
    private void MailboxDraftFor(Dictionary<string,object> dossier){var accounts=A(G(G(state,"mailbox"),"accounts")).Cast<Dictionary<string,object>>().ToList();Modal("Choisir la boîte pour "+S(G(dossier,"ref")),Table(new[]{"Adresse","État"},new[]{"address","status"},accounts,a=>ComposeDraft(new Dictionary<string,object>{{"dossier",G(dossier,"id")},{"account",G(a,"id")},{"mode","relance"}}),200),850,400);}
    /// <summary>
    /// The draft is loaded from mailbox/review by id, so the panel shows server-side content and
    /// status, not the table row's copy.
    /// </summary>
    private void MailboxReview(Dictionary<string,object> row){var r=Call("mailbox/review",D("id",G(row,"id")));var panel=V(T(S(G(r,"subject")),20,Navy,true),T("À : "+S(G(r,"recipient")),13),new TextBox(){Text=S(G(r,"body")),IsReadOnly=true,TextWrapping=TextWrapping.Wrap,Height=310,VerticalScrollBarVisibility=ScrollBarVisibility.Auto},Note("État : "+S(G(r,"status"))+". Toute modification exige un nouveau brouillon et une nouvelle validation.",false));
        // Only a draft whose status is exactly "Brouillon" gets an approval button. Each button
        // gets its own DraftApproval instance carrying the reviewed record.
        if(S(G(r,"status"))=="Brouillon")panel.Children.Add(B("Valider ce contenu et ce destinataire",new DraftApproval{r=r,app=this}.Approve,true));
        // Sending is offered only for status "Validé". A draft in any other status gets neither
        // button, so the panel is view-only.
        if(S(G(r,"status"))=="Validé")panel.Children.Add(B("Envoyer le brouillon validé",new DraftApproval{r=r,app=this}.Send,true));
        Modal("Relecture du brouillon professionnel",panel,950,650);}
    /// <summary>
    /// Adding a watch first requires picking an existing tracking link. The link's id is written
    /// into the form values as "tracking" only on submit, just before notifications/configure is
    /// called.
    /// </summary>
    private void NotificationsPage(){var n=G(state,"notifications");var page=V(T("Surveiller les notifications autorisées",22,Navy,true),Note("Ce mode lit un dossier local de fichiers .eml pendant l’ouverture de l’application. Votre messagerie doit y enregistrer les notifications. Aucun compte mail n’est connecté, aucun site n’est interrogé. Les expéditeurs déclarés ne sont pas authentifiés : les ETA extraites restent des propositions à valider.",false),
        B("Ajouter une surveillance",()=>{var links=A(G(G(state,"tracking"),"links")).Cast<Dictionary<string,object>>().ToList();
            // Both consent fields default to NON, so a watch saved without changes is neither
            // authorized nor enabled.
            Modal("Choisir la référence des notifications",V(Note("Double-cliquez la référence de votre expédition autorisée.",false),Table(new[]{"Dossier","Compagnie","Référence"},new[]{"dossier_ref","carrier","reference"},links,r=>SimpleForm("Dossier de notifications",new[]{"folder|Chemin complet du dossier local contenant les .eml|","sender|Adresse expéditrice exacte à filtrer|","destination|Port cible exactement mentionné dans le texte|","start|Début de période AAAA-MM-JJ|","end|Fin de période AAAA-MM-JJ|","authorized|Droit de lire et utiliser ces notifications : OUI / NON|NON","enabled|Activer la lecture périodique : OUI / NON|NON"},p=>{p["tracking"]=G(r,"id");Call("notifications/configure",p);Reload();Toast("Surveillance enregistrée.");},null),240)),950,450);
        },false),
        Table(new[]{"Compagnie","Référence","Active","Port cible","État","Dernier succès"},new[]{"carrier","reference","enabled","destination","status","last_success"},A(G(n,"watches")).Cast<Dictionary<string,object>>().ToList(),r=>{if(MessageBox.Show(win,"Modifier l’activation de cette surveillance locale ?","Notifications",MessageBoxButton.YesNo)==MessageBoxResult.Yes){Call("notifications/toggle",D("id",G(r,"id"),"enabled",!(N(G(r,"enabled"))==1)));Reload();Toast("Activation modifiée.");}},180),
        B("Lire un dossier dû",()=>{var result=Call("notifications/read",D());Reload();Toast(G(result,"skipped")!=null?S(G(result,"skipped")):S(G(result,"status")));},false),
        T("Messages examinés",15,Navy,true),Table(new[]{"État","Motif","Lecture","Empreinte"},new[]{"status","reason","ts","sha256"},A(G(n,"receipts")).Cast<Dictionary<string,object>>().ToList(),null,180),
        Note("Premier format pris en charge : texte brut contenant la référence exacte, le port cible et une seule ligne ETA : AAAA-MM-JJ, avec heure locale facultative. Les autres formats attendent une vérification humaine. Cadence : cinq minutes par dossier ; reprise progressive en cas d’erreur. Les preuves .eml sont conservées dans les documents du profil. Les alertes et recalculs sont disponibles dans Sources et événements.",false));
        // The page is built completely before the modal opens, so it shows state as of this call.
        // After Reload, the page must be reopened to show updates.
        Modal("Notifications e-mail locales",page,1180,850);
    }
    /// <summary>
    /// API activation is toggled by carrier name, not by row id. The request's enabled flag negates
    /// whether the row's enabled value equals 1, so a row at 1 is sent false and any other value is
    /// sent true.
    /// </summary>
    private void ApiPage(){var api=G(state,"api_connectors");var page=V(T("Connexions automatiques officielles",22,Navy,true),Note("Accès aux sites et accès API sont distincts. Saisissez uniquement les paramètres fournis par la compagnie pour son API DCSA. Sans identifiants officiels, aucune collecte ne démarre. Les schémas propres à chaque fournisseur restent à qualifier en recette réelle.",false),
        Table(new[]{"Compagnie","Active","État","Dernier succès","Prochaine tentative","Appels / jour"},new[]{"carrier","enabled","last_status","last_success","next_attempt","calls"},A(G(api,"connections")).Cast<Dictionary<string,object>>().ToList(),r=>{if(MessageBox.Show(win,"Modifier l’activation de "+S(G(r,"carrier"))+" ? Les quotas et temporisations restent appliqués.","Surveillance API",MessageBoxButton.YesNo)==MessageBoxResult.Yes){Call("api/toggle",D("carrier",G(r,"carrier"),"enabled",!(N(G(r,"enabled"))==1)));Reload();Toast("Activation modifiée.");}},230));
        // The button appears only with api/configure rights. The form's handler is ApiCredentials,
        // so these non-secret parameters are collected first and passed on to the secret-entry
        // window, rather than being sent directly. The interval field defaults to 900 and the
        // daily limit to 100.
        if(Can("api/configure"))page.Children.Add(B("Configurer les accès officiels",()=>SimpleForm("Paramètres de l’API autorisée",new[]{"carrier|Compagnie : CMA CGM, Maersk ou MSC|CMA CGM","endpoint|URL HTTPS exacte de la collection /events fournie par la compagnie|","header|En-tête officiel : KeyId, Consumer-Key ou Authorization|KeyId","evidence|Référence de l’accord / habilitation et quotas API|","expires|Expiration du jeton Bearer avec fuseau, si applicable|","interval_seconds|Intervalle par compagnie en secondes, minimum 300|900","daily_limit|Plafond journalier local, dans les droits accordés|100","booking_param|Paramètre booking : carrierBookingReference ou bookingReference|carrierBookingReference","bl_param|Paramètre BL : transportDocumentReference ou transportDocumentID|transportDocumentReference","enabled|Activer après enregistrement : OUI / NON|NON"},ApiCredentials,null,"Aucun abonnement n’est acheté. Les points de connexion doivent provenir de l’accès API officiel. Les produits non DCSA, dont les formats spécifiques, nécessitent un adaptateur distinct."),false));
        // The read toast prefers the result's skipped text when that key is present, and falls
        // back to its status otherwise.
        page.Children.Add(H(B("Choisir une référence à surveiller",ApiWatch,false),B("Lire une référence due",()=>{var result=Call("api/read",D());Reload();Toast(G(result,"skipped")!=null?S(G(result,"skipped")):S(G(result,"status")));},false)));
        // Watches are listed without a row handler, so they cannot be edited from this table.
        page.Children.Add(Table(new[]{"Compagnie","Référence","Port cible","Période début","Période fin","État"},new[]{"carrier","reference","destination","window_start","window_end","last_status"},A(G(api,"watches")).Cast<Dictionary<string,object>>().ToList(),null,170));
        // Describes cadence and quota behaviour that this code does not enforce itself. The page
        // only triggers api/read and displays what state reports.
        page.Children.Add(Note("Les appels suivent la cadence pendant l’ouverture de l’application. Une seule référence due est traitée par actualisation ; les quotas limitent aussi les lectures manuelles. Une réponse vide ou 404 n’exclut pas la compagnie. L’ETA n’est proposée que pour le port cible et la période configurés, jamais acceptée automatiquement. Les jetons Bearer doivent être renouvelés avant expiration.",false));
        Modal("Connexions API compagnies",page,1180,850);
    }
    /// <summary>
    /// The modal variable is declared null first because the save lambda built below captures it.
    /// The lambda reads it only when clicked, which happens after the window has been assigned and
    /// shown.
    /// </summary>
    private void ApiCredentials(Dictionary<string,object> p){Window modal=null;
        // PasswordBox keeps the key and bearer token masked on screen. Both boxes are passed by
        // reference to ApiConnection, which reads them at save time.
        PasswordBox key=new PasswordBox(){Margin=new Thickness(0,8,0,14),Padding=new Thickness(10)},bearer=new PasswordBox(){Margin=new Thickness(0,8,0,14),Padding=new Thickness(10)};
        // Each click builds a new ApiConnection that combines the first form's values with the two
        // password boxes and the owning modal.
        var panel=V(T("Accès protégés — "+S(G(p,"carrier")),22,Navy,true),Note("Les clés sont protégées par Windows pour votre compte et ne sont jamais affichées dans le journal. N’utilisez pas le mot de passe du site. Un changement de compte Windows peut imposer de ressaisir les accès.",false),T("Clé API ou jeton si en-tête Authorization",13,Navy,true),key,T("Jeton Bearer supplémentaire, uniquement si votre produit l’exige",13,Navy,true),bearer,B("Enregistrer les accès",()=>new ApiConnection{modal=modal,key=key,bearer=bearer,app=this,p=p}.Save(),true));
        // Copying win.Resources gives this window the main window's styles. ShowDialog blocks
        // until the window closes, so ApiCredentials returns only after the user saves or cancels.
        modal=new Window(){Title="Identifiants API officiels",Owner=win,Width=820,Height=560,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Brushes.White,Resources=win.Resources};modal.Content=new Border(){Padding=new Thickness(25),Child=panel};modal.ShowDialog();
    }
    /// <summary>
    /// Only links whose carrier string exactly matches one of the three listed names are offered.
    /// The match is case-sensitive, so any other spelling is left out.
    /// </summary>
    private void ApiWatch(){var links=A(G(G(state,"tracking"),"links")).Cast<Dictionary<string,object>>().Where(r=>new[]{"MSC","CMA CGM","Maersk"}.Contains(S(G(r,"carrier")))).ToList();
        // The chosen link's id is added as "link" after the form is submitted. The destination and
        // period fields are sent as typed to api/watch.
        Modal("Référence API à surveiller",V(T("Sélectionner un lien de suivi existant",20,Navy,true),Note("Double-cliquez une référence. Le port cible et la période de l’expédition empêchent d’adopter l’ETA d’une autre escale ou d’un ancien cycle du TC.",false),Table(new[]{"Dossier","Compagnie","Type","Référence"},new[]{"dossier_ref","carrier","kind","reference"},links,r=>SimpleForm("Périmètre du suivi automatique",new[]{"destination|UN/LOCODE du port d’arrivée cible, exemple FRLEH|","window_start|Début de période AAAA-MM-JJ|","window_end|Fin de période AAAA-MM-JJ|","enabled|Activer cette référence : OUI / NON|NON"},p=>{p["link"]=G(r,"id");Call("api/watch",p);Reload();Toast("Référence surveillée. La vérification suit la cadence de prudence.");},null),300)),1050,560);}
    /// <summary>
    /// The reference field is prefilled from the current selection. The carrier defaults to the
    /// first listed name and the kind to TC.
    /// </summary>
    private void TrackingLink(){SimpleForm("Associer TC / BL / booking",new[]{"ref|Dossier maritime existant|"+S(G(Selected(),"ref")),"carrier|Compagnie : MSC, CMA CGM, Maersk, Hapag-Lloyd, ONE|MSC","kind|Type : TC, BL ou BOOKING|TC","reference|Référence de suivi|"},p=>{
        // The dossier is resolved the same way as in mailbox linking, by ref or by id, first match
        // wins. An unknown value throws before any call, and the resolved id is added as "dossier"
        // alongside the typed ref.
        var dossier=Ds.FirstOrDefault(d=>S(G(d,"ref"))==S(p["ref"])||S(G(d,"id"))==S(p["ref"]));if(dossier==null)throw new Exception("Dossier introuvable.");p["dossier"]=G(dossier,"id");
        Call("tracking/link",p);Reload();Toast("Référence associée. Son identifiant est disponible dans le modèle d’export.");},null,null);}
    /// <summary>
    /// The first table writes a one-element JSON array template for the chosen link, with
    /// placeholder values and the current time in round-trip format. It is written as UTF-8 without
    /// a byte order mark, and cancelling the save dialog writes nothing.
    /// </summary>
    private void TrackingImport(){var links=A(G(G(state,"tracking"),"links")).Cast<Dictionary<string,object>>().ToList();
        // The chosen file path is kept by the nested form's lambda, so the import request carries
        // both the form answers and the path. Cancelling the open dialog returns before any form
        // appears.
        Modal("Importer des observations",V(T("Liens de suivi",20,Navy,true),Note("Double-cliquez un lien pour enregistrer un modèle JSON portant son identifiant. Complétez-le avec des événements d’un export que vous avez le droit d’utiliser.",false),Table(new[]{"Dossier","Compagnie","Type","Référence"},new[]{"dossier_ref","carrier","kind","reference"},links,r=>{var sd=new SaveFileDialog(){Filter="Modèle JSON|*.json",FileName="modele-evenement.json"};if(!sd.ShowDialog(win).GetValueOrDefault())return;File.WriteAllText(sd.FileName,Json.Serialize(new[]{D("link",G(r,"id"),"external_id","A-REMPLACER","event_time",DateTimeOffset.Now.ToString("o"),"milestone","OTHER","event_status","ESTIMATED","eta","","note","MODELE A COMPLETER — ne constitue pas un événement réel")}),new UTF8Encoding(false));},220),B("Choisir l’export complété",()=>{var f=new OpenFileDialog(){Filter="Export canonique|*.json;*.csv"};if(!f.ShowDialog(win).GetValueOrDefault())return;
            // The format follows only the file extension: ".csv" (in any case) means csv, and
            // everything else is sent as json. The toast reports events
            // examined against events stored, and the two can differ.
            SimpleForm("Source et droit d’utilisation",new[]{"source|Origine précise et date de l’export|","authorized|Je confirme le droit d’utiliser cet export : OUI|NON","watch|Surveiller cet export local toutes les 5 min : OUI / NON|NON"},p=>{p["path"]=f.FileName;p["format"]=f.FileName.EndsWith(".csv",StringComparison.OrdinalIgnoreCase)?"csv":"json";var imported=Call("tracking/import",p);Reload();Toast(S(G(imported,"events"))+" événements examinés, "+S(G(imported,"imported"))+" enregistrés.");},null);},false)),950,550);}
}
