/*
 * Turns sampled sensor readings into lasting-pressure advice, builds the diagnostic tab's cards,
 * and drives the A/B frame-time benchmark. Evaluate keeps a streak counter per resource, rebuilds
 * the shared signals list and hands it to UpdateLab, which writes into the TextBlocks that
 * Diagnostics created. StartBench arms a benchmark phase, OnFrames feeds each batch of frame times
 * into the session and any active capture, and CancelBench clears that state again. Median reduces
 * three runs to one value per column. All state sits in static fields, so UI handlers and frame
 * callbacks read and change the same values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

[assembly:System.Reflection.AssemblyVersion("2.2.2.0")]
[assembly:System.Runtime.CompilerServices.InternalsVisibleTo("ForjadosPerformance.Tests")]

internal partial class App
{
    /// <summary>
    /// Relative path of the Windows Run key, which lists programs started at sign-in.
    /// </summary>
    const string runKey="Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    static TextBlock advice,health,disks,online,pressureInfo,highs,benchLine,liveFrame;
    static bool scanning,pinging;
    static double? recentPeak;
    /// <summary>
    /// Number of consecutive evaluations each resource stayed over its threshold, capped at 30 by
    /// Count; advice appears once a counter reaches 3.
    /// </summary>
    static int cpuBusy,gpuBusy,ramBusy,vramBusy,diskBusy;
    static string lastSpike;
    static Capture capture;
    static string subject,phase,scenario;
    static long since,focusStart,lastCaptureStamp;
    static int runIndex;
    static TextBox scene;
    static Window w;
    static Mutex control;
    public static bool ownsControl;
    static bool preview;
    static string cfg;
    static int target;
    static Guid selected;
    static StackPanel row;
    static bool pressure;
    static EventWaitHandle signal;
    static RegisteredWaitHandle listener;
    static DispatcherTimer timer;
    static bool resume,resuming;
    static bool lightGame,reduceFx;
    static Guid activeSeen;
    static TextBlock gameLabel,energyState;
    static IntPtr hookHwnd;
    static bool changedFx,changedPriority,rapid;
    static ProcessPriorityClass oldPriority;
    static TextBlock cpuText,gpuText,coresText;
    static bool collectingCores;
    static long nextCores;
    static bool lightTrial,lightSaved,lightPending,gameProbe;
    static long prevSample;
    static int pdhCount,gpuCount;
    static TextBlock ramNow,cacheNow,commitNow,ramStatus;
    static bool optionalBusy;
    static bool rtss,published;
    static TextBlock osdLabel;
    static int hudCorner,hudColor;
    static TextBlock extraLine,overlayInfo;
    static int hotCount;
    static bool backedOff,thrifty;
    static double? lastFps;
    static bool checking;
    static long checkFrames;
    static Window probeWindow;
    static int labSection;
    static TextBlock report;
    static bool jobRunning;
    static Run session;
    static TextBlock gpuClock,videoLine,ramLine,cpuLine;
    static Window hud;
    static TextBlock rate,powerLine,titleLine,tempLine,avgLine,lowLine,highLine,oneLine;
    static Canvas spark;
    static Border hudFrame;
    static BitmapSource brandImage;
    static int theme;
    static bool quit;
    static System.Windows.Forms.NotifyIcon tray;
    static int selfId,selfSession;

    [DllImport("user32.dll")]static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")]static extern uint GetWindowThreadProcessId(IntPtr handle,out int id);
    [DllImport("user32.dll")]static extern bool EnumWindows(WindowCallback cb,IntPtr arg);
    [DllImport("user32.dll")]static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")]static extern IntPtr GetWindow(IntPtr h,uint which);
    [DllImport("user32.dll",SetLastError=true)]static extern bool RegisterHotKey(IntPtr h,int id,uint mod,uint vk);
    [DllImport("user32.dll")]static extern bool UnregisterHotKey(IntPtr h,int id);
    [DllImport("user32.dll",EntryPoint="SystemParametersInfoW")]static extern bool GetAnimation(uint id,uint param,out int enabled,uint flags);
    [DllImport("user32.dll",EntryPoint="SystemParametersInfoW")]static extern bool SetAnimation(uint id,uint param,IntPtr enabled,uint flags);
    [DllImport("psapi.dll")]static extern bool GetPerformanceInfo(out Perf stats,uint size);
    [DllImport("psapi.dll")]static extern bool EmptyWorkingSet(IntPtr h);
    [DllImport("user32.dll")]static extern bool IsIconic(IntPtr h);
    [DllImport("kernel32.dll")]static extern IntPtr OpenProcess(uint access,bool inherit,int id);
    [DllImport("kernel32.dll")]static extern bool CloseHandle(IntPtr h);
    [DllImport("user32.dll")]static extern bool SetWindowPos(IntPtr h,IntPtr z,int x,int y,int w,int height,uint flags);
    [DllImport("user32.dll",EntryPoint="GetWindowLongPtrW")]static extern IntPtr ReadStyle(IntPtr h,int index);
    [DllImport("user32.dll",EntryPoint="SetWindowLongPtrW")]static extern IntPtr SetStyle(IntPtr h,int index,IntPtr style);

    /// <summary>
    /// Formats with one decimal in the current culture, so 42.37 with "%" gives "42.4%"; a null
    /// reading shows as "—" instead of a blank or a zero.
    /// </summary>
    static string N(double? v,string unit="")
    {
        if(v==null)return "—";
        return v.Value.ToString("0.0")+unit;
    }

    /// <summary>
    /// Adds a card with a coloured title and a wrapping body to panel and returns the body for
    /// later updates, so the order of calls sets the order of cards on screen.
    /// </summary>
    static TextBlock Block(string title)
    {
        StackPanel stack=new StackPanel();
        stack.Children.Add(Label(title,14,"#FE7083",true));
        TextBlock body=Label("",15,"#EEEEF4",false);body.Margin=new Thickness(0,6,0,0);body.TextWrapping=TextWrapping.Wrap;body.TextTrimming=TextTrimming.None;
        stack.Children.Add(body);
        panel.Children.Add(Card(stack,"#1B1C25",16));
        return body;
    }

    /// <summary>
    /// True only when total RAM is known, usage is at or above threshold, and free memory is below
    /// the larger of 1 GB and 9% of total, plus one of: commit at 85% or more, more than 30 page
    /// inputs per second, or RAM at 96% or more. With 16 GB total and 15.2 used, free 0.8 GB is
    /// under 1.44 GB.
    /// </summary>
    static bool RealPressure()
    {
        double?[] v=ProbeData.current.v;
        return Hardware.gb>0 && Hardware.ram>=threshold && Hardware.gb-Hardware.used<Math.Max(1,Hardware.gb*.09) && ((v[7]>=85 && v[7]!=null) || (v[6]>30 && v[6]!=null) || Hardware.ram>=96);
    }

    /// <summary>
    /// Adds one to the streak while the condition holds, up to 30, and drops to 0 on the first
    /// miss: true, true, false gives 1, 2, 0.
    /// </summary>
    static int Count(bool on,int old){return on?Math.Min(30,old+1):0;}
    static void Evaluate()
    {
        double?[] v=ProbeData.current.v;
        // CPU counts at a stable 90% or more; GPU needs 95% or more, and a missing GPU reading
        // never counts.
        cpuBusy=Count(Hardware.stableCpu>=90,cpuBusy);gpuBusy=Count(Hardware.load>=95 && Hardware.load!=null,gpuBusy);
        // VRAM counts at 93% of capacity or more, for example 7.44 GB used on an 8 GB card.
        vramBusy=Count(Hardware.videoGB>0 && Hardware.videoGB!=null && Hardware.videoUsed>=Hardware.videoGB*.93 && Hardware.videoUsed!=null,vramBusy);
        // High disk activity alone is not enough; read or write latency must also reach 25 ms.
        diskBusy=Count(v[2]>=85 && v[2]!=null && (v[0]>=25 || (v[1]>=25 && v[1]!=null)),diskBusy);
        ramBusy=Count(RealPressure(),ramBusy);
        // The list is rebuilt on every call; temperature and DPC below have no streak and fire on
        // a single sample.
        signals.Clear();
        if(cpuBusy>=3)signals.Add("CPU perto do limite. Revise os maiores consumidores antes de reduzir a distância de visão.");
        if(gpuBusy>=3)signals.Add("GPU perto do limite. Compare uma execução com resolução ou sombras menores.");
        if(vramBusy>=3)signals.Add("VRAM acima de 93%. Reduza texturas e reavalie os tempos de quadro.");
        if(ramBusy>=3)signals.Add("Pouca memória disponível. Salve o trabalho e feche aplicativos ociosos. Preserve a paginação.");
        if(diskBusy>=3)signals.Add("Disco ocupado com alta latência. Espere downloads terminarem antes de repetir a cena.");
        // Uses two limits: 85 °C for the graphics reading shown beside the GPU, or 92 °C from
        // CpuThermal.
        if(Hardware.temp>=85 || CpuThermal.Current()>=92)signals.Add("Temperatura elevada. Verifique a ventilação. Temperatura sozinha não confirma throttling.");
        // DPC plus interrupt share of CPU time above 5%, so 3.1 + 2.4 = 5.5 triggers; needs both
        // readings.
        if(v[3]+v[4]>5 && v[3]!=null && v[4]!=null)signals.Add("Tempo elevado de DPC e interrupções. Confirme a origem numa captura de desempenho.");
        // Fallback so the advice card is never empty.
        if(signals.Count==0)signals.Add("Sem pressão persistente detectada pelos sensores disponíveis. Compare a mesma cena no Benchmark.");
        UpdateLab();
    }

    static void UpdateLab()
    {
        // disks is the last card Diagnostics creates, so a non-null disks means every other card
        // is set; when another tab is open, nothing is written.
        if(tab!="diagnostic" || advice==null || disks==null)return;
        ProbeData.Sample p=ProbeData.current;
        double?[] v=p.v;
        advice.Text=string.Join("\n",signals);
        health.Text=Hardware.chip+"   •   "+N(Hardware.stableCpu,"%")+"   •   "+N(CpuThermal.Current()," °C")+"\n"+Hardware.gpu+"   •   "+N(Hardware.load,"%")+"   •   "+N(Hardware.temp," °C")+"   •   VRAM "+N(Hardware.videoUsed,"")+" / "+N(Hardware.videoGB," GB")+"\nDPC  "+N(v[3],"%")+"    •    Interrupções  "+N(v[4],"%")+" do tempo de CPU. Latência individual não medida.\n"+Hardware.thermalState;
        pressureInfo.Text="RAM livre  "+N(Hardware.gb-Hardware.used," GB")+"   •   Comprometida  "+N(v[7],"%")+"   •   Arquivo de paginação  "+N(v[5],"%")+"   •   Entradas  "+N(v[6]," páginas/s")+"\nDisco ativo  "+N(v[2],"%")+"   •   Leitura  "+N(v[0]," ms")+"   •   Escrita  "+N(v[1]," ms");
        highs.Text="CPU   /   "+p.top+"\nRAM residente   /   "+p.mem+"\n"+(lastSpike??"Sem pico de quadro registrado na sessão.");
        online.Text=p.traffic+"\n"+netTest;
        disks.Text=inventory;
    }

    /// <summary>
    /// Builds the cards in display order and fills them right away, so they show values before the
    /// next evaluation.
    /// </summary>
    static void Diagnostics()
    {
        advice=Block("RECOMENDAÇÕES   /   SINAIS DE PRESSÃO");
        health=Block("PROCESSAMENTO E VÍDEO");
        pressureInfo=Block("MEMÓRIA E ARMAZENAMENTO");
        highs=Block("PROCESSOS   /   MAIORES CONSUMOS OBSERVADOS");
        online=Block("REDE   /   RECEPÇÃO + ENVIO");
        WrapPanel actions=new WrapPanel();panel.Children.Add(actions);
        actions.Children.Add(Btn("Testar roteador",PingTest,accent));
        actions.Children.Add(Btn("Banda por aplicativo   ↗",()=>NativeTool("resmon.exe"),"#2A2B36"));
        actions.Children.Add(Btn("Limites de download   ↗",()=>SystemPage("delivery-optimization-advanced"),"#2A2B36"));
        actions.Children.Add(Btn("Atualizar hardware",RefreshInventory,"#2A2B36"));
        actions.Children.Add(Btn("DPC e ISR   /   Abrir ETL",OpenEtl,"#2A2B36"));
        disks=Block("INVENTÁRIO   /   SISTEMA E VOLUMES");
        Info("O painel mostra a política do TRIM e o estado publicado pelo Windows. Uma unidade sem leitura exige diagnóstico do fabricante. O Monitor de Recursos detalha a rede por processo.",14);
        UpdateLab();
        // Starts RefreshInventory only while the inventory text still begins with "Consultando";
        // any other text is left as is.
        if(inventory.StartsWith("Consultando"))RefreshInventory();
    }

    /// <summary>
    /// Re-resolved through dataFile on every access.
    /// </summary>
    static string benchFile{get{return dataFile("benchmark-21.tsv");}}

    /// <summary>
    /// Clearing phase lets StartBench's phase guard pass again; benchLine is updated only once the
    /// benchmark view has created it.
    /// </summary>
    static void CancelBench(string why)
    {
        lightTrial=false;capture=null;
        phase=null;rounds.Clear();statusBench=why;
        if(benchLine!=null)benchLine.Text=why;
    }
    /// <summary>
    /// A missing file or an IOException yields an empty array, which fails StartBench's check of at
    /// least five lines for side B; other exceptions propagate.
    /// </summary>
    static string[] SavedBench()
    {
        try
        {
            if(File.Exists(benchFile))return File.ReadAllLines(benchFile);
        }
        catch(IOException){
        }
        return new string[0];
    }

    /// <summary>
    /// Ignored in preview or while a phase is running; needs a target game and an active session.
    /// </summary>
    static void StartBench(string side)
    {
        if(preview || phase!=null)return;
        if(target==0 || session==null){Say("notice","Abra o jogo com automação ativa e volte ao painel.");return;}
        string cena=scene.Text.Trim();
        // The label must have at least 3 characters, no tab (the file is tab-separated), and must
        // not start with =, +, - or @, characters spreadsheets treat as the start of a formula.
        if(cena.Length<3 || cena.Contains("\t") || "=+-@".Contains(cena[0])){Say("notice","Identifique cena, qualidade e resolução antes de medir.");return;}
        scenario=cena;subject=game;
        string[] recovered=SavedBench();
        // B runs only against a saved reference with at least five lines whose first two lines
        // match the current game and scene label exactly.
        if(side=="B" && (recovered.Length<5 || recovered[0]!=subject || recovered[1]!=scenario)){Say("notice","Use o mesmo jogo e a mesma identificação da referência A.");return;}
        lightPending=false;
        // Resetting focusStart to 0 restarts the 5 s in-focus wait, and clearing rounds discards
        // any earlier windows.
        phase=side;runIndex=1;focusStart=0;rounds.Clear();
        statusBench="Volte ao jogo. Após 5 s em foco, serão coletadas três janelas de 30 s.";benchLine.Text=statusBench;
    }

    /// <summary>
    /// Each batch goes to RecordSpikes, to the session, and to the capture run while one is active;
    /// with no session the batch is dropped entirely.
    /// </summary>
    static void OnFrames(List<double> times)
    {
        if(session==null)return;
        RecordSpikes(times);
        session.Add(times);
        if(capture!=null)capture.run.Add(times);
        if(times.Count>0)
        {
            // recentPeak is the worst frame in this batch; above 50 ms it is logged with the clock
            // time and the top CPU process, without inferring a cause.
            recentPeak=times.Max();
            if(recentPeak>50)lastSpike="Pico "+N(recentPeak," ms")+" às "+DateTime.Now.ToString("HH:mm:ss")+"   •   CPU próxima ao evento (sem atribuir causa)   "+ProbeData.current.top;
        }
    }

    /// <summary>
    /// For each column, returns the middle value only when exactly three runs have it: 16.2, 15.8
    /// and 17.0 sort to 15.8, 16.2, 17.0 and give 16.2; if any run lacks the value the result is
    /// null, so no metric comes from two runs.
    /// </summary>
    static double?[] Median(List<double?[]> data)
    {
        return Enumerable.Range(0,benchLabels.Length).Select(i=>
        {
            double?[] sorted=data.Select(x=>x[i]).Where(x=>x.HasValue).OrderBy(x=>x).ToArray();
            return sorted.Length==3?sorted[1]:(double?)null;
        }).ToArray();
    }
}
