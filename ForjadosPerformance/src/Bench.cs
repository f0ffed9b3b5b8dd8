/*
 * Builds, but does not show, a small window with a bar sliding back and forth. Uneven motion of
 * the bar makes dropped frames visible.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

public class Bench
{
    public static Window Animate()
    {
        var box = new Border { Width = 44, Height = 8, Background = Brushes.Crimson, CornerRadius = new CornerRadius(4) };
        var t = new TranslateTransform();
        box.RenderTransform = t;
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new TextBlock { Text = "FORJADOS    •    Teste de quadros", HorizontalAlignment = HorizontalAlignment.Center, Foreground = Brushes.White, Margin = new Thickness(10) });
        panel.Children.Add(box);
        // ShowActivated is false, so the window does not take focus from the main window when the
        // caller shows it.
        var w = new Window
        {
            Title = "Teste de FPS", Width = 360, Height = 140,
            Background = new SolidColorBrush(Color.FromRgb(20, 20, 28)),
            Content = panel, WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize, ShowActivated = false
        };
        // The bar moves from -130 to 130 px in 1 s and then back, a 2 s cycle that repeats until
        // the window closes.
        t.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-130, 130, TimeSpan.FromSeconds(1)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        w.Closed += delegate { t.BeginAnimation(TranslateTransform.XProperty, null); };
        return w;
    }
}
