/*
 * State of the frame statistics: the labels of the ten benchmark values (in the order of
 * Capture.Values), the session journal header (in the order of Run.Csv), the accepted windows of
 * the running series, the benchmark tab's texts, the overlay trail, the spikes of the match and
 * the auto-tuning verdict.
 */
using System.Collections.Generic;

partial class App
{
    static readonly string[] benchLabels = { "FPS médio", "FPS mín.", "FPS máx.", "1% low", "0,1% low", "CPU %", "GPU %", "CPU °C", "GPU °C", "Picos > 50 ms" };
    const string header = "Data;Jogo;Duração;FPS médio;Mín.;1% low;Máx.;GPU °C;Plano";
    static List<double?[]> rounds = new List<double?[]>();
    static string statusBench = "Nenhuma série em andamento.", resultBench = "Ainda não há uma referência A completa.";
    static List<double> trail = new List<double>();
    static List<string> spikeLog = new List<string>();
    static string statusTune = "Com a série A salva, o teste mede B no modo leve e compara as três janelas.";
}
