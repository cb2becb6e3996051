/*
 * Adds a TagSync tab to AutoCAD's ribbon, either at once or when the ribbon first initializes, and
 * tries again whenever the workspace changes. Each button's icon is drawn into 32 px and 16 px
 * bitmaps from the same drawing callback. Every click goes through one shared command handler,
 * which reads the command name stored on the button and sends it to the active document. Add looks
 * the tab up by TabId first, so calling it repeatedly is harmless.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;

namespace TagSync;

/// <summary>
/// TagSync adds a "TagSync" tab to AutoCAD's ribbon: buttons whose handler execs the AutoCAD
/// command. Icons are drawn in code (no embedded image resources to manage or get wrong).
/// A failure here must never break the plugin, so the caller wraps Ribbon.Start() in try/catch.
/// </summary>
internal static class Ribbon
{
    private const string TabId = "TAGSYNC_TAB";

    public static void Start()
    {
        // Early in startup the ribbon may not exist yet, so adding the tab waits for the first
        // ItemInitialized event that finds it created.
        if (ComponentManager.Ribbon != null) Add();
        else ComponentManager.ItemInitialized += OnItemInitialized;

        // Re-add when the workspace changes, in case the ribbon was rebuilt.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged += (_, e) =>
        {
            // A workspace switch can rebuild the ribbon without the tab; Add's lookup by TabId
            // keeps an unchanged ribbon from getting a second copy.
            if (e.Name.Equals("WSCURRENT", StringComparison.OrdinalIgnoreCase)) Add();
        };
    }

    private static void OnItemInitialized(object? sender, RibbonItemEventArgs e)
    {
        if (ComponentManager.Ribbon == null) return;
        // Unsubscribes before adding so that later item initializations don't run Add again.
        ComponentManager.ItemInitialized -= OnItemInitialized;
        Add();
    }

    // Icon colours: door tags green, window tags blue, the other buttons grey.
    private static readonly Color Door = Color.FromRgb(46, 160, 67);
    private static readonly Color Window = Color.FromRgb(47, 111, 214);
    private static readonly Color Neutral = Color.FromRgb(90, 99, 110);

    private static void Add()
    {
        var ribbon = ComponentManager.Ribbon;
        // The FindTab check is what makes Add safe to call from both the startup path and every
        // WSCURRENT change.
        if (ribbon == null || ribbon.FindTab(TabId) != null) return;

        var tab = new RibbonTab { Title = "TagSync", Id = TabId };

        tab.Panels.Add(Panel("Tags",
            Large("Door Tag", "DTAG", "Place door tags. Each click adds the next number.", DrawCircle(Door)),
            Large("Window Tag", "WTAG", "Place window tags. Each click adds the next number.", DrawHexagon(Window)),
            Large("Renumber", "TAGRENUM", "Renumber tags by pick order, by position, or close gaps.", DrawGlyph("1\u21922", Neutral, 0.38)),
            Large("Tag Data", "TAGDATA", "Fill in size, type, hardware and other data on selected tags.", DrawGlyph("Aa", Neutral, 0.45))));

        tab.Panels.Add(Panel("Schedules",
            Large("Schedule", "TAGSCHED", "Place a door or window schedule that stays in sync with the tags.", DrawTable(Door)),
            Large("Sync", "TAGSYNC", "Sync schedules and tags now (normally automatic).", DrawGlyph("\u27F3", Neutral, 0.62)),
            Large("Export", "TAGEXPORT", "Save a schedule as a CSV file for Excel.", DrawGlyph("\u21E9", Neutral, 0.62))));

        tab.Panels.Add(Panel("Tools",
            Large("License", "TAGLICENSE", "Check your TagSync license, or activate it with the key from your email.", DrawGlyph("\u2713", Neutral, 0.6)),
            Large("Upgrade Tags", "TAGUPGRADE", "Add data fields to tags placed with an older version.", DrawGlyph("\u2191", Neutral, 0.62))));

        ribbon.Tabs.Add(tab);
    }

    private static RibbonPanel Panel(string title, params RibbonItem[] items)
    {
        var src = new RibbonPanelSource { Title = title };
        foreach (var item in items) src.Items.Add(item);
        return new RibbonPanel { Source = src };
    }

    /// <summary>
    /// The command name is stored as CommandParameter because Runner gets the button itself as its
    /// parameter and reads the name from it.
    /// </summary>
    private static RibbonButton Large(string text, string command, string tip, Action<DrawingContext, double> draw) =>
        new()
        {
            Text = text,
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            LargeImage = Icon(32, draw),
            Image = Icon(16, draw),
            ToolTip = new RibbonToolTip { Title = text, Content = tip, Command = command },
            CommandParameter = command,
            CommandHandler = Runner.Instance,
        };

    /// <summary>Renders an icon (white face, coloured outline/marks) at the given pixel size.</summary>
    private static BitmapSource Icon(int size, Action<DrawingContext, double> draw)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
            draw(dc, size);
        // At 96 DPI one device-independent unit equals one pixel, so the draw callbacks can treat
        // size as pixels; Freeze makes the bitmap immutable before the ribbon uses it.
        var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Line width grows with the icon but has a floor: 32 px gives 32/14 ≈ 2.29, while 16 px would
    /// give 1.14 and is raised to 1.5.
    /// </summary>
    private static Pen Stroke(Color c, double size) =>
        new(new SolidColorBrush(c), Math.Max(1.5, size / 14.0));

    private static Action<DrawingContext, double> DrawCircle(Color c) => (dc, s) =>
    {
        dc.DrawEllipse(Brushes.White, Stroke(c, s), new Point(s / 2, s / 2), s * 0.42, s * 0.42);
        Text(dc, "1", c, s, 0.5);
    };

    private static Action<DrawingContext, double> DrawHexagon(Color c) => (dc, s) =>
    {
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            for (int i = 0; i < 6; i++)
            {
                // Vertices sit 60° apart starting at angle 0, so the hexagon has points at left
                // and right and flat edges at top and bottom; at 32 px the radius is 14.4.
                double a = i * Math.PI / 3.0;
                var p = new Point(s / 2 + s * 0.45 * Math.Cos(a), s / 2 + s * 0.45 * Math.Sin(a));
                if (i == 0) ctx.BeginFigure(p, true, true); else ctx.LineTo(p, true, false);
            }
        }
        dc.DrawGeometry(Brushes.White, Stroke(c, s), geo);
        Text(dc, "1", c, s, 0.5);
    };

    private static Action<DrawingContext, double> DrawTable(Color c) => (dc, s) =>
    {
        // A grey sheet with a coloured header band and a vertical split: "this is the schedule table".
        var grey = Stroke(Neutral, s);
        // A 10% margin on each side: at 32 px, m is 3.2 and the sheet is 25.6 square, with a
        // header band 6.4 tall.
        double m = s * 0.10, w = s - 2 * m, h = s - 2 * m;
        dc.DrawRectangle(Brushes.White, grey, new Rect(m, m, w, h));
        dc.DrawRectangle(new SolidColorBrush(c), null, new Rect(m, m, w, h * 0.25));
        // With i at 2 and 3, the lines fall at half and three-quarters of the height; the bottom
        // edge of the header band marks the first quarter.
        for (int i = 2; i < 4; i++)
            dc.DrawLine(grey, new Point(m, m + h * i / 4), new Point(m + w, m + h * i / 4));
        dc.DrawLine(grey, new Point(m + w * 0.33, m + h * 0.25), new Point(m + w * 0.33, m + h));
    };

    private static Action<DrawingContext, double> DrawGlyph(string glyph, Color c, double scale) => (dc, s) =>
        Text(dc, glyph, c, s, scale);

    private static void Text(DrawingContext dc, string text, Color c, double size, double scale)
    {
        var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI Symbol"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
            size * scale, new SolidColorBrush(c), 1.0);
        // Centres the text by its measured width and height, so glyphs of any length sit in the
        // middle of the icon.
        dc.DrawText(ft, new Point((size - ft.Width) / 2, (size - ft.Height) / 2));
    }

    private sealed class Runner : ICommand
    {
        public static readonly Runner Instance = new();
        /// <summary>
        /// The event is never raised because CanExecute always returns true.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter)
        {
            // The leading control characters cancel any command in progress, the underscore asks
            // for the command's global name, and the trailing space submits it as Enter would.
            if (parameter is RibbonButton { CommandParameter: string cmd }
                && Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument is { } doc)
                doc.SendStringToExecute("\x03\x03_" + cmd + " ", true, false, true);
        }
    }
}
