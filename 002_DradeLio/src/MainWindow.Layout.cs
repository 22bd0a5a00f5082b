using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace DradeLio;

/// <summary>The window's layout: every control MainWindow declares, wired to the method that exists for it.</summary>
public sealed partial class MainWindow
{
    Control Build()
    {
        Foreground = new SolidColorBrush(Parchment);

        _progress.Minimum = 0;
        _progress.Maximum = 1000;
        _progress.Height = 8;
        _progress.Foreground = new SolidColorBrush(Gold);

        _main.Classes.Add("main");
        _main.Click += async (_, _) => await OnMainAsync();

        Link(_changeFolder, "Change folder", () => _ = ChangeFolderAsync());
        Link(_verify, "Verify files", () => _ = RefreshAsync(fullVerify: true));
        Link(_openFolder, "Open folder", OpenGameFolder);

        _dontKeep.Content = "Don't keep me signed in";
        _dontKeep.FontSize = 13;
        _dontKeep.IsChecked = !_env.Settings.KeepSignedIn;
        _dontKeep.IsCheckedChanged += (_, _) =>
        {
            _env.Settings.KeepSignedIn = _dontKeep.IsChecked != true;
            _env.Save();
        };

        _realmDot.Width = _realmDot.Height = 10;
        _realmDot.CornerRadius = new CornerRadius(5);
        _realmDot.Background = new SolidColorBrush(Dim);
        _realmDot.VerticalAlignment = VerticalAlignment.Center;
        _acctButtons.Orientation = Orientation.Horizontal;
        _acctButtons.Spacing = 8;

        foreach (var (text, size) in new[] { (_status, 28.0), (_notesTitle, 18.0) })
        {
            text.FontFamily = Cinzel;
            text.FontSize = size;
            text.Foreground = new SolidColorBrush(Gold);
        }
        foreach (var text in new[] { _detail, _realm, _versions, _acctNote })
        {
            text.Foreground = new SolidColorBrush(Dim);
            text.FontSize = 14;
        }
        foreach (var text in new[] { _detail, _notes, _acctText, _acctNote })
            text.TextWrapping = TextWrapping.Wrap;
        _notes.FontSize = 15;
        _acctText.FontSize = 15;

        var header = new StackPanel
        {
            Margin = new Thickness(40, 28, 40, 0),
            Children =
            {
                new TextBlock { Text = "Elrivia Online", FontFamily = Cinzel, FontSize = 40, FontWeight = FontWeight.Bold, Foreground = new SolidColorBrush(Gold) },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _realmDot, _realm } },
            },
        };

        var notes = new Border
        {
            Width = 340,
            Margin = new Thickness(0, 24, 40, 16),
            Padding = new Thickness(20),
            CornerRadius = new CornerRadius(6),
            Background = Gradient(new RelativePoint(0, 0, RelativeUnit.Relative), new RelativePoint(0, 1, RelativeUnit.Relative), (0, 200), (1, 120)),
            BorderBrush = new SolidColorBrush(GoldDeep),
            BorderThickness = new Thickness(1),
            Child = new DockPanel
            {
                Children =
                {
                    Dock(_notesTitle, Avalonia.Controls.Dock.Top),
                    new ScrollViewer { Margin = new Thickness(0, 12, 0, 0), Content = _notes },
                },
            },
        };

        var account = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 28, 0, 0),
            Children = { _acctText, _acctButtons, _dontKeep, _acctNote },
        };

        var play = new StackPanel
        {
            Margin = new Thickness(40, 40, 32, 16),
            Spacing = 10,
            Children = { _status, _detail, _progress, _main, account },
        };

        var footer = new DockPanel
        {
            Margin = new Thickness(40, 0, 32, 12),
            Children =
            {
                Dock(new StackPanel { Orientation = Orientation.Horizontal, Children = { _changeFolder, _verify, _openFolder } }, Avalonia.Controls.Dock.Right),
                new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { _versions } },
            },
        };

        return new DockPanel
        {
            Background = Gradient(new RelativePoint(0, 0, RelativeUnit.Relative), new RelativePoint(1, 1, RelativeUnit.Relative), Color.Parse("#1c1610"), Color.Parse("#0d0b09")),
            Children =
            {
                Dock(header, Avalonia.Controls.Dock.Top),
                Dock(footer, Avalonia.Controls.Dock.Bottom),
                Dock(notes, Avalonia.Controls.Dock.Right),
                play,
            },
        };
    }

    void AddStyles()
    {
        Styles.Add(MakeStyle(s => s.OfType<Button>().Class("main"),
            (Button.BackgroundProperty, Gradient(new RelativePoint(0, 0, RelativeUnit.Relative), new RelativePoint(0, 1, RelativeUnit.Relative), Gold, GoldDeep)),
            (Button.ForegroundProperty, new SolidColorBrush(Color.Parse("#1a1206"))),
            (Button.FontFamilyProperty, Cinzel),
            (Button.FontSizeProperty, 22.0),
            (Button.FontWeightProperty, FontWeight.Bold),
            (Button.WidthProperty, 240.0),
            (Button.HeightProperty, 56.0),
            (Button.MarginProperty, new Thickness(0, 8, 0, 0)),
            (Button.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            (Button.VerticalContentAlignmentProperty, VerticalAlignment.Center)));
        // Fluent paints a hovered button from its template; the main button keeps its own colours.
        Styles.Add(MakeStyle(s => s.OfType<Button>().Class("main").Class(":pointerover").Template().OfType<ContentPresenter>(),
            (ContentPresenter.BackgroundProperty, Gradient(new RelativePoint(0, 0, RelativeUnit.Relative), new RelativePoint(0, 1, RelativeUnit.Relative), Parchment, Gold)),
            (ContentPresenter.ForegroundProperty, new SolidColorBrush(Color.Parse("#1a1206")))));
        Styles.Add(MakeStyle(s => s.OfType<Button>().Class("link"),
            (Button.BackgroundProperty, Brushes.Transparent),
            (Button.ForegroundProperty, new SolidColorBrush(Gold))));
        Styles.Add(MakeStyle(s => s.OfType<Button>().Class("acct"),
            (Button.BackgroundProperty, new SolidColorBrush(Color.Parse("#2a2218"))),
            (Button.ForegroundProperty, new SolidColorBrush(Parchment)),
            (Button.BorderBrushProperty, new SolidColorBrush(GoldDeep)),
            (Button.BorderThicknessProperty, new Thickness(1))));
    }
}
