// Ledger's file swap and its registry change with backup and undo (Mono keeps its own registry),
// with Energy.dir pointed at a temporary folder.
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

public class LedgerTests : IDisposable
{
    /// <summary>
    /// Keeps the previous Energy.dir so Dispose can put it back, and gives each test instance its
    /// own unique temporary folder.
    /// </summary>
    readonly string old = Energy.dir, dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Clears the registry value so each test starts from the absent state that Value reports as
    /// "-".
    /// </summary>
    public LedgerTests() { Directory.CreateDirectory(dir); Energy.dir = dir; Clear(); }
    public void Dispose() { Clear(); Energy.dir = old; Directory.Delete(dir, true); }
    /// <summary>
    /// Passing false to DeleteValue makes it quietly do nothing when the value is already absent.
    /// </summary>
    static void Clear() { using (var k = Registry.CurrentUser.CreateSubKey(Ledger.keys[0])) k.DeleteValue(Ledger.names[0], false); }

    [Fact]
    public void AtomicReplacesTheWholeFile()
    {
        string f = Ledger.FileAt("a.txt");
        Ledger.Atomic(f, "first line\nsecond");
        // The second write must replace the whole file rather than only its first line, and the
        // ".new" temporary must be gone afterwards.
        Ledger.Atomic(f, "new");
        Assert.Equal("new", File.ReadAllText(f));
        Assert.False(File.Exists(f + ".new"));
    }

    [Fact]
    public void ApplyKeepsTheOriginalForUndo()
    {
        // Apply writes 1 and saves the prior absent state "-" as the backup; applying again is
        // refused as already done.
        Assert.StartsWith("Modo de Jogo", Ledger.Apply(0, false));
        Assert.Equal("1", Ledger.Value(0));
        Assert.Equal("-", File.ReadAllText(Ledger.Backup(0)));
        Assert.Equal("Valor já aplicado.", Ledger.Apply(0, false));
        // Undo puts back the absent state and deletes the backup, so a second undo finds nothing
        // saved.
        Ledger.Apply(0, true);
        Assert.Equal("-", Ledger.Value(0));
        Assert.False(File.Exists(Ledger.Backup(0)));
        Assert.Equal("Sem alteração salva.", Ledger.Apply(0, true));
    }

    [Fact]
    public void RestoreUndoesWhatHasABackup()
    {
        // With no backups Restore returns nothing; after one Apply it returns one line, for that
        // entry.
        Assert.Empty(Ledger.Restore());
        Ledger.Apply(0, false);
        string[] lines = Ledger.Restore();
        Assert.Single(lines);
        Assert.StartsWith("Modo de Jogo", lines[0]);
        Assert.Equal("-", Ledger.Value(0));
    }

    [Fact]
    public void UndoRefusesAValueChangedElsewhere()
    {
        Ledger.Apply(0, false);
        // Changing the value outside Ledger makes undo refuse, leaving the 0 and the backup in
        // place, and a new Apply also refuses until the value is reviewed.
        using (var k = Registry.CurrentUser.CreateSubKey(Ledger.keys[0])) k.SetValue(Ledger.names[0], 0, RegistryValueKind.DWord);
        Assert.Contains("Backup preservado", Ledger.Apply(0, true));
        Assert.Equal("0", Ledger.Value(0));
        Assert.True(File.Exists(Ledger.Backup(0)));
        Assert.Equal("Revise o valor e o backup anterior.", Ledger.Apply(0, false));
    }
}
