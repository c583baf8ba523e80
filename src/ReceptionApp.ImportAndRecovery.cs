/*
 * These nested helpers carry the state for the reception window's tracking, AIS, import and
 * encrypted archive actions; each one packs its captured dialog or control values into a
 * dictionary, sends it to owner.Call under a route name, then usually reloads and shows a view or
 * a toast. Passphrases are dropped from payload dictionaries in finally blocks and the password
 * boxes are cleared after use. ImportMapping works in steps: Build asks for the sheet's headers
 * and draws the column pickers, Preview checks the rows, and any change to the sheet, header row
 * or mapping turns Commit off again until a new preview succeeds. RecoveryTool instead runs a
 * bundled Python script and talks to it over standard input and output.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

partial class ReceptionApp {
  private sealed partial class TrackingChoice {
    public void ApplyDecision(Dictionary<String, Object> p) {
      // The id comes from the row r and the decision from choice; after the call the data is
      // reloaded and the maritime tracking view is shown again.
      p["id"] = G(r, "id");
      p["decision"] = choice;
      app.Call("tracking/decision", p);
      app.Reload();
      app.Show("Suivi maritime");
    }
  }

  private sealed class CommunicationMatch {
    public Dictionary<String, Object> row;

    public Boolean Matches(Object r) {
      // The two values are compared as strings, so the row links to a communication when S renders
      // both the same way.
      return S(G(r, "communication")) == S(G(row, "id"));
    }
  }

  private sealed class AisToggle {
    public Object control;
    public ReceptionApp owner;

    public void Toggle() {
      // The new state is the inverse of the current one, and only a value of exactly 1 counts as
      // on; for example a missing or 0 value sends enabled = true. The interval is always sent as
      // 900 seconds.
      owner.Call("ais/configure", D("enabled", !(N(G(control, "enabled")) == 1d), "interval_seconds", 900));
      owner.Reload();
      owner.Toast("Réglage enregistré. Surveillance pendant l’ouverture de l’application uniquement.");
    }
  }

  private sealed class MaritimeImportFile {
    public OpenFileDialog f;
    public ReceptionApp owner;

    public void Import(Dictionary<String, Object> p) {
      p["path"] = f.FileName;
      // The text answer is turned into a boolean: "oui" in any casing gives true, and anything
      // else gives false.
      p["watch"] = S(G(p, "watch")).ToUpperInvariant() == "OUI";
      var result = owner.Call("maritime/import", p);
      // When "changed" is false the count is not shown, and only the no-change message appears.
      owner.Toast(Convert.ToBoolean(G(result, "changed")) ? F(G(result, "count")) + " événements contrôlés." : "Aucun changement depuis la dernière lecture.");
    }
  }

  private sealed class ReferenceMatch {
    public Dictionary<String, Object> p;

    public Boolean Matches(Object x) {
      // Two rows match when their "ref" values are equal as strings.
      return S(G(x, "ref")) == S(G(p, "ref"));
    }
  }

  private sealed class SameReference {
    public Dictionary<String, Object> p;

    public Boolean Matches(Object x) {
      return S(G(x, "ref")) == S(G(p, "ref"));
    }
  }

  private sealed class PassphraseConfirm {
    public Window dialog;
    public PasswordBox secret;
    public PasswordBox repeat;
    public CheckBox daily;
    public Boolean restore;
    public Action<String, Boolean> perform;

    public void Confirm() {
      // The two entries only have to match when exporting; a mismatch throws before perform runs.
      if (!restore && secret.Password != repeat.Password) throw new Exception("Les deux phrases ne correspondent pas.");
      try {
        perform(secret.Password, daily.IsChecked == true);
        dialog.Close();
      } finally {
        secret.Clear();
        repeat.Clear();
      }
    }
  }

  private sealed class VaultExport {
    public SaveFileDialog f;
    public ReceptionApp owner;

    public void Export(String password, Boolean daily) {
      var data = D("path", f.FileName, "password", password, "schedule", daily);
      try {
        owner.Call("vault/export", data);
      } finally {
        // The passphrase leaves the dictionary even if the call throws; the reload and toast below
        // only run after a successful call.
        data.Remove("password");
      }
      owner.Reload();
      owner.Toast("Archive chiffrée créée et vérifiée. Conservez la phrase séparément.");
      owner.Show(owner.current);
    }
  }

  private sealed class VaultRestore {
    public OpenFileDialog f;
    public ReceptionApp owner;

    public void Restore(String password, Boolean daily) {
      // The restore request always carries confirmed = true.
      var data = D("path", f.FileName, "password", password, "confirmed", true);
      try {
        owner.Call("vault/restore", data);
      } finally {
        data.Remove("password");
      }
      owner.Reload();
      owner.Show("Accueil");
      owner.Toast("Reprise effectuée. Reconfigurez la sauvegarde quotidienne et les accès externes avant activation.");
    }
  }

  private sealed class RecoveryTool {
    public TextBox archive;
    public PasswordBox phrase;
    public ReceptionApp owner;

    public void Browse() {
      var dialog = new OpenFileDialog { Filter = "Archive chiffrée RC360|*.rc360" };
      if (dialog.ShowDialog(owner.win) == true) archive.Text = dialog.FileName;
    }

    public void Recover() {
      // The phrase must be at least 20 characters long, so a 19-character phrase is rejected here
      // and no process is started.
      if (archive.Text == "" || phrase.Password.Length < 20) throw new Exception("Archive et phrase de reprise requises.");
      // The script path is wrapped in quotes so that a Root containing spaces still reaches
      // python.exe as one argument; only standard output is read, and it is decoded as UTF-8.
      var start = new ProcessStartInfo(Path.Combine(Root, "runtime", "python.exe"), "\"" + Path.Combine(Root, "app", "recovery_tool.py") + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = false, StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = Root };
      using (var process = Process.Start(start)) {
        // The UTF-8 encoding has no byte order mark, so the JSON line starts directly with its
        // opening brace; disposing the writer closes standard input, which ends the input for the
        // script.
        using (var writer = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false))) {
          writer.WriteLine(Json.Serialize(D("path", archive.Text, "password", phrase.Password)));
          writer.Flush();
        }
        // The passphrase is cleared right after it is sent, before the result is known.
        phrase.Clear();
        // Only the first output line is read; the read starts before waiting, so the tool's reply
        // is taken while the process may still be running, and the wait below bounds it.
        var read = process.StandardOutput.ReadLineAsync();
        // The script gets 90 seconds (90000 ms); after that it is killed and the error says the
        // previous profile is kept.
        if (!process.WaitForExit(90000)) {
          process.Kill();
          throw new Exception("Reprise interrompue : délai dépassé. Le profil précédent est conservé.");
        }
        var line = read.Result;
        var result = line == null ? null : Json.DeserializeObject(line);
        // No output line, or a reply without a true "ok", is treated as failure; in that case the
        // script's own "error" text is shown when a reply was parsed.
        if (result == null || !Convert.ToBoolean(G(result, "ok"))) throw new Exception(result == null ? "Reprise non confirmée." : S(G(result, "error")));
        MessageBox.Show(owner.win, "Reprise effectuée. Relancez Lancer.cmd, créez une nouvelle sauvegarde de reprise et vérifiez vos paramètres métier.", "Reprise RC360");
        // After a successful recovery the window closes, and the message tells the user to start
        // the application again.
        owner.win.Close();
      }
    }
  }

  private sealed class HistoricalImport {
    public OpenFileDialog f;
    public Window modal;
    public ReceptionApp owner;

    public void Import() {
      owner.Call("historical/import", D("path", f.FileName));
      modal.Close();
      owner.Reload();
      owner.Show("Arrivages");
      owner.Toast("Classeur importé intégralement ; original conservé et anomalies tracées.");
    }
  }

  private sealed class ImportMapping {
    public Object loaded;
    public Window modal;
    public ComboBox sheet;
    public TextBox headerRow;
    public StackPanel mapsPanel;
    public StackPanel output;
    public Dictionary<String, ComboBox> controls;
    public Button commit;
    public Object snapshot;
    public Func<Dictionary<String, Object>> payload;
    public Action build;
    public ReceptionApp owner;

    public Dictionary<String, Object> Payload() {
      var mapping = new Dictionary<String, Object>();
      // Index 0 is the "Non associée" entry and maps to null; any other index maps to a zero-based
      // column, so picking "3 · …" at index 3 sends 2.
      foreach (var pair in controls) mapping[pair.Key] = pair.Value.SelectedIndex <= 0 ? null : (Object)(pair.Value.SelectedIndex - 1);
      // int.Parse throws if the header row text is not a whole number.
      return D("key", G(loaded, "key"), "sheet", sheet.SelectedItem, "header", int.Parse(headerRow.Text), "mapping", mapping);
    }

    public void Build() {
      mapsPanel.Children.Clear();
      controls.Clear();
      var result = owner.Call("import/headers", D("key", G(loaded, "key"), "sheet", sheet.SelectedItem, "header", int.Parse(headerRow.Text)));
      var headers = A(G(result, "headers"));
      var mapping = G(result, "mapping");
      var grid = new Grid();
      grid.ColumnDefinitions.Add(new ColumnDefinition());
      grid.ColumnDefinitions.Add(new ColumnDefinition());
      var keys = new String[] { "ref", "supplier", "mode", "eta", "available", "status", "bex", "orders", "units", "volume", "complexity", "free_until" };
      var labels = new String[] { "Référence obligatoire", "Fournisseur", "Mode", "Date prévue", "Disponible", "Statut", "BEX", "Commandes", "Unités", "Volume", "Conditionnement", "Fin de franchise" };
      for (int i = 0; i < keys.Length; i++) {
        // Fields are laid out two per row, so the 12 keys fill 6 auto-height rows.
        if (i % 2 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var box = new ComboBox { ItemsSource = new String[] { "Non associée" }.Concat(headers.Select((h, j) => (j + 1) + " · " + S(h))).ToList(), Margin = new Thickness(0, 5, 0, 0) };
        // The suggested zero-based column is shifted by one to skip the "Non associée" entry; a
        // null suggestion selects that entry.
        box.SelectedIndex = G(mapping, keys[i]) == null ? 0 : (int)N(G(mapping, keys[i])) + 1;
        box.SelectionChanged += OnMappingChanged;
        controls[keys[i]] = box;
        var cell = owner.V(owner.T(labels[i], 11, Muted, false), box);
        cell.Margin = new Thickness(0, 0, 15, 12);
        Grid.SetRow(cell, i / 2);
        Grid.SetColumn(cell, i % 2);
        grid.Children.Add(cell);
      }
      mapsPanel.Children.Add(grid);
      // Rebuilding the pickers makes any earlier preview stale, so Commit is turned off until
      // Preview runs again.
      if (commit != null) commit.IsEnabled = false;
    }

    public void OnSheetChanged(Object s, SelectionChangedEventArgs e) {
      owner.Run(build);
    }

    public void OnHeaderChanged(Object s, TextChangedEventArgs e) {
      if (commit != null) commit.IsEnabled = false;
    }

    public void Preview() {
      snapshot = owner.Call("import/preview", payload());
      output.Children.Clear();
      output.Children.Add(owner.Note(F(G(snapshot, "rows")) + " ligne(s) · " + F(A(G(snapshot, "valid")).Count) + " valide(s) · " + F(A(G(snapshot, "errors")).Count) + " anomalie(s)", A(G(snapshot, "errors")).Any()));
      // At most the first 20 anomalies are listed, while the summary line above counts all of
      // them.
      foreach (var error in A(G(snapshot, "errors")).Take(20)) output.Children.Add(owner.T("Ligne " + S(G(error, "line")) + " : " + S(G(error, "error")), 11, C("#B92D46"), false));
      // Commit is only allowed when there is at least one valid row and no anomalies at all.
      commit.IsEnabled = A(G(snapshot, "valid")).Any() && !A(G(snapshot, "errors")).Any();
    }

    public void Commit() {
      // The commit payload is rebuilt from the current controls rather than taken from the stored
      // snapshot.
      owner.Call("import/commit", payload());
      modal.Close();
      owner.Reload();
      owner.Show("Arrivages");
    }

    public void OnMappingChanged(Object s, SelectionChangedEventArgs e) {
      if (commit != null) commit.IsEnabled = false;
    }
  }
}
