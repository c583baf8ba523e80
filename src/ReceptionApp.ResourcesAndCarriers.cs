/*
 * Builds the modal screens for declaring site resources and dossier constraints, comparing and
 * proposing day programmes, projecting load, costing reinforcement scenarios, exporting period
 * reports, toggling file watches, and identifying carriers and their arrival fees. Displayed lists
 * come either from the shared state field or from the result of Call, and every change or
 * computation goes through Call with an endpoint name such as resource/save, plan/apply or
 * carrier/fees. Forms are gathered with SimpleForm, and the callbacks turn OUI/NON answers into
 * booleans and resolve dossier refs against Ds before calling. The carrier screens chain:
 * CarrierPage lists the searches, CarrierDetail records and confirms findings for one search, and
 * CarrierFees estimates its fees against validated tariff grids.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;

internal partial class ReceptionApp
{
    /// <summary>
    /// Both buttons post to the same resource/save endpoint. The constraints form is told apart by
    /// kind "Dossier" plus a dossier id, while the resource form sends the kind the user typed.
    /// </summary>
    private void ResourcePage()
    {
        // Each element is later cast to Dictionary<string, object>, so any row of another type
        // makes the cast throw an InvalidCastException.
        var res = A(G(G(state, "resources"), "items"));
        // The validated and documents_ready answers become true only when the text upper-cased
        // equals "OUI". For example, "oui" gives true, but "Oui " with a trailing space gives
        // false because nothing is trimmed. The constraints form takes the first dossier in Ds
        // whose ref matches and throws "Dossier introuvable." before calling when none does. The
        // decimal hour defaults read 7.5 as 7:30, and "12-13" as a break from noon to 13:00.
        Modal("Ressources et contraintes", V(
            T("Moyens réellement disponibles", 22, Navy, true),
            Note("Déclarez les ressources du site et confirmez les documents de chaque dossier. Le moteur ne suppose pas qu’une équipe, un quai ou un matériel existe.", false),
            H(B("+ Ressource", () => SimpleForm("Déclarer ou modifier une ressource", new[] { "name|Nom unique|", "kind|Type : Équipe, Quai, Matériel|Équipe", "capacity|Effectif de l’équipe (1 pour quai / matériel)|1", "phases|Phases autorisées séparées par ;|Dépotage;Pointage;Rangement", "skills|Compétences et habilitations séparées par ;|", "weekdays|Jours : 0 lundi à 6 dimanche, séparés par ;|0;1;2;3;4", "start|Heure de début décimale|7.5", "end|Heure de fin décimale|17", "breaks|Pauses décimales, ex. 12-13 ; 15-15.25|12-13", "validated|Validé par le responsable : OUI / NON|NON" }, p => { p["validated"] = S(G(p, "validated")).ToUpperInvariant()=="OUI"; Call("resource/save", p); }), false),
            B("Contraintes d’un dossier", () => SimpleForm("Documents, compétences et matériels", new[] { "ref|Référence dossier|" + S(G(Selected(), "ref")), "documents_ready|Documents complets : OUI / NON|NON", "skills|Compétences requises séparées par ;|", "equipment|Noms exacts des matériels séparés par ;|", "source|Source et vérification|" }, p => { var d = Ds.FirstOrDefault(x => S(G(x, "ref")) == S(G(p, "ref"))); if (d == null) throw new Exception("Dossier introuvable."); p["dossier"] = G(d, "id"); p["kind"] = "Dossier"; p["documents_ready"] = S(G(p, "documents_ready")).ToUpperInvariant()=="OUI"; Call("resource/save", p); }), false)),
            Table(new[] { "Nom", "Type", "Capacité", "Phases", "Validé" }, new[] { "name", "kind", "capacity", "phases", "validated" }, res.Select(r => (Dictionary<string, object>)r).ToList(), null, 350)), 1050, 720);
    }
    /// <summary>
    /// Asks the server for the day's candidate programmes and shows one card per programme, each
    /// able to send its own proposal.
    /// </summary>
    private void ComparePrograms()
    {
        // planDay is sent as yyyy-MM-dd, the same format plan/apply receives later, so both calls
        // refer to the same day.
        var raw = Call("optimizer/compare", D("day", planDay.ToString("yyyy-MM-dd")));
        // The recommendation and reason shown above the cards come from the same response as the
        // programmes. They therefore always describe this list.
        var programs = A(G(raw, "programs"));
        var panel = V(T("Comparaison de programmes réalisables", 22, Navy, true), Note("Recommandation : " + S(G(raw, "recommendation")) + ". " + S(G(raw, "reason")), false));
        // Each card's button sends only the refs of that programme's completed dossiers, joined
        // with ";", together with the day, PlanStartMinutes() truncated to whole minutes and the current
        // snapshot. The server can therefore tie the proposal to the state the comparison was
        // built from. The modal is closed and the home page rebuilt only after plan/apply returns.
        // If the call throws, the window stays open.
        foreach (var pr in programs) panel.Children.Add(Card(V(T(S(G(pr, "strategy")), 16, Navy, true), Row("Dossiers terminables", string.Join(", ", A(G(pr, "completed")).Select(S))), Row("Charge mobilisée", Dec(G(pr, "hours")) + " h·p"), Row("Valorisation permanente", Eur(G(pr, "permanent_valuation"))), Row("Coût RH additionnel", Eur(G(pr, "additional_labor_cost"))), Row("Exposition indicative restante", Eur(G(pr, "remaining_fee_exposure"))), Note(S(G(pr, "assumptions")), false), B("Proposer ce programme", () => { if (Confirm("Créer des propositions pour les étapes réalisables du programme " + S(G(pr, "strategy")) + " ? Elles restent indépendantes et modifiables.")) { Call("plan/apply", D("day", planDay.ToString("yyyy-MM-dd"), "start_minutes", ((int)PlanStartMinutes()).ToString(), "completed", string.Join(";", A(G(pr, "completed")).Select(S)), "snapshot", snapshot)); Window.GetWindow(panel).Close(); Reload(); HomePage(); Toast("Programme proposé au planning."); } }, true))));
        // The modal is built only after every card is added, so the closures can find its window
        // through panel when a button is pressed.
        Modal("Comparaison des programmes", panel, 1060, 820);
    }
    /// <summary>
    /// Projects the remaining person-hours per phase over 30 days, along with the backlog, the
    /// recovery date and the blocked dossiers, all from one forecast call.
    /// </summary>
    private void ForecastPage()
    {
        // The horizon of 30 days matches the title shown in the modal; changing one without the
        // other makes the heading misleading.
        var raw = Call("forecast", D("days", 30));
        // Each day becomes a flat row holding the remaining hours for the three named phases. The
        // phase names must match the server's keys exactly, accents included.
        var rows = A(G(raw, "days")).Select(day => D("day", G(day, "day"), "dep", Dec(G(G(G(day, "phases"), "Dépotage"), "remaining")), "point", Dec(G(G(G(day, "phases"), "Pointage"), "remaining")), "range", Dec(G(G(G(day, "phases"), "Rangement"), "remaining")))).ToList();
        // An empty recovery_date string shows "Hors horizon ou non établi" instead of a date. The
        // blocked note receives true as its flag only when the blocked list has at least one
        // entry.
        Modal("Charge et engorgements", V(T("Projection par phase — 30 jours", 22, Navy, true), Note(S(G(raw, "method")), false), Row("Arriéré à l’horizon", Dec(G(raw, "remaining")) + " h·p"), Row("Retour à la normale", S(G(raw, "recovery_date")) == "" ? "Hors horizon ou non établi" : Date(G(raw, "recovery_date"))), Note(F(A(G(raw, "blocked")).Count) + " dossier(s) bloqué(s) par les documents ou contraintes non confirmés.", A(G(raw, "blocked")).Any()), Table(new[] { "Jour", "Dépotage h·p", "Pointage h·p", "Rangement h·p" }, new[] { "day", "dep", "point", "range" }, rows, null, 400), Note(S(G(raw, "seasonality")), false)), 1000, 800);
    }
    /// <summary>
    /// Compares staffing options under one shared set of assumptions and shows the rows returned by
    /// rh/compare.
    /// </summary>
    private void Reinforcement()
    {
        // Unlike the other endpoints, the rh/compare result is itself the array of rows, which is
        // why it is not nested under a key. With the defaults, incoming daily load and existing
        // capacity are equal at 84 h·p each, which leaves the backlog of 100 h·p to the scenarios.
        // Only the blocked answer is converted to a boolean; every other field is sent as entered.
        SimpleForm("Étude de renfort — France", new[] { "backlog|Arriéré initial h·p|100", "daily_load|Charge quotidienne entrante h·p|84", "daily_capacity|Capacité quotidienne existante h·p|84", "people|Personnes mobilisables|2", "productive_hours|Heures productives par jour et personne|7", "days|Horizon jours travaillés|10", "rate|Tarif permanent chargé complet €/h|24", "overtime_premium|Majoration hypothétique HS %|25", "interim_rate|Tarif intérim facturé complet €/h|32", "cdd_rate|Coût CDD chargé complet €/h|26", "integration_hours|Capacité absorbée par intégration h·p|14", "reorganization_hours|Capacité récupérable en interne h·p|20", "reorganization_cost|Coût additionnel réorganisation €|0", "blocked|Blocage quais / matériel / documents : OUI / NON|NON" }, p => { p["blocked"] = S(G(p, "blocked")).ToUpperInvariant()=="OUI"; var raw=Call("rh/compare", p); var rows=A(raw); Modal("Scénarios de renfort", V(T("Capacité, dépenses additionnelles et retour à la normale", 20, Navy, true), Table(new[] { "Solution", "Capacité h·p", "Coût ajouté €", "Retard évité h·p", "Retard restant h·p", "Retour jours", "Faisable" }, new[] { "name", "extra_hours", "cost", "avoided", "remaining", "recovery_days", "feasible" }, rows.Select(r => (Dictionary<string, object>)r).ToList(), null, 370), Note("Convention collective, limites de durée, repos et tarifs complets à faire valider par les RH. La proposition durable est une étude, sans décision d’embauche.", false)), 1150, 650); }, null, "Comparer les capacités sous les mêmes hypothèses. Un blocage non humain rend les renforts de personnel non faisables.");
    }
    /// <summary>
    /// Asks for the period type and value, then the destination file, and only then calls
    /// report/export.
    /// </summary>
    private void PeriodExport()
    {
        // The period defaults to the current month as yyyy-MM. ShowDialog returns a nullable bool,
        // so comparing with true treats both cancel and null as "do nothing", and no export call
        // is made. The chosen file name, whether .xlsx or .pdf, is passed as path unchanged.
        SimpleForm("Rapport de période Excel / PDF", new[] { "kind|Hebdomadaire, Mensuel ou Annuel|Mensuel", "period|AAAA-MM-JJ (semaine), AAAA-MM ou AAAA|" + DateTime.Today.ToString("yyyy-MM") }, p => { var d = new SaveFileDialog { Filter = "Classeur Excel|*.xlsx|Document PDF|*.pdf", FileName = "rapport-reception.xlsx" }; if (d.ShowDialog(win) == true) { p["path"] = d.FileName; Call("report/export", p); Toast("Rapport de période exporté."); } }, null, "Sources et natures de coûts séparées. Les finances saisies au mois ne sont pas ventilées artificiellement par semaine.");
    }
    /// <summary>
    /// Lists the watched export files. Acting on a row flips its enabled flag on the server.
    /// </summary>
    private void WatchPage()
    {
        var rows = A(G(G(state, "maritime"), "watches"));
        // The new state is sent as "current value is not 1". For example, a row at 1 sends false,
        // while a row at 0 or with no value sends true. The table is not rebuilt after Reload, so
        // the toast asks the user to reopen the list to see the change.
        Modal("Surveillances locales", V(T("Fichiers d’exports surveillés", 22, Navy, true), Note("Double-cliquez une ligne pour activer ou désactiver sa surveillance. Contrôle toutes les cinq minutes pendant l’ouverture de l’application ; aucune tâche Windows n’est installée.", false), Table(new[] { "Fichier local", "Source", "Actif", "Dernier contrôle" }, new[] { "path", "source", "enabled", "last_checked" }, rows.Select(r => (Dictionary<string, object>)r).ToList(), r => { Call("maritime/watch", D("path", G(r, "path"), "enabled", N(G(r, "enabled"))!=1)); Reload(); Toast("Surveillance modifiée ; rouvrir la liste pour consulter son état."); }, 340)), 1050, 620);
    }
    /// <summary>
    /// Gathers the carrier list, the sub-screens and the tracking observations into one window.
    /// TrackingDetail handles a selected observation row.
    /// </summary>
    private void TrackingPage()
    {
        // The carrier list is materialised once here and bound to the first table.
        var tr = G(state, "tracking"); var carriers = A(G(tr, "carriers")).Select(r => (Dictionary<string, object>)r).ToList();
        // UseShellExecute lets the operating system open the carrier's url with its default
        // handler rather than running it as an executable.
        Modal("Sources et événements V0.5", V(T("Suivi multi-compagnies", 22, Navy, true), H(B("Identifier la compagnie depuis un TC", CarrierPage), B("Connexions automatiques officielles", ApiPage), B("Notifications e-mail locales", NotificationsPage)), Note("Un accès public en lecture ne garantit pas l’autorisation de collecte automatique. Double-cliquez une compagnie pour consulter son site officiel. Aucune API compagnie n’est déclarée connectée.", false), Table(new[] { "Compagnie", "Mode disponible", "Automatisation" }, new[] { "carrier", "mode", "automatic" }, carriers, r => { Process.Start(new ProcessStartInfo(S(G(r, "url"))) { UseShellExecute = true }); }, 180), T("Observations — double-clic pour examiner et simuler", 14, Navy, true),
            H(B("Associer une référence", TrackingLink), B("Importer des événements", TrackingImport), B("Alertes", TrackingAlerts), B("Recalculs / surveillance", TrackingWork), B("Valider un brouillon", MailReview)),
            Table(new[] { "Compagnie", "Référence", "Jalon", "ETA", "Heure source", "Âge événement", "Conflit", "Décision" }, new[] { "carrier", "reference", "milestone", "eta", "event_time", "freshness", "conflict", "decision" }, A(G(tr, "observations")).Select(r => (Dictionary<string, object>)r).ToList(), TrackingDetail, 280), Note("L’ETA et le planning officiels restent sous votre contrôle. Les révisions et annulations conservent les observations antérieures.", false)), 1180, 820);
    }
    /// <summary>
    /// Lists the TC carrier searches and creates new ones. A selected search opens CarrierDetail.
    /// </summary>
    private void CarrierPage()
    {
        var d = G(state, "carrier_discovery");
        // The dossier ref is optional. When it is filled in it must match a dossier in Ds,
        // otherwise an exception is thrown before carrier/create is called. The open table is not
        // refreshed after Reload, hence the toast asking to reopen it.
        Modal("Identifier la compagnie", V(T("Retrouver le transporteur depuis un TC", 22, Navy, true), Note("Le préfixe identifie un propriétaire d’équipement, pas nécessairement la compagnie de l’expédition. Un ancien TC peut être réutilisé. Un résultat introuvable ne permet pas d’exclure une compagnie.", false),
            B("Nouvelle recherche TC", () => SimpleForm("Recherche du transporteur", new[] { "tc|Numéro TC complet|", "ref|Dossier existant à associer, facultatif|", "window_start|Début de période AAAA-MM-JJ, facultatif|", "window_end|Fin de période AAAA-MM-JJ, facultatif|" }, p => { if (S(G(p,"ref"))!="") { var m=Ds.FirstOrDefault(x=>S(G(x,"ref"))==S(G(p,"ref"))); if(m==null) throw new Exception("Dossier introuvable."); p["dossier"]=G(m,"id"); } Call("carrier/create", p); Reload(); Toast("Recherche créée. Rouvrez la liste pour consulter les cinq compagnies."); })),
            Table(new[] { "TC", "Début période", "Fin période", "Compagnie confirmée", "État" }, new[] { "tc", "window_start", "window_end", "carrier", "status" }, A(G(d, "searches")).Select(r => (Dictionary<string, object>)r).ToList(), CarrierDetail, 300),
            Note("Recherche guidée par consultation officielle et preuves. La découverte automatique des cinq compagnies reste à connecter avec des accès autorisés.", false)), 1100, 650);
    }
    /// <summary>
    /// Shows one search with its findings and the actions to narrow the period, log an official
    /// result, confirm a positive finding or estimate arrival fees.
    /// </summary>
    private void CarrierDetail(Dictionary<string, object> search)
    {
        var d = G(state, "carrier_discovery");
        // Findings are matched to the search by comparing the ids as strings, so ids stored as
        // numbers and as text still match.
        var f = A(G(d, "findings")).Select(r => (Dictionary<string, object>)r).Where(r => S(G(r, "search")) == S(G(search, "id"))).ToList();
        // Both forms pre-fill the window dates from the search. The finding form adds the search
        // id so that carrier/finding can attach the result to this search; the period form sends
        // only the two dates with that id.
        Modal("Recherche compagnie — " + S(G(search, "tc")), V(T(S(G(search, "tc")) + " · " + S(G(search, "status")), 20, Navy, true), H(B("Préciser la période", () => SimpleForm("Période de déplacement", new[] { "window_start|Début AAAA-MM-JJ|" + S(G(search, "window_start")), "window_end|Fin AAAA-MM-JJ|" + S(G(search, "window_end")) }, p => Call("carrier/period", D("search", G(search, "id"), "window_start", p["window_start"], "window_end", p["window_end"])))), B("Consigner un résultat", () => SimpleForm("Résultat officiel", new[] { "carrier|Compagnie / site officiel|", "outcome|Positif / Négatif / Introuvable|Introuvable", "source|Source consultée|", "access|Consultation directe ou connexion officielle autorisée|", "automatic|Collecte automatique autorisée : oui / non / à vérifier|à vérifier", "proof|Référence ou description de la preuve|", "voyage|Voyage / escale si positif|", "event_date|Date de l’événement AAAA-MM-JJ|", "window_start|Début période|" + S(G(search, "window_start")), "window_end|Fin période|" + S(G(search, "window_end")) }, p => { p["search"] = G(search, "id"); Call("carrier/finding", p); })) ),
            B("Estimer les frais à l’arrivée", () => CarrierFees(search)),
            T("Sites officiels — double-clic pour consulter", 14, Navy, true),
            Table(new[] { "Compagnie", "Mode" }, new[] { "carrier", "mode" }, A(G(G(state, "tracking"), "carriers")).Select(r => (Dictionary<string, object>)r).ToList(), r => Process.Start(new ProcessStartInfo(S(G(r, "url"))) { UseShellExecute = true }), 180),
            T("Constats — double-clic pour confirmer un résultat positif", 14, Navy, true),
            Table(new[] { "Compagnie", "Résultat", "Date événement", "Voyage / référence", "Preuve" }, new[] { "carrier", "outcome", "event_date", "voyage", "proof" }, f, r => SimpleForm("Confirmer pour cette expédition", new[] { "reason|Motif et rapprochement vérifiés|" }, p => Call("carrier/confirm", D("find", G(r, "id"), "reason", p["reason"]))), 180),
            Note("Frais à l’arrivée : " + string.Join(" ; ", A(G(d, "cost_requirements")).Select(S)), false)), 1150, 820);
    }
    /// <summary>
    /// Estimates arrival fees for a search from a tariff grid the user chooses. The result is only
    /// shown in a toast, not stored on this screen.
    /// </summary>
    private void CarrierFees(Dictionary<string, object> search)
    {
        // Only grids whose validated value equals 1 are offered, so grids not yet validated cannot
        // be used for an estimate.
        var grids = A(G(G(state, "tariffs"), "grids")).Select(r => (Dictionary<string, object>)r).Where(r => N(G(r, "validated"))==1).ToList();
        // pickup_at defaults to the current local time as yyyy-MM-dd HH:mm. The toast repeats the
        // grid name, version, validity and triggering milestone returned with the amount, so the
        // user can see which contract produced the figure.
        Modal("Frais à l’arrivée du TC", V(T("Choisir le contrat réellement applicable", 20, Navy, true), Note("Confirmez d’abord la compagnie de l’expédition et la période. Le facturant des frais peut être le terminal ou le manutentionnaire. Le tarif doit préciser facturant, terminal et type TC ; aucune date ne sera déduite de l’ETA navire.", false), Table(new[] { "Grille", "Catégorie", "Facturant", "Terminal", "Type TC" }, new[] { "name", "category", "company", "terminal", "container_type" }, grids, r => SimpleForm("Estimer avec « " + S(G(r, "name")) + " »", new[] { "pickup_at|Date / heure d’enlèvement AAAA-MM-JJ HH:mm|" + DateTime.Now.ToString("yyyy-MM-dd HH:mm"), "days|Jours facturables confirmés|1", "wagons|Wagons fer / ferroutage / vide, facultatif|" }, p => { var x=Call("carrier/fees", D("search", G(search, "id"), "grid", G(r, "id"), "pickup_at", p["pickup_at"], "days", p["days"], "wagons", p["wagons"])); Toast("Frais estimé : " + Eur(G(x,"amount")) + " hors taxe — contrat « " + S(G(x,"grid")) + " » (" + S(G(x,"grid_version")) + "). Validité grille : " + S(G(x,"grid_valid")) + ". Jalon : " + S(G(x,"trigger")) + "."); }), 300), Note("Les estimations restent dans le journal et sont distinctes des factures. Créez ou vérifiez les grilles dans Coûts et budget → Grilles tarifaires.", false)), 1100, 600);
    }
}
