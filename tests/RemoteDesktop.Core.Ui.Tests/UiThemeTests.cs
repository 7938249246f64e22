/*
 * Builds themed WinForms controls through UiTheme and checks their colours, heights, borders,
 * renderer and column sizing. One test shows a real form and reads back the pixels from the
 * screen. Another draws the mark into an off-screen bitmap.
 */
using System.Drawing;
using RemoteDesktop.Core.Ui;

// WinForms under Mono drives one X display: the tests take it one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteDesktop.Core.Ui.Tests;

public class UiThemeTests
{
    /// <summary>
    /// Rebuilding the colour from ToArgb keeps only the channel values, so Assert.Equal does not
    /// fail on a difference in the colour's name.
    /// </summary>
    private static Color At(Bitmap bitmap, Point point) => Color.FromArgb(bitmap.GetPixel(point.X, point.Y).ToArgb());

    [Fact]
    public void Themed_form_paints_dark_under_xvfb()
    {
        // At 420 by 300, the point (400, 280) lies past every child control, so only the form's
        // background shows there.
        using var form = new Form { BackColor = UiTheme.Background, ClientSize = new Size(420, 300), StartPosition = FormStartPosition.Manual };
        var card = UiTheme.Card();
        card.SetBounds(10, 40, 200, 100);
        var primary = UiTheme.PrimaryButton("Bağlan");
        primary.SetBounds(20, 150, 120, primary.Height);
        var input = UiTheme.Input(9);
        input.SetBounds(20, 200, 150, input.Height);
        var strip = UiTheme.ApplyDark(new ToolStrip());
        strip.Items.Add("Dosya");
        form.Controls.AddRange([card, primary, input, strip]);
        form.Show();
        // Pumps messages for about 400 ms so the form is mapped and painted before the screen is
        // copied.
        for (var i = 0; i < 20; i++)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }

        // What the X server shows, so the controls' own painting is what is checked.
        using var bitmap = new Bitmap(form.ClientSize.Width, form.ClientSize.Height);
        using (var g = Graphics.FromImage(bitmap))
            g.CopyFromScreen(form.PointToScreen(Point.Empty), Point.Empty, bitmap.Size);

        Assert.Equal(UiTheme.Background, At(bitmap, new Point(400, 280)));
        Assert.Equal(UiTheme.Surface, At(bitmap, new Point(card.Left + 100, card.Top + 60)));
        // The card's left edge sits at x 10 and must show Border, so the card draws its own
        // outline around the Surface fill.
        Assert.Equal(UiTheme.Border, At(bitmap, new Point(card.Left, card.Top + 60)));
        // Three pixels in from the corner, the button must show its accent fill.
        Assert.Equal(UiTheme.Accent, At(bitmap, new Point(primary.Left + 3, primary.Top + 3)));
        form.Close();
    }

    [Fact]
    public void Each_button_kind_gets_its_colours_and_height()
    {
        var primary = UiTheme.PrimaryButton("Tamam");
        Assert.Equal((UiTheme.Accent, UiTheme.AccentText, UiTheme.AccentHover), (primary.BackColor, primary.ForeColor, primary.FlatAppearance.MouseOverBackColor));
        // Button height is the font height plus 16 pixels of padding.
        Assert.Equal(UiTheme.BodyBold.Height + 16, primary.Height);
        Assert.Equal(0, primary.FlatAppearance.BorderSize);

        var secondary = UiTheme.SecondaryButton("Vazgeç");
        Assert.Equal((UiTheme.SurfaceRaised, UiTheme.Text, UiTheme.Border), (secondary.BackColor, secondary.ForeColor, secondary.FlatAppearance.BorderColor));
        Assert.Equal(UiTheme.Body.Height + 16, secondary.Height);

        var danger = UiTheme.DangerButton("Sil");
        Assert.Equal((UiTheme.DangerSurface, Color.White, UiTheme.DangerSurfaceHover), (danger.BackColor, danger.ForeColor, danger.FlatAppearance.MouseOverBackColor));
        // The danger button shares the primary button's font and height.
        Assert.Equal((primary.Height, primary.Font), (danger.Height, danger.Font));
    }

    [Fact]
    public void Input_and_style_give_the_dark_text_box()
    {
        var input = UiTheme.Input(12);
        Assert.Equal((UiTheme.SurfaceRaised, UiTheme.Text, BorderStyle.FixedSingle, 12), (input.BackColor, input.ForeColor, input.BorderStyle, input.MaxLength));
        // Input called with no argument leaves MaxLength at the TextBox default.
        Assert.Equal(new TextBox().MaxLength, UiTheme.Input().MaxLength);

        var rich = new RichTextBox { Size = new Size(123, 45) };
        // Style changes the control in place and returns the same object without resizing it.
        Assert.Same(rich, UiTheme.Style(rich));
        Assert.Equal((UiTheme.SurfaceRaised, UiTheme.Text, new Size(123, 45)), (rich.BackColor, rich.ForeColor, rich.Size));
    }

    [Fact]
    public void Lists_are_dark_and_the_last_column_fills_the_rest()
    {
        var box = UiTheme.StyleList(new ListBox());
        Assert.Equal((UiTheme.Surface, UiTheme.TextMuted), (box.BackColor, box.ForeColor));

        var list = UiTheme.StyleList(new ListView { View = View.Details, Size = new Size(300, 200) });
        Assert.Equal((UiTheme.Surface, UiTheme.Text, BorderStyle.None), (list.BackColor, list.ForeColor, list.BorderStyle));
        list.Columns.Add("Ad", 100);
        list.Columns.Add("Süre", 50);
        UiTheme.FillLastColumn(list);
        // The last column takes the client width minus the first column's 100.
        Assert.Equal(list.ClientSize.Width - 100, list.Columns[1].Width);

        var tight = new ListView { View = View.Details, Size = new Size(300, 200) };
        // This leaves only 30 pixels for the last column, and FillLastColumn keeps its 50 instead
        // of shrinking it.
        tight.Columns.Add("Ad", tight.ClientSize.Width - 30);
        tight.Columns.Add("Süre", 50);
        UiTheme.FillLastColumn(tight);
        Assert.Equal(50, tight.Columns[1].Width);

        // Widening the list resizes the last column with no second call, so the fill follows later
        // resizes.
        list.Width = 500;
        Assert.Equal(list.ClientSize.Width - 100, list.Columns[1].Width);
    }

    [Fact]
    public void Tool_strip_gets_the_dark_renderer()
    {
        var strip = UiTheme.ApplyDark(new MenuStrip());
        // The custom render mode is what makes the strip use this renderer.
        Assert.IsType<UiTheme.DarkStripRenderer>(strip.Renderer);
        Assert.Equal((UiTheme.Surface, UiTheme.Text, ToolStripRenderMode.Custom), (strip.BackColor, strip.ForeColor, strip.RenderMode));
    }

    [Fact]
    public void Mark_is_drawn_centred_in_its_bounds()
    {
        using var bitmap = new Bitmap(96, 64);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.Black);
            UiTheme.DrawMark(g, new Rectangle(0, 0, 96, 64), Color.White, UiTheme.Accent);
        }
        // The accent box spans grid 39..57 by 9..27: at this size x 55..73, y 9..27.
        Assert.Equal(UiTheme.Accent, At(bitmap, new Point(64, 18)));
        // The point (10, 18) lies left of the mark, so the black background there stays untouched.
        Assert.Equal(Color.FromArgb(0, 0, 0), At(bitmap, new Point(10, 18)));
    }
}
