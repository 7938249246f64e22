/*
 * Defines the shared dark WinForms theme: a fixed colour palette, cached fonts, factory methods
 * that return pre-styled buttons, labels, text boxes and cards, and Style helpers that recolour
 * controls built elsewhere without resizing them. Fonts are created once as static properties and
 * handed to every control that uses them, so callers should not dispose them. DrawMark paints the
 * logo from a 64-unit grid at any size. ApplyDark pairs a ToolStrip with DarkStripRenderer, whose
 * DarkColors table flattens the professional renderer's gradients into single palette colours.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace RemoteDesktop.Core.Ui;

/// <summary>
/// Ortak görsel dil: Viewer, Host ve Console aynı tonu paylaşır.
/// Renkler için tek değişiklik noktası burasıdır.
/// </summary>
public static class UiTheme
{
    public static readonly Color Background = Color.FromArgb(11, 13, 16);
    public static readonly Color Surface = Color.FromArgb(20, 23, 28);
    public static readonly Color SurfaceRaised = Color.FromArgb(26, 31, 39);
    public static readonly Color Border = Color.FromArgb(38, 43, 52);
    public static readonly Color Text = Color.FromArgb(232, 234, 237);
    public static readonly Color TextMuted = Color.FromArgb(139, 146, 158);
    public static readonly Color Accent = Color.FromArgb(255, 176, 32);      // Amber — birincil eylem tek renk
    public static readonly Color AccentHover = Color.FromArgb(255, 194, 77);
    public static readonly Color AccentText = Color.FromArgb(11, 13, 16);    // Amber üzerinde koyu metin (kontrast)
    /// <summary>Eski ad — mevcut çağrı noktaları için; artık hover tonudur.</summary>
    public static readonly Color AccentDark = AccentHover;
    public static readonly Color Success = Color.FromArgb(62, 207, 142);     // Yeşil = bağlı / canlı
    public static readonly Color Warning = Color.FromArgb(240, 169, 60);
    public static readonly Color Danger = Color.FromArgb(255, 107, 99);
    public static readonly Color DangerSurface = Color.FromArgb(199, 54, 47);
    public static readonly Color DangerSurfaceHover = Color.FromArgb(168, 43, 37);

    public static Font Body { get; } = new Font("Segoe UI", 9.5f);
    public static Font BodyBold { get; } = new Font("Segoe UI", 9.5f, FontStyle.Bold);
    public static Font Caption { get; } = new Font("Segoe UI", 8.5f);
    public static Font Heading { get; } = new Font("Segoe UI Semibold", 12f);
    /// <summary>
    /// Each of the three monospace fonts runs its own ResolveMono lookup when the type initializes.
    /// </summary>
    public static Font Wordmark { get; } = ResolveMono(17f, FontStyle.Bold);
    public static Font Code { get; } = ResolveMono(20f, FontStyle.Bold);
    public static Font CodeSmall { get; } = ResolveMono(13f, FontStyle.Bold);

    /// <summary>Sistemde kurulu ilk geliştirici fontu; hiçbiri yoksa genel monospace.</summary>
    private static Font ResolveMono(float size, FontStyle style)
    {
        // Families are tried in this order, and the first one that resolves to itself wins.
        foreach (var name in new[] { "JetBrains Mono", "Cascadia Mono", "Consolas" })
        {
            try
            {
                var font = new Font(name, size, style);
                // GDI+ substitutes another family instead of failing when a name is not installed,
                // so comparing Font.Name detects that fallback. A mismatched font is disposed and
                // the next name is tried.
                if (string.Equals(font.Name, name, StringComparison.OrdinalIgnoreCase)) return font;
                font.Dispose();
            }
            catch { }
        }
        // Reached when none of the three names resolved to itself.
        return new Font(FontFamily.GenericMonospace, size, style);
    }

    /// <summary>
    /// Adds 16 pixels to the font's line height, so button height follows the font rather than a
    /// fixed value.
    /// </summary>
    private static int ButtonHeight(Font font) => font.Height + 16;

    /// <summary>Birincil eylem (Amber zemin, koyu metin). Bir ekran/seçim başına TEK adet.</summary>
    public static Button PrimaryButton(string text) => new()
    {
        Text = text,
        Font = BodyBold,
        FlatStyle = FlatStyle.Flat,
        BackColor = Accent,
        ForeColor = AccentText,
        Height = ButtonHeight(BodyBold),
        Cursor = Cursors.Hand,
        UseVisualStyleBackColor = false,
        FlatAppearance = { BorderSize = 0, MouseOverBackColor = AccentHover }
    };

    /// <summary>
    /// UseVisualStyleBackColor is turned off so the flat BackColor is drawn instead of the system
    /// style. The button adds a 1-pixel border and uses Border as its hover colour.
    /// </summary>
    public static Button SecondaryButton(string text) => new()
    {
        Text = text,
        Font = Body,
        FlatStyle = FlatStyle.Flat,
        BackColor = SurfaceRaised,
        ForeColor = Text,
        Height = ButtonHeight(Body),
        Cursor = Cursors.Hand,
        UseVisualStyleBackColor = false,
        FlatAppearance = { BorderColor = Border, BorderSize = 1, MouseOverBackColor = Border }
    };

    /// <summary>
    /// Starts from PrimaryButton so font, height, cursor and zero border match, then swaps in the
    /// danger colours and hover tone.
    /// </summary>
    public static Button DangerButton(string text)
    {
        var b = PrimaryButton(text);
        b.BackColor = DangerSurface;
        b.ForeColor = Color.White;
        b.FlatAppearance.MouseOverBackColor = DangerSurfaceHover;
        return b;
    }

    public static Label Caption2(string text) => new()
    {
        Text = text,
        Font = Caption,
        ForeColor = TextMuted,
        AutoSize = true
    };

    /// <summary>
    /// A maxLength of 0 or less leaves the TextBox's default limit untouched.
    /// </summary>
    public static TextBox Input(int maxLength = 0)
    {
        var box = new TextBox
        {
            Font = Body,
            BackColor = SurfaceRaised,
            ForeColor = Text,
            BorderStyle = BorderStyle.FixedSingle
        };
        if (maxLength > 0) box.MaxLength = maxLength;
        return box;
    }

    /// <summary>Designer ile kurulmuş, koyu temadaki TextBox/RichTextBox/MaskedTextBox için — boyutlarına dokunmaz.</summary>
    public static T Style<T>(T box) where T : TextBoxBase
    {
        box.BackColor = SurfaceRaised;
        box.ForeColor = Text;
        box.BorderStyle = BorderStyle.FixedSingle;
        return box;
    }

    /// <summary>
    /// ListBox items get muted text inside a single-pixel border; the ListView overload below uses
    /// full-contrast text and no border.
    /// </summary>
    public static ListBox StyleList(ListBox list)
    {
        list.BackColor = Surface;
        list.ForeColor = TextMuted;
        list.BorderStyle = BorderStyle.FixedSingle;
        return list;
    }

    public static ListView StyleList(ListView list)
    {
        list.BackColor = Surface;
        list.ForeColor = Text;
        list.BorderStyle = BorderStyle.None;
        return list;
    }

    /// <summary>
    /// Son sütun, kalan genişliği doldursun.
    /// </summary>
    public static void FillLastColumn(ListView list)
    {
        // Sums every column but the last and gives the last column the rest of the client width.
        // For example, a client width of 500 with columns of 150 and 200 before it sets the last
        // to 150. A remainder of 40 or less leaves the column unchanged, and a single column takes
        // the whole width.
        void Fill()
        {
            if (list.Columns.Count == 0 || list.ClientSize.Width <= 0) return;
            var others = 0;
            for (var i = 0; i < list.Columns.Count - 1; i++) others += list.Columns[i].Width;
            var width = list.ClientSize.Width - others;
            if (width > 40) list.Columns[^1].Width = width;
        }
        // Runs again on resize, on handle creation and once now, so the column tracks the
        // control's size. Each call attaches another pair of handlers.
        list.Resize += (_, _) => Fill();
        list.HandleCreated += (_, _) => Fill();
        Fill();
    }

    public static Panel Card()
    {
        var card = new Panel { BackColor = Surface, Padding = new Padding(14) };
        // The outline ends at Width-1 and Height-1 because a 1-pixel DrawRectangle covers one
        // pixel past its width and height, which would fall outside the panel.
        card.Paint += (_, e) =>
        {
            using var pen = new Pen(Border);
            e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
        };
        return card;
    }

    /// <summary>Logo işareti: 64 birimlik ızgarada, verilen alana ortalanarak çizilir.</summary>
    public static void DrawMark(Graphics g, Rectangle bounds, Color stroke, Color accent)
    {
        var prev = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // s converts grid units to pixels using the shorter side, and ox and oy centre the 64-unit
        // square along the longer one. For example, 128x96 bounds give s = 1.5, a 96-pixel square,
        // ox = X + 16 and oy = Y.
        var s = Math.Min(bounds.Width, bounds.Height) / 64f;
        var ox = bounds.X + (bounds.Width - 64f * s) / 2f;
        var oy = bounds.Y + (bounds.Height - 64f * s) / 2f;
        float X(float v) => ox + v * s;
        float Y(float v) => oy + v * s;
        // Stroke width scales with s so the mark keeps its proportions at any size. Flat caps stop
        // line ends from running past the grid points.
        using var pen = new Pen(stroke, 4.5f * s) { StartCap = LineCap.Flat, EndCap = LineCap.Flat };
        using var brush = new SolidBrush(accent);
        g.DrawRectangle(pen, X(7f), Y(37f), 18f * s, 18f * s);       // soldaki kutu
        // The line runs from the left box's right edge at its vertical middle (y 46) to the right
        // box's left edge at its middle (y 18).
        g.DrawLines(pen, new[]                                       // bağlantı çizgisi
        {
            new PointF(X(25f), Y(46f)), new PointF(X(36f), Y(46f)),
            new PointF(X(36f), Y(18f)), new PointF(X(39f), Y(18f))
        });
        g.FillRectangle(brush, X(39f), Y(9f), 18f * s, 18f * s);     // sağdaki kutu
        // Restores the caller's smoothing mode so the change does not carry into later drawing on
        // g.
        g.SmoothingMode = prev;
    }

    /// <summary>ToolStrip'lere koyu tema uygular — varsayılanlar (WinForms) açık/sisteme özgü renk.</summary>
    public static T ApplyDark<T>(T strip) where T : ToolStrip
    {
        strip.RenderMode = ToolStripRenderMode.Professional;
        strip.Renderer = new DarkStripRenderer();
        strip.BackColor = Surface;
        strip.ForeColor = Text;
        return strip;
    }

    /// <summary>
    /// Maps the professional renderer's gradients to single palette colours so strips, menus and
    /// margins paint flat. Backgrounds use Surface, hover and separators use Border, pressed or
    /// checked buttons use SurfaceRaised, and selected outlines use Accent.
    /// </summary>
    private sealed class DarkColors : ProfessionalColorTable
    {
        public override Color ToolStripGradientBegin => Surface;
        public override Color ToolStripGradientMiddle => Surface;
        public override Color ToolStripGradientEnd => Surface;
        public override Color ToolStripContentPanelGradientBegin => Surface;
        public override Color ToolStripContentPanelGradientEnd => Surface;
        public override Color ToolStripPanelGradientBegin => Surface;
        public override Color ToolStripPanelGradientEnd => Surface;
        public override Color MenuStripGradientBegin => Surface;
        public override Color MenuStripGradientEnd => Surface;
        public override Color StatusStripGradientBegin => Surface;
        public override Color StatusStripGradientEnd => Surface;

        public override Color ButtonSelectedHighlight => Border;
        public override Color ButtonSelectedGradientBegin => Border;
        public override Color ButtonSelectedGradientMiddle => Border;
        public override Color ButtonSelectedGradientEnd => Border;
        public override Color ButtonPressedGradientBegin => SurfaceRaised;
        public override Color ButtonPressedGradientMiddle => SurfaceRaised;
        public override Color ButtonPressedGradientEnd => SurfaceRaised;
        public override Color ButtonCheckedGradientBegin => SurfaceRaised;
        public override Color ButtonCheckedGradientMiddle => SurfaceRaised;
        public override Color ButtonCheckedGradientEnd => SurfaceRaised;
        public override Color ButtonSelectedBorder => Accent;
        public override Color ButtonCheckedHighlightBorder => Accent;

        public override Color MenuItemSelected => Border;
        public override Color MenuItemSelectedGradientBegin => Border;
        public override Color MenuItemSelectedGradientEnd => Border;
        public override Color MenuItemBorder => Accent;
        public override Color MenuBorder => Border;
        public override Color ToolStripDropDownBackground => Surface;
        public override Color ImageMarginGradientBegin => Surface;
        public override Color ImageMarginGradientMiddle => Surface;
        public override Color ImageMarginGradientEnd => Surface;
        public override Color SeparatorDark => Border;
        public override Color SeparatorLight => Border;
    }

    /// <summary>ToolStrip öğe varsayılanları (System foreground + pseudo-3D kenar) olduğu gibi
    /// kalıyordu — menü/şerit öğeleri de temaya çekiliyor.</summary>
    public sealed class DarkStripRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// Turning RoundedEdges off gives square strip corners.
        /// </summary>
        public DarkStripRenderer() : base(new DarkColors()) { RoundedEdges = false; }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Enabled items still on the default foreground get the theme text colour. Items given
            // their own ForeColor keep it, and disabled items get a fixed dim grey.
            if (e.Item is { Enabled: true } && e.Item.ForeColor == Control.DefaultForeColor)
            {
                e.TextColor = UiTheme.Text;
            }
            else if (e.Item is { Enabled: false })
            {
                e.TextColor = Color.FromArgb(90, 96, 108);
            }
            base.OnRenderItemText(e);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using var pen = new Pen(Border);
            // Replaces the base border with one line along the bottom edge. Base is not called, so
            // no other edge is drawn.
            e.Graphics.DrawLine(pen, 0, e.ToolStrip.Height - 1, e.ToolStrip.Width, e.ToolStrip.Height - 1);
        }
    }
}
