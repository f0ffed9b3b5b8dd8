/*
 * Restores backed-up system adjustments and runs tool work off the UI thread, writing results back
 * into the window. Busy flags are set before the first await and cleared in finally, so a second
 * request while work is pending is refused, not queued.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

partial class App
{
    /// <summary>
    /// Sequential layout keeps fields in declared order for native marshalling, and the UIntPtr
    /// fields make the size differ between 32- and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Perf
    {
        public uint cb;
        public UIntPtr commit, limit, peak, total, free, cache, kernel, paged, nonpaged, page;
        public uint handles, procs, threads;
    }

    delegate bool WindowCallback(IntPtr h, IntPtr arg);
    /// <summary>
    /// Pre-order walk: each child is yielded before its own descendants. Children that are not
    /// DependencyObjects, such as plain strings, are skipped.
    /// </summary>
    static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        foreach (object child in LogicalTreeHelper.GetChildren(root))
        {
            DependencyObject d = child as DependencyObject;
            if (d == null) continue;
            yield return d;
            foreach (DependencyObject sub in Descendants(d)) yield return sub;
        }
    }

    static async void ApplyOptional()
    {
        if (optionalBusy || target != 0 || !Confirm("Restaurar os ajustes do Windows com backup? Não desfaz exclusões, aplicativos fechados, preferências pessoais ou alterações externas.")) return;
        optionalBusy = true;
        var failed = new List<string>();
        try
        {
            RecoverFx();
            // A step counts as pending when its backup file still exists after the restore
            // attempt.
            if (!Energy.Restore() || File.Exists(fxFile)) failed.Add("Energia ou animações");
            if (File.Exists(manualFile))
            {
                string r = RevertManual();
                if (File.Exists(manualFile)) failed.Add(r);
            }
            for (int i = 0; i < 2; i++)
            {
                if (File.Exists(Ledger.Backup(i))) { Ledger.Apply(i, true); if (File.Exists(Ledger.Backup(i))) failed.Add(Ledger.titles[i]); }
                if (!File.Exists(Optional.Backup(i))) continue;
                // The lambda runs after the await, and a for loop shares one i across iterations,
                // so j holds this pass's index.
                int j = i;
                await System.Threading.Tasks.Task.Run(() => Optional.Apply(j, true));
                if (File.Exists(Optional.Backup(i))) failed.Add(Optional.Title(i));
            }
        }
        catch (Exception ex) { failed.Add(ex.Message); }
        finally
        {
            // Reset in finally so that a thrown step never leaves the restore locked.
            optionalBusy = false;
            if (tab == "recovery") Page(tab);
            Say("notice", failed.Count == 0 ? "Sem ajustes gerenciados pendentes." : "Pendências • " + string.Join(", ", failed));
        }
    }

    static async void ChangeJob(Func<string> work, Action<string> done)
    {
        if (preview || jobRunning || resuming || !ownsControl) { Say("notice", "Aguarde a conclusão ou o controle do painel."); return; }
        // r pins the report block current at the start. If report is replaced meanwhile, the
        // result still goes to r and is also shown in a message box.
        jobRunning = true; var r = report; r.Text = "Processando…";
        try
        {
            string s = await System.Threading.Tasks.Task.Run(work);
            r.Text = string.IsNullOrWhiteSpace(s) ? "Sem resultados disponíveis." : s;
            // done gets the raw result, even when it is empty, and not the placeholder text.
            if (done != null) done(s);
            if (r != report) MessageBox.Show(w, r.Text, "Forjados");
        }
        catch (Exception ex) { r.Text = "Operação interrompida • " + ex.Message; Ledger.Log("Ferramentas", ex.GetType().Name); if (r != report) MessageBox.Show(w, r.Text); }
        finally { jobRunning = false; }
    }
}
