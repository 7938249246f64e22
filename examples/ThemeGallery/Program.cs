// The dark theme on one form: a tool strip, a card with the wordmark, the three button kinds, an
// input and a list whose last column fills the rest.
using System.Drawing;
using RemoteDesktop.Core.Ui;

var form = new Form { Text = "UiTheme", BackColor = UiTheme.Background, ForeColor = UiTheme.Text, ClientSize = new Size(460, 360) };

// The value ApplyDark returns is the strip used from here on, so the items and the MainMenuStrip
// setting below go to it rather than to the bare MenuStrip.
var strip = UiTheme.ApplyDark(new MenuStrip());
strip.Items.Add("Bağlantı");
strip.Items.Add("Ayarlar");

var card = UiTheme.Card();
card.SetBounds(16, 40, 428, 90);
// The wordmark is redrawn on every paint of the card, in a 48-pixel square 14 pixels in from the
// corner; it ends at x 62, so the title at x 76 sits just past it.
card.Paint += (_, e) => UiTheme.DrawMark(e.Graphics, new Rectangle(14, 14, 48, 48), UiTheme.Text, UiTheme.Accent);
var title = new Label { Text = "Uzak masaüstü", Font = UiTheme.Heading, ForeColor = UiTheme.Text, AutoSize = true, Location = new Point(76, 16) };
var code = UiTheme.Caption2("Oturum kodu: 482 113 907");
code.Location = new Point(78, 48);
card.Controls.AddRange([title, code]);

var input = UiTheme.Input(16);
// Only position and width are set; the height stays as the themed factory made it, and each button
// below keeps its height the same way.
input.SetBounds(16, 146, 200, input.Height);
var connect = UiTheme.PrimaryButton("Bağlan");
connect.SetBounds(228, 144, 100, connect.Height);
var cancel = UiTheme.SecondaryButton("Vazgeç");
cancel.SetBounds(336, 144, 108, cancel.Height);

var list = UiTheme.StyleList(new ListView { View = View.Details, FullRowSelect = true });
list.SetBounds(16, 190, 428, 110);
list.Columns.Add("Tarih", 140);
list.Columns.Add("Kişi", 100);
list.Items.Add(new ListViewItem(["15.12.2026 09:00", "Ayşe"]));
// Called only after both columns exist, so the list already has the last column that it stretches.
UiTheme.FillLastColumn(list);

var end = UiTheme.DangerButton("Oturumu bitir");
end.SetBounds(16, 312, 150, end.Height);

form.Controls.AddRange([card, input, connect, cancel, list, end, strip]);
// Setting MainMenuStrip makes the form treat this strip as its main menu, not only as one more
// child control.
form.MainMenuStrip = strip;
Application.Run(form);
