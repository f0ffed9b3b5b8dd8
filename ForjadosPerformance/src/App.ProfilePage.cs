/*
 * Builds the profile editor page: a banner preview with avatar, name, bio, favourite game and FPS
 * goal, a row of text fields, photo and colour pickers, and a save action. Edits live only in the
 * text boxes and in the local photo and chosen variables. One update closure repaints the preview
 * from them after every keystroke, photo change or colour click. Only the save action copies them
 * into the shared profile fields, writes the picture and profile, and rebuilds the current tab.
 */
using System;
using System.Diagnostics.Tracing;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

partial class App
{
    /// <summary>
    /// Adds a titled, card-wrapped text box to the given panel and returns the inner TextBox so the
    /// caller can read its text and hook TextChanged; max caps the typed length and width sets the
    /// whole block's width.
    /// </summary>
    static TextBox Field(StackPanel p, string title, string val, int max, int width)
    {
        var outer = new StackPanel { Margin = new Thickness(0, 0, 15, 10), Width = width };
        outer.Children.Add(Label(title, 13, "#AFB1C5", false));
        var box = new TextBox
        {
            Text = val, MaxLength = max, Foreground = Brushes.White,
            CaretBrush = Brushes.White, FontSize = 15, VerticalContentAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Height = 34
        };
        var field = Card(box, "#242631", 5);
        field.Padding = new Thickness(11, 3, 11, 3);
        field.Margin = new Thickness(0, 6, 0, 0);
        outer.Children.Add(field);
        p.Children.Add(outer);
        return box;
    }

    static void ProfilePage()
    {
        // Working copies of the picture and accent; they change only here until the save action
        // assigns them back.
        BitmapSource photo = CurrentImage();
        string chosen = accent;
        var t = new Grid { Height = 140, ClipToBounds = true };
        var band = Card(t, "#191A20", 15);
        var art = new Canvas { ClipToBounds = true };
        t.Children.Add(art);
        // Draws 34 faint curves whose points shift with i, giving a fanned pattern; the canvas
        // clips whatever falls outside the 140-pixel band.
        for (int i = 0; i < 34; i++) {
            art.Children.Add(new System.Windows.Shapes.Path {
                Data = Geometry.Parse("M 470," + (170 + i * 2) + " Q 675," + (20 - i * 4) + " 740," + (92 - i * 3) + " T 1090,-60"),
                Stroke = Brushes.White, Opacity = .17, StrokeThickness = 1
            });
        }
        panel.Children.Add(band);

        var plate = Line();
        plate.Margin = new Thickness(15, 0, 0, 0);
        t.Children.Add(plate);
        // These labels start empty and are filled by the first update() call below.
        var initial = Label("", 38, "#FFFFFF", true);
        initial.HorizontalAlignment = HorizontalAlignment.Center;
        var face = new Border { Width = 94, Height = 94, CornerRadius = new CornerRadius(47), Child = initial,
            BorderBrush = Color("#90FFFFFF"), BorderThickness = new Thickness(2) };
        plate.Children.Add(face);
        var identity = new StackPanel { Margin = new Thickness(22, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Width = 460 };
        var name = Label("", 30, "#FFFFFF", true);
        var tag = Label("", 15, "#DDDDEA", false);
        var tagline = Label("", 13, "#C6C8D6", false);
        tag.Margin = new Thickness(0, 4, 0, 9);
        identity.Children.Add(name);
        identity.Children.Add(tag);
        identity.Children.Add(tagline);
        plate.Children.Add(identity);
        var stamp = Label("", 24, "#FFFFFF", true);
        stamp.HorizontalAlignment = HorizontalAlignment.Right;
        stamp.Margin = new Thickness(0, 0, 32, 0);
        t.Children.Add(stamp);

        var form = Line();
        panel.Children.Add(form);
        var nick = Field(form, "Nome de jogador", nickname, 24, 270);
        var fav = Field(form, "Jogo favorito", favorite, 32, 270);
        var fps = Field(form, "Meta de FPS", goal.ToString(), 4, 135);
        var desc = Field(panel, "Sobre mim", bio, 64, 710);
        ((FrameworkElement)((FrameworkElement)desc.Parent).Parent).HorizontalAlignment = HorizontalAlignment.Left;
        // Repaints the preview from the current texts, photo and colour; blank bio and favourite
        // fall back to fixed text, and the FPS text is shown unvalidated, so typing "abc" shows
        // "abc FPS" until save rejects it.
        Action update = () => {
            band.Background = new LinearGradientBrush(((SolidColorBrush)Color("#1F2029")).Color, ((SolidColorBrush)Color(chosen)).Color, 12);
            Avatar(face, initial, photo, chosen, nick.Text);
            name.Text = nick.Text;
            tag.Text = string.IsNullOrWhiteSpace(desc.Text) ? "Forjados Performance" : desc.Text;
            tagline.Text = (string.IsNullOrWhiteSpace(fav.Text) ? "Jogos" : fav.Text) + "    /    " + Hardware.gpu;
            stamp.Text = fps.Text + " FPS";
        };
        // Any keystroke in the four fields refreshes the whole preview.
        foreach (var box in new[] { nick, fav, fps, desc }) box.TextChanged += (s, e) => update();

        var chooser = Line();
        panel.Children.Add(chooser);
        chooser.Children.Add(Btn("Escolher foto", () => {
            var picker = new Microsoft.Win32.OpenFileDialog {
                Filter = "Foto|*.png;*.jpg;*.jpeg"
            };
            if (picker.ShowDialog(w) != true) return;
            try {
                // Files over 12,000,000 bytes throw into the same catch as unreadable images, so
                // both cases show the one size-and-format message.
                if (new FileInfo(picker.FileName).Length > 12000000) throw new IOException();
                photo = Photo(picker.FileName);
                update();
            } catch (Exception) {
                Say("notice", "Use uma foto JPG ou PNG de até 12 MB.");
            }
        }, "#2A2B36"));
        chooser.Children.Add(Btn("Usar inicial", () => { photo = null; update(); }, "#2A2B36"));
        // Each swatch button only sets chosen and repaints; nothing is stored until save.
        foreach (var color in colors) {
            var b = Btn("", () => { chosen = color; update(); }, color);
            b.Width = 38; b.ToolTip = "Aplicar cor";
            chooser.Children.Add(b);
        }
        update();
        ActionButton("Salvar perfil", true, () => {
            int meta;
            // Rejects non-numeric goals, values outside 30 to 1000 and blank names; "25" or ""
            // fail, "144" passes.
            if (!int.TryParse(fps.Text, out meta) || meta < 30 || meta > 1000 || string.IsNullOrWhiteSpace(nick.Text)) {
                Say("notice", "Preencha o nome e defina uma meta de 30 a 1000 FPS.");
                return;
            }
            try {
                // No photo deletes the stored picture; otherwise the image is re-encoded as PNG
                // whatever its source format.
                if (photo == null) { if (File.Exists(picture)) File.Delete(picture); }
                else {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(photo));
                    using (var file = File.Create(picture)) encoder.Save(file);
                }
                // Shared fields are assigned only after the picture step, so an IOException there
                // leaves the stored profile values untouched.
                nickname = nick.Text.Trim();
                favorite = fav.Text.Trim();
                bio = desc.Text.Trim();
                goal = meta;
                accent = chosen;
                SaveProfile();
                SaveExtras();
                // After saving, the current tab is rebuilt from the new values.
                User(); SyncHud(); Page(tab);
                Say("notice", "Perfil salvo neste computador. A meta é uma referência visual para o overlay.");
            } catch (IOException) {
                Say("notice", "Não foi possível salvar o perfil. Confira a pasta local.");
            }
        });
    }
}
