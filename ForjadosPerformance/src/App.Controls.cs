/*
 * Small builders shared by every page (buttons, labels, rows, cards, sizes), the home cards' ring
 * gauges and the avatar. Colours come in as hex strings and sizes in points, as the pages pass them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

partial class App
{
    static readonly List<double>[] series = { new List<double>(), new List<double>(), new List<double>(), new List<double>() };
    static readonly bool[] ringReady = new bool[4];
    static readonly double?[] ringLast = new double?[4];

    static Button Btn(string text, Action click, string hex)
    {
        Button b = new Button { Content = text, Background = Color(hex), Foreground = Brushes.White, FontSize = 14, Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0, 0, 10, 10), BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
        b.Click += (s, e) => click();
        return b;
    }
    static TextBlock Label(string text, double size, string hex, bool bold)
    {
        return new TextBlock { Text = text, FontSize = size, Foreground = Color(hex), FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    }
    static StackPanel Line() { return new StackPanel { Orientation = Orientation.Horizontal }; }
    static Border Card(UIElement child, string hex, double radius)
    {
        return new Border { Child = child, Background = Color(hex), CornerRadius = new CornerRadius(radius), Padding = new Thickness(16, 13, 16, 13), Margin = new Thickness(0, 0, 10, 12) };
    }
    /// <summary>
    /// Binary units with one decimal: 1610612736 gives "1.5 GB".
    /// </summary>
    static string Size(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" }; double v = bytes; int u = 0;
        while (Math.Abs(v) >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
        return v.ToString(u == 0 ? "0" : "0.0") + " " + units[u];
    }
    /// <summary>
    /// Log text for a reading: the value in invariant culture, or "null" when it is missing.
    /// </summary>
    static string Nullable(object v) { return v == null ? "null" : Convert.ToString(v, CultureInfo.InvariantCulture); }
    static bool Confirm(string text) { return MessageBox.Show(w, text, "Forjados", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes; }
    static void NativeTool(string exe)
    {
        try { Process.Start(new ProcessStartInfo(System.IO.Path.Combine(Environment.SystemDirectory, exe)) { UseShellExecute = true }); }
        catch (Exception) { Say("notice", "Ferramenta indisponível neste Windows."); }
    }
    static void SystemPage(string page)
    {
        try { Process.Start(new ProcessStartInfo("ms-settings:" + page) { UseShellExecute = true }); }
        catch (Exception) { Say("notice", "Essa página não está disponível nesta versão do Windows."); }
    }

    /// <summary>
    /// Draws card i's gauge into its "ring" canvas: a full track and an arc for the share of 100 %,
    /// or of the larger of 60 and the FPS goal for card 3. A missing value leaves only the track.
    /// </summary>
    static void Ring(int i, double? value, string color)
    {
        Canvas c = El<Canvas>("ring" + i); c.Children.Clear();
        double r = 24, x = 29, y = 29;
        Ellipse track = new Ellipse { Width = 2 * r, Height = 2 * r, Stroke = Ink("Edge"), StrokeThickness = 6 };
        Canvas.SetLeft(track, x - r); Canvas.SetTop(track, y - r); c.Children.Add(track);
        if (value == null) return;
        double share = Math.Max(0, Math.Min(1, value.Value / (i == 3 ? Math.Max(60, goal) : 100)));
        if (share <= 0) return;
        if (share >= 1) { Ellipse full = new Ellipse { Width = 2 * r, Height = 2 * r, Stroke = Color(color), StrokeThickness = 6 }; Canvas.SetLeft(full, x - r); Canvas.SetTop(full, y - r); c.Children.Add(full); return; }
        double a = share * 2 * Math.PI;
        PathFigure arc = new PathFigure { StartPoint = new Point(x, y - r) };
        arc.Segments.Add(new ArcSegment(new Point(x + r * Math.Sin(a), y - r * Math.Cos(a)), new System.Windows.Size(r, r), 0, share > .5, SweepDirection.Clockwise, true));
        c.Children.Add(new System.Windows.Shapes.Path { Data = new PathGeometry(new[] { arc }), Stroke = Color(color), StrokeThickness = 6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
    }

    /// <summary>
    /// Paints a round avatar: the photo when there is one, otherwise the accent colour behind the
    /// name's first letter.
    /// </summary>
    static void Avatar(Border face, TextBlock letter, BitmapSource photo, string hex, string name)
    {
        face.Background = photo != null ? new ImageBrush(photo) { Stretch = Stretch.UniformToFill } : Color(hex);
        letter.Text = name.Trim() == "" ? "" : StringInfo.GetNextTextElement(name.Trim()).ToUpper();
        letter.Visibility = photo == null ? Visibility.Visible : Visibility.Collapsed;
    }
    static void ShowAvatar() { Avatar(El<Border>("avatar"), El<TextBlock>("letter"), CurrentImage(), accent, nickname); }
    /// <summary>
    /// The stored picture, or null when there is none or it no longer decodes.
    /// </summary>
    static BitmapSource CurrentImage() { try { return File.Exists(picture) ? Photo(picture) : null; } catch (Exception) { return null; } }
    /// <summary>
    /// Decodes a JPG or PNG fully while the file is open, at most 512 px wide, and freezes it.
    /// </summary>
    static BitmapSource Photo(string path)
    {
        using (FileStream s = File.OpenRead(path))
        {
            BitmapImage x = new BitmapImage(); x.BeginInit(); x.StreamSource = s; x.CacheOption = BitmapCacheOption.OnLoad; x.DecodePixelWidth = 512; x.EndInit(); x.Freeze(); return x;
        }
    }
}
