/*
 * Builds and refreshes the always-on-top overlay, switches the per-user start-with-Windows entry,
 * applies the three colour themes, saves the profile and runs self-tests that render the overlay
 * to PNG files. SyncHud throws away any overlay window and rebuilds it through BuildHud. BuildHud
 * creates the labels that UpdateRun rewrites on every reading. Those labels, the trail and the
 * session are shared static state, so UpdateRun still records and publishes while hud is null but
 * skips all drawing. ApplyTheme fills the window resources that Ink, Tint, RamBar and HudColors
 * read back, so a theme change must go through it first.
 */
using System;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Management;
using System.Windows.Media.Effects;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using System.Windows.Interop;
using Microsoft.Win32;
using Path = System.IO.Path;

partial class App
{
    /// <summary>
    /// A missing reading shows as a dash; any other value gets one decimal place, so 7.96 shows as
    /// 8.0.
    /// </summary>
    static string GB(double? n){ return n==null ? "—" : n.Value.ToString("0.0"); }
    static void Rule(StackPanel host) { host.Children.Add(new Border { Background=Color("#343641"), Height=1, Margin=new Thickness(0,9,0,9) }); }

    static bool Startup()
    {
        // A missing run key counts as off. Otherwise the stored command must equal launch exactly,
        // so moving the EXE makes this false unless Delayed reports true.
        using(RegistryKey k=Registry.CurrentUser.OpenSubKey(runKey)) return k!=null && (launch.Equals(k.GetValue("ForjadosPerformance")) || Delayed());
    }
    static void ToggleStart()
    {
        try {
            // The current state decides the action, so each call flips it. DeleteValue with false
            // does not throw when the value is already gone.
            bool off=Startup();
            using(RegistryKey k=Registry.CurrentUser.CreateSubKey(runKey)) {
                if(off) k.DeleteValue("ForjadosPerformance",false); else k.SetValue("ForjadosPerformance",launch);
            }
            Page("settings");
            // The registry is read again rather than trusting the flip, so the notice reports what
            // Windows actually kept.
            Say("notice",Startup()?"Inicialização ativada para seu usuário. Mantenha o EXE nesta pasta.":"Inicialização desativada.");
        }
        catch(Exception) { Say("notice","O Windows não permitiu alterar a inicialização."); }
    }
    static void SyncHud()
    {
        // Any old overlay is closed before the checks, so turning the overlay off, entering
        // preview or losing ownsControl all leave no window behind.
        ReleaseOsd();
        El<Button>("hud").Content=overlayEnabled?"FPS  •  Ligado":"Ativar overlay FPS"; HudColors();
        if(hud!=null) { hud.Close(); hud=null; }
        if(!overlayEnabled || preview || !ownsControl) return;
        BuildHud(); hud.Show(); FollowGame();
    }
    static void BuildHud()
    {
        hud=new Window { WindowStyle=WindowStyle.None, AllowsTransparency=true, ShowActivated=false, ShowInTaskbar=false,
            ResizeMode=ResizeMode.NoResize, Topmost=true, Background=Brushes.Transparent, Left=18, Top=18, Width=354, SizeToContent=SizeToContent.Height,
            FontFamily=new System.Windows.Media.FontFamily("Segoe UI") };
        // The extended style can only be changed once a native handle exists. The code reads the
        // current bits and ORs three more flags into them, so existing bits are kept.
        hud.SourceInitialized+=delegate(object s, EventArgs e){ var h=new WindowInteropHelper((Window)s).Handle;
            const int gwl=-20; SetStyle(h,gwl,new IntPtr(ReadStyle(h,gwl).ToInt64()|0x80|0x08000000L|0x20L)); };
        StackPanel p=new StackPanel();
        hudFrame=new Border { Width=354, CornerRadius=new CornerRadius(18), BorderBrush=Color("#604B5061"), BorderThickness=new Thickness(1),
            Background=Color("#F20C0D14"), Padding=new Thickness(16,13,16,13), Child=p };
        hud.Content=hudFrame;
        StackPanel r=Line(); p.Children.Add(r);
        // A vendor mark is drawn only for AMD or NVIDIA cards. It reuses the geometry of the
        // "mark2" path on the main window, and AMD's wider logo gets 44 px instead of 27.
        if(Hardware.nv||Hardware.amd) r.Children.Add(new System.Windows.Shapes.Path { Data=El<System.Windows.Shapes.Path>("mark2").Data, Width=Hardware.amd?44:27, Height=19, Stretch=Stretch.Uniform,
            Fill=Color(Hardware.amd?"#FF405D":"#90D43D"), Margin=new Thickness(0,0,10,0) });
        // The vendor prefix is dropped so the card name fits in the 255 px left beside the mark.
        TextBlock g=Label(Hardware.gpu.Replace("AMD ","").Replace("NVIDIA ",""),15,"#F5F6FC",true); g.MaxWidth=255; r.Children.Add(g);
        StackPanel gl=Line(); gl.Margin=new Thickness(0,7,0,5); p.Children.Add(gl);
        tempLine=Label("—",13,"#A3EED4",true); tempLine.Width=118; gl.Children.Add(tempLine);
        powerLine=Label("—",13,"#FFBF82",true); powerLine.Width=108; gl.Children.Add(powerLine);
        gpuClock=Label("—",13,"#CCB7FF",true); gl.Children.Add(gpuClock);
        videoLine=Label("",13,"#BBC1D5",false); p.Children.Add(videoLine);
        // Compact mode leaves out the divider and the processor name to keep the panel short.
        if(!compact) { Rule(p); p.Children.Add(Label(Hardware.chip,14,"#F8F8FF",true)); }
        cpuLine=Label("",13,"#89C8FF",true); cpuLine.Margin=new Thickness(0,5,0,5); p.Children.Add(cpuLine);
        ramLine=Label("",13,"#C6BEFF",true); p.Children.Add(ramLine); Rule(p);
        StackPanel m=Line(); p.Children.Add(m);
        rate=Label("—",39,accent,true); m.Children.Add(rate);
        TextBlock fps=Label("FPS",13,"#BCBDCA",true); fps.Margin=new Thickness(6,13,10,0); m.Children.Add(fps);
        spark=new Canvas { Width=147, Height=38, ClipToBounds=true }; m.Children.Add(spark);
        StackPanel s=Line(); p.Children.Add(s);
        List<TextBlock> slots=new List<TextBlock>();
        foreach(string name in new[]{"MÉDIA","MÍN.","MÁX.","1% LOW"}) {
            StackPanel box=new StackPanel { Width=80 }; box.Children.Add(Label(name,10,"#9D9EAF",true));
            TextBlock v=Label("—",19,"#FAFAFD",true); box.Children.Add(v); slots.Add(v); s.Children.Add(box);
        }
        (avgLine,lowLine,highLine,oneLine)=(slots[0],slots[1],slots[2],slots[3]);
        titleLine=Label("",11,"#B5B9CC",false); titleLine.Margin=new Thickness(0,8,0,0);
        // The title line is added in both modes. Compact mode only hides the trail graph and puts
        // the FPS goal into the unit label.
        if(!compact) p.Children.Add(titleLine); else {
            spark.Visibility=Visibility.Hidden;
            fps.Text="FPS   /   "+goal+" alvo";
            p.Children.Add(titleLine);
        }
        extraLine=Label("",13,"#D5DFEA",true);
        p.Children.Add(extraLine);
        // Each Shows index switches one group of rows. Collapsed rows take no space, so the panel
        // height, which follows its content, shrinks to match.
        Action<UIElement,bool> See=(obj,on)=>obj.Visibility=on?Visibility.Visible:Visibility.Collapsed;
        See(tempLine,Shows(5)||Shows(7)); See(powerLine,Shows(11)); See(gpuClock,Shows(10));
        See(videoLine,Shows(9)); See(cpuLine,Shows(6)||Shows(4)||Shows(10)); See(ramLine,Shows(8)); See(m,Shows(0));
        // The average, minimum and maximum boxes share flag 0 with the FPS row, and only the 1%
        // low box has its own flag 1.
        for(int i=0;i<4;i++) See(s.Children[i],Shows(i==3?1:0));See(extraLine,Shows(2)||Shows(3));
        // Scale is a percentage, for example 125 gives a window width of 442.5 and a 1.25 layout
        // scale. Opacity is also a percentage out of 100.
        hud.Opacity=hudAlpha/100.0; hud.Width=354*hudScale/100.0; hudFrame.LayoutTransform=new ScaleTransform(hudScale/100.0,hudScale/100.0);
        // Fills every label right away, so a new overlay shows dashes and placeholders rather than
        // empty text.
        UpdateRun(null);
    }
    static void UpdateRun(double? fps)
    {
        // Only fresh frame data, or any data in preview, goes into the session. This keeps
        // repeated stale readings out of the averages.
        if(session!=null && (Frames.fresh || preview)) session.Record(fps);
        if(!preview && !gameProbe) Publish(fps);
        // Recording and publishing above still happen while no overlay exists.
        if(hud==null) return;
        tempLine.Text=Fmt(Hardware.temp)+" °C    •    "+Fmt(Hardware.load)+" %"; gpuClock.Text=Fmt(Hardware.gpuMHz)+" MHz";
        videoLine.Text="VRAM   "+GB(Hardware.videoUsed)+" / "+GB(Hardware.videoGB)+" GB    •    "+Fmt(Hardware.vramMHz)+" MHz    "+(Hardware.vtype=="VRAM"?"":Hardware.vtype);
        cpuLine.Text="CPU   "+Fmt(DisplayCpu)+" %    •    "+Fmt(Hardware.cpuMHz)+" MHz    •    "+Environment.ProcessorCount+" threads";
        ramLine.Text="RAM   "+GB(Hardware.used)+" / "+GB(Hardware.gb)+" GB    •    "+Fmt(DisplayRam)+" %    •    "+Hardware.speed;
        powerLine.Text=Hardware.powerName+"   "+Fmt(Hardware.watts)+" W"; rate.Text=Fmt(fps);
        // The FPS number turns green once it reaches the goal, for example 60 against a goal of
        // 60, and uses the accent colour otherwise.
        rate.Foreground=Color(fps!=null && fps>=goal?"#4AE0AC":accent);
        avgLine.Text=Fmt(session==null?null:session.Avg); lowLine.Text=Fmt(session==null?null:session.min);
        highLine.Text=Fmt(session==null?null:session.max); oneLine.Text=Fmt(session==null?null:session.Low);
        HudMetrics(fps);
        // Status priority: no target process, then a blocked ETW session, then the frame source's
        // own state while there is no FPS, and only then the game name.
        titleLine.Text=(target==0?"Aguardando jogo":Frames.blocked?"Sem permissão ETW":!fps.HasValue?Frames.state:GameTitle(game))+"     /     Meta "+goal+" FPS";
        // Only fresh samples extend the trail, which keeps the last 36; at 4 px apart that is 140
        // px, inside the 147 px canvas.
        if(fps!=null && Frames.fresh) { trail.Add(fps.Value); if(trail.Count>36) trail.RemoveAt(0); }
        spark.Children.Clear();
        // The vertical scale uses the larger of the goal and the trail peak. With goal 60 and peak
        // 120, a value of 60 sits at y 19.5 and 120 at y 3 on the 38 px canvas.
        if(trail.Count>1 && !compact) { double max=Math.Max(goal,trail.Max());
            Polyline line=new Polyline { Stroke=Color(accent), StrokeThickness=2 };
            for(int i=0;i<trail.Count;i++) line.Points.Add(new System.Windows.Point(i*4, 36-trail[i]*33/max));
            spark.Children.Add(line); }
    }

    static void SelfCheck()
    {
        // The test treats Add input as frame times in milliseconds. 99 frames of 10 ms plus one of
        // 50 ms are 100 frames in 1040 ms, an average of 96.153846. The 50 ms frame gives a 1% low
        // of 20.
        Run test=new Run { title="QA", plan="QA" }; test.Add(Enumerable.Repeat(10.0,99).Concat(new[]{50.0}).ToList());
        if(test.Low!=20 || Math.Abs(test.Avg.Value-96.153846)>.001) throw new Exception("FPS");
        // Zero opacity lets the overlay lay itself out and render without being visible on screen.
        BuildHud(); hud.ShowActivated=false; hud.Opacity=0; hud.Show(); hud.UpdateLayout();
        var bitmap=new RenderTargetBitmap(354, (int)Math.Ceiling(hudFrame.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(hudFrame); var encoder=new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using(var f=File.Create(Path.Combine(Energy.dir,"Overlay.png"))) encoder.Save(f);
        string p=Path.Combine(Energy.dir,"teste.txt");
        // The log records the live extended style as hex next to the label texts, so the window
        // flags and the formatting can be checked from the file.
        File.WriteAllText(p,"HUD "+ReadStyle(new WindowInteropHelper(hud).Handle,-20).ToInt64().ToString("X")+" | "+powerLine.Text+" | "+tempLine.Text+" | avg "+test.Avg+" low "+test.Low);
        File.AppendAllText(Path.Combine(Energy.dir,"teste.txt")," | "+cpuLine.Text+" | "+ramLine.Text+" | "+videoLine.Text+" | "+gpuClock.Text);
        session=new Run { title="QA", plan="Simulado" };
        foreach(int i in new[]{95,117,129,120,100,130,88,116,125,114,120,110,90,104,97,120,123,130,111,89,93,128,138,151,121,130,96,141,135,149,136,119,126,132,128,138}){
            // Each value adds i frames of 1000/i ms, one second at i FPS. The 36 seconds exactly
            // fill the trail.
            session.Add(Enumerable.Repeat(1000.0/i,i).ToList()); UpdateRun(i);}
        titleLine.Text="FPS SIMULADOS    /    TESTE DE INTERFACE"; hud.UpdateLayout();
        bitmap=new RenderTargetBitmap(354, (int)Math.Ceiling(hudFrame.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(hudFrame); encoder=new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using(var f=File.Create(Path.Combine(Energy.dir,"Exemplo.png"))) encoder.Save(f);
        FinishRun();
        // The expected log fields follow from the simulated data: 4289 frames over 36 seconds
        // average 119. The slowest second, 88, sets both the minimum and the 1% low, and 151 is
        // the peak.
        hud.Close(); hud=null; if(Logs().Length==0 || !Logs().Last().Contains(";119;88;88;151;")) throw new Exception("Histórico");
    }
    static void CheckProfile(string output)
    {
        // The check depends on the account page holding exactly four text boxes in this order:
        // nickname, favourite game, goal, note.
        Page("account"); var controls=Descendants(panel).OfType<TextBox>().ToList(); if(controls.Count!=4) throw new Exception("Perfil");
        controls[0].Text="Storm"; controls[1].Text="Counter-Strike 2"; controls[2].Text="165";
        controls[3].Text="Competitivo   •   1080p";
        Button save=Descendants(panel).OfType<Button>().First(x=>x.Content.ToString()=="Salvar perfil"); save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The goal is set to 30 on purpose, so reading it back as 165 proves it came from disk and
        // not from memory.
        goal=30; ReadExtras();
        if(goal!=165 || favorite!="Counter-Strike 2" || File.ReadAllLines(prefs)[0]!="Storm") throw new Exception("Perfil local");
        w.UpdateLayout(); Shot(output+"profile.png");
    }
    static void LoadTheme()
    { int v; string p=dataFile("tema.txt"); if(!preview && File.Exists(p) && int.TryParse(File.ReadAllText(p),out v) && v>=0 && v<3) theme=v; }
    static Brush Ink(string key) { return (Brush)w.Resources[key]; }
    static string PlotColor(int i) { return Ink(i==1 ? "Ram" : "Accent").ToString(); }
    static Color Tone(string s) { return ((SolidColorBrush)Color(s)).Color; }
    static Brush Highlight() { return new LinearGradientBrush(Tone(theme==1?"#77787C":"#C41327"), Tone(theme==1?"#38383A":"#630914"), 65); }
    /// <summary>
    /// Each palette has 13 colours that match the 13 keys by position. The themes are separated by
    /// "|" and indexed by theme.
    /// </summary>
    static void ApplyTheme() { string[] palettes=("0C0D11 111116 F9F9FC C4C5CF 37373F 202127 FF334B B097FF A4D7F3 441921 1B0E14 23242A 111216|"
        +"0B0B0C 111112 F8F8F8 CBCBCD 39393C 212123 EEEEEF EEEEF0 E0E0E1 29292B 101012 252526 111112|"
        +"F4EFED FBF7F5 201D20 504D56 D2CAC9 EAE4E3 C91229 7550B9 386886 FADFDA FFF9F7 FFFFFF F5F0EF").Split('|'), keys="Base Side Text Muted Edge ButtonBg Accent Ram Blue RedA RedB Top Bottom".Split();
        // Keys 9 and 10 (RedA, RedB) are stored as Color values, not brushes, so code that reads
        // them must cast to Color.
        string[] v=palettes[theme].Split(); for(int i=0;i<keys.Length;i++) w.Resources[keys[i]]=i==9||i==10 ? (object)Tone("#"+v[i]) : Color("#"+v[i]);
        w.Resources["Tile"]=new LinearGradientBrush(Tone(Ink("Top").ToString()), Tone(Ink("Bottom").ToString()), 57);
        // The grey theme turns the brand image into 8-bit greyscale. The others keep it in colour.
        El<Button>("profile").Background=Highlight(); El<Border>("brand").Background=new ImageBrush(theme==1?new FormatConvertedBitmap(brandImage,PixelFormats.Gray8,null,0):brandImage){Stretch=Stretch.UniformToFill};
        if(Hardware.amd||Hardware.nv) El<System.Windows.Shapes.Path>("mark2").Fill=theme==1?Ink("Text"):(Hardware.amd?Ink("Accent"):Color("#76B900")); HudColors();
        // Resets the cached ring flags and the last plot marker after the palette has changed.
        Array.Clear(ringReady,0,4); lastPlot=-1000; }
    static void HudColors() { Button b=El<Button>("hud"); b.Foreground=overlayEnabled?Brushes.White:Ink("Text"); b.Background=overlayEnabled?Color("#156554"):Ink("ButtonBg"); }
    /// <summary>
    /// The track is 4 px narrower than the canvas and never negative. The fill is clamped to 0..100
    /// %, so on a 204 px track 50 % gives 102 px.
    /// </summary>
    static void RamBar(Canvas c, double percent) { double width=Math.Max(0,c.ActualWidth-4);
        Border track=new Border { Width=width, Height=12, Background=Ink("Edge"), CornerRadius=new CornerRadius(6) };
        Canvas.SetLeft(track,2); Canvas.SetTop(track,25); c.Children.Add(track);
        Border fill=new Border { Width=width*Math.Max(0,Math.Min(1,percent/100)), Height=12, CornerRadius=new CornerRadius(6),
            Background=new LinearGradientBrush(Tone(Ink("Ram").ToString()), Tone(theme==1?"#999999":"#8250DB"), 90) };
        Canvas.SetLeft(fill,2); Canvas.SetTop(fill,25); c.Children.Add(fill); }
    /// <summary>
    /// Preview changes the theme without saving it. Redrawing the current tab lets the new
    /// resources reach controls that were already built.
    /// </summary>
    static void SelectTheme(int n)
    { if(!preview) File.WriteAllText(dataFile("tema.txt"),n.ToString()); theme=n; ApplyTheme(); Page(tab); DrawLive(); }
    /// <summary>
    /// n copies i because each click lambda would otherwise capture the shared loop variable and
    /// select theme 3.
    /// </summary>
    static void ThemeSettings() { Info("Tema do painel",22); StackPanel themes=Line(); El<StackPanel>("controls").Children.Add(themes); for(int i=0;i<3;i++) { int n=i;
        // Tagging the buttons with "theme" makes Tint skip them and keeps their selected or
        // unselected look.
        Button b=Btn((i==theme?"✓   ":"")+looks[i],()=>SelectTheme(n),"#2A2B36"); b.Height=48; b.Width=205; b.Background=i==theme?Highlight():Ink("ButtonBg"); b.Foreground=i==theme?Brushes.White:Ink("Text"); b.Tag="theme"; themes.Children.Add(b);} Info("Temperatura da CPU  •  "+CpuThermal.Status(),14); }
    static void Tint(DependencyObject parent) {
        // Theme 0 matches the colours the controls are built with, so there is nothing to tint.
        if(theme==0) return;
        foreach(object child in LogicalTreeHelper.GetChildren(parent)) { FrameworkElement e=child as FrameworkElement; if(e==null || object.Equals(e.Tag,"theme")) continue;
            CheckBox ch=e as CheckBox; if(ch!=null) ch.Foreground=Ink("Text");
            TextBox t=e as TextBox; if(t!=null) { t.Foreground=Ink("Text"); t.CaretBrush=Ink("Text"); }
            Button b=e as Button;
            // A fairly bright, opaque button counts as highlighted. Only the grey theme swaps its
            // background for the gradient, and both non-default themes make its text white.
            if(b!=null) { SolidColorBrush bg=b.Background as SolidColorBrush; if(bg!=null && bg.Color.A!=0 && (bg.Color.R>64 || bg.Color.G>64 || bg.Color.B>89)) {
                // Other opaque buttons take the theme's button colours. Transparent buttons are
                // left as they are.
                if(theme==1) b.Background=Highlight(); b.Foreground=Brushes.White; } else if(bg!=null && bg.Color.A!=0) { b.Background=Ink("ButtonBg"); b.Foreground=Ink("Text"); } }
            // Only fully opaque, very dark boxes are treated as panel backgrounds and recoloured.
            Border box=e as Border; if(box!=null && box.Background is SolidColorBrush) { Color c=((SolidColorBrush)box.Background).Color; if(c.A==255 && c.R<55 && c.G<55 && c.B<75) box.Background=Ink("ButtonBg"); }
            TextBlock text=e as TextBlock;
            if(text!=null && text.Foreground is SolidColorBrush && text.Parent is Panel) { Color tc=((SolidColorBrush)text.Foreground).Color;
                // Light text inside panels is remapped: near-white text (red and green at least
                // 220) gets the main text colour and other light text the muted one. Dark text is
                // kept.
                if(tc.R>=130 || tc.G>=100 || tc.B>=140) text.Foreground=tc.R>=220 && tc.G>=220 ? Ink("Text") : Ink("Muted"); }
            Tint(e);
        }
    }
    /// <summary>
    /// Each non-default theme is captured on the home, overlay and settings pages. The run ends
    /// back on theme 0, which is also saved unless in preview.
    /// </summary>
    static void PreviewThemes(string path) { for(int i=1;i<=2;i++) { SelectTheme(i); Shot(path+i+".png"); Page("overlayPro"); Shot(path+i+"overlay.png"); Page("settings"); Shot(path+i+"settings.png"); Page("home");} SelectTheme(0); }
    static string prefs { get { return Path.Combine(Energy.dir,"perfil.txt"); } }
    static string exe { get { return Assembly.GetExecutingAssembly().Location; } }
    /// <summary>
    /// Quoting the path keeps folders with spaces as one argument, and Startup compares against
    /// this exact string.
    /// </summary>
    static string launch { get { return "\""+exe+"\" --tray"; } }
    static void SaveProfile() { File.WriteAllLines(prefs, new[]{nickname,background.ToString(),motion.ToString()}.Concat(approved)); }
    /// <summary>
    /// The initial is the first text element, not the first char, so a letter made of a surrogate
    /// pair or with a combining mark stays whole.
    /// </summary>
    static void User() { ShowAvatar(); Say("alias",nickname); Say("letter",StringInfo.GetNextTextElement(nickname).ToUpper()); }
    /// <summary>
    /// The state is restored before Activate, so a minimized window comes back to the front.
    /// </summary>
    static void Open() { w.Show(); w.WindowState=WindowState.Normal; w.Activate(); }
    static void Hide() { w.WindowState=WindowState.Minimized; w.Hide(); }
}
