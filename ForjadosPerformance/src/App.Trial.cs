/*
 * Judges an auto-tuning trial from eight fields and accepts it only if all three before/after
 * windows improve, then logs the verdict.
 */
using System.Linq;
using System.Windows.Controls;

internal partial class App
{
    static bool Benefit(string[] data)
    {
        if (data.Length != 8) return false;
        for (int w=2;w<5;w++)
        {
            double?[] before=Decode(data[w]), after=Decode(data[w+3]);
            if (before.Length != 10 || after.Length != 10 || before.Concat(after).Any(v => v.HasValue && (double.IsNaN(v.Value) || double.IsInfinity(v.Value)))) return false;
            // Each window compares data[w] with data[w+3]. Field 0 must stay above 99% of its
            // before value, and field 3 must rise by 2% (100 needs 102). Field 9 must not rise and
            // must be non-negative; a null value fails.
            if (before[0] > 0 && after[0] >= before[0] * 0.99 &&
                before[3] > 0 && after[3] >= before[3] * 1.02 && after[9] <= before[9] && before[9] >= 0 && after[9] >= 0) continue;
            return false;
        }
        return true;
    }
    static void TrialDone(string[] data)
    {
        if (!lightTrial) return;
        lightTrial = false;
        statusTune = "Ajuste revertido. Não houve benefício consistente nas três janelas.";
        if (Benefit(data)) { statusTune = "As três comparações passaram. Ajuste revertido até sua confirmação."; lightPending = true; }
        Ledger.Log("Auto Tuning", statusTune);
    }
}
