/*
 * Defines the shared form helpers and a lookup that turns a tick duration into one or more staff
 * note shapes. `StaffLength.For` divides ticks by the ticks-per-quarter division. It then checks
 * the prebuilt `Standard` table, then triplets, then a greedy sum of standard values, and finally
 * falls back to the nearest single value. `Ui` builds styled buttons, labels, links and a folder
 * dialog from shared colours. Symbol bitmaps are cached by symbol and colour, so the same drawn
 * image is reused across buttons.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace MmmStudio
{
    /// <summary>
    /// One drawable note length: `Quarters` is its length in quarter notes, `Flags` its tail count,
    /// `Dots` its dot count, `Hollow` an open head, and `Stem`, `Breve` and `Triplet` extra drawing
    /// switches.
    /// </summary>
    internal readonly record struct StaffLength(double Quarters, int Flags, int Dots,
        bool Hollow, bool Stem, bool Breve = false, bool Triplet = false)
    {
        /// <summary>
        /// Sorted longest first, which both the first-match search and the greedy split in `For`
        /// rely on.
        /// </summary>
        private static readonly StaffLength[] Standard = Build();

        internal static StaffLength[] For(long duration, int division)
        {
            double quarters = (double)duration / division;
            // The tolerance is just over half a tick, capped at 0.004 quarters; at division 480 it
            // is about 0.00106, while at division 96 the cap applies.
            double tolerance = Math.Min(0.004, .51 / division);
            foreach (var value in Standard)
                if (Math.Abs(value.Quarters - quarters) <= tolerance) return [value];
            // Only undotted stemmed values can become triplets, so the whole note and the breve
            // are skipped; 320 ticks at division 480 is 0.667 quarters, giving a quarter marked as
            // a triplet.
            foreach (var value in Standard.Where(value => value.Dots == 0 && value.Stem))
            {
                double actual = value.Quarters * 2d / 3d;
                if (Math.Abs(actual - quarters) <= tolerance) return [value with { Quarters = actual, Triplet = true }];
            }
            // Snapping to a 1/32-quarter grid lets a length that is a sum of standard values be
            // split, up to 48 quarters.
            double rounded = Math.Round(quarters * 32) / 32;
            if (rounded > 0 && rounded <= 48 && Math.Abs(rounded - quarters) <= tolerance)
            {
                var parts = new List<StaffLength>();
                foreach (var value in Standard)
                {
                    // With 9 quarters, the breve takes 8, nothing from 7 down to 1.5 fits the
                    // remaining 1, and a quarter finishes it, giving [breve, quarter]. The 8-part
                    // cap stops runaway lists; if it is hit before the rest reaches zero, the code
                    // drops through to the fallback.
                    while (value.Quarters <= rounded && parts.Count < 8) { parts.Add(value); rounded -= value.Quarters; }
                    if (rounded <= tolerance) return parts.ToArray();
                }
            }
            // Picks the value whose length ratio to the input is closest to 1, so the error is
            // judged relatively rather than in absolute quarters.
            return [Standard.MinBy(value => Math.Abs(Math.Log(quarters / value.Quarters)))];
        }

        private static StaffLength[] Build()
        {
            // Exponent -2 gives the stemless whole note, -1 the hollow half, 0 the quarter, and 1
            // to 5 notes with one to five flags; each comes plain, dotted (×1.5) and double-dotted
            // (×1.75).
            var values = new List<StaffLength> { new(8, 0, 0, true, false, true) };
            for (int exponent = -2; exponent <= 5; exponent++)
            {
                double quarters = Math.Pow(2, -exponent);
                int flags = Math.Max(0, exponent);
                values.Add(new(quarters, flags, 0, exponent < 0, exponent > -2));
                values.Add(new(quarters * 1.5, flags, 1, exponent < 0, exponent > -2));
                values.Add(new(quarters * 1.75, flags, 2, exponent < 0, exponent > -2));
            }
            return [.. values.OrderByDescending(value => value.Quarters)];
        }
    }

    internal static class Ui
    {
        internal const string Copyright = "Copyright Marco Bellini 2026";
        internal const string Website = "https://www.maker.example/";
        internal const string MusicMakerWebsite =
            "https://www.magix.com/us/music-editing/music-maker/";
        internal static readonly Icon AppIcon =
            Icon.ExtractAssociatedIcon(Application.ExecutablePath)!;
        internal static readonly Color Canvas = Color.FromArgb(239, 242, 247);
        internal static readonly Color Ink = Color.FromArgb(23, 36, 54);
        internal static readonly Color Muted = Color.FromArgb(73, 91, 116);
        internal static readonly Color Accent = Color.FromArgb(25, 82, 171);
        private static readonly Bitmap YouTubeMusicIcon = LoadYouTubeMusicIcon();
        /// <summary>
        /// Bitmaps stay here for the life of the process and are shared by every button using the
        /// same symbol and colour.
        /// </summary>
        private static readonly Dictionary<(string Symbol, Color Color), Bitmap> ButtonSymbols = [];

        private static Bitmap LoadYouTubeMusicIcon()
        {
            using var stream = typeof(Ui).Assembly.GetManifestResourceStream(
                "MmmStudio.YouTubeMusic.png")!;
            using var image = Image.FromStream(stream);
            return new(image, 20, 20);
        }

        internal static Button YouTubeButton(string label, int width)
        {
            var button = Button(label, width);
            button.Image = YouTubeMusicIcon;
            button.TextImageRelation = TextImageRelation.ImageBeforeText;
            return button;
        }

        /// <summary>
        /// The symbol image is drawn in the button's text colour, so primary buttons get white
        /// symbols on the accent background.
        /// </summary>
        internal static Button Button(string text, int width = 112, bool primary = false, string? symbol = null)
        {
            var button = new Button()
            {
                Text = L.Text(text), AutoSize = false, Width = width, Height = 34,
                FlatStyle = FlatStyle.Flat, BackColor = primary ? Accent : Color.White,
                ForeColor = primary ? Color.White : Ink, Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            if (symbol is not null)
            {
                button.Image = ButtonImage(symbol, button.ForeColor);
                button.TextImageRelation = TextImageRelation.ImageBeforeText;
            }
            button.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(185, 198, 215);
            return button;
        }

        private static Bitmap ButtonImage(string symbol, Color color)
        {
            var key = (symbol, color);
            if (ButtonSymbols.TryGetValue(key, out var cached)) return cached;
            var image = new Bitmap(19, 18);
            using var graphics = Graphics.FromImage(image);
            using var font = new Font("Segoe UI Symbol", 11.5f, GraphicsUnit.Pixel);
            using var brush = new SolidBrush(color);
            using var format = new StringFormat()
            { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // The target rectangle is two pixels narrower than the bitmap, which shifts the
            // centred glyph slightly left and leaves a gap before the text.
            graphics.DrawString(symbol, font, brush,
                new RectangleF(0, 0, image.Width - 2, image.Height), format);
            ButtonSymbols.Add(key, image);
            return image;
        }

        internal static Label Label(string value, bool muted = false, float size = 10)
        {
            return new()
            { Text = L.Text(value), AutoSize = true, ForeColor = muted ? Muted : Ink,
              Font = new("Segoe UI", size), Anchor = AnchorStyles.Left };
        }

        internal static LinkLabel WebLink(Form owner, string label, string address)
        {
            var link = new LinkLabel()
            { Text = L.Text(label), AutoSize = true, Font = new("Segoe UI", 9) };
            link.LinkClicked += (_, _) =>
            {
                // Shell execution hands the address to the system's default handler rather than
                // starting it as a program.
                try { Compat.Start(new ProcessStartInfo(address) { UseShellExecute = true }); }
                catch (Win32Exception exception)
                {
                    // The failure is shown as a warning owned by the form and titled with its
                    // caption, so the click never throws.
                    MessageBox.Show(owner, exception.Message, owner.Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            return link;
        }

        internal static string? PickFolder(IWin32Window owner, string title, string start)
        {
            using var dialog = new FolderBrowserDialog()
            {
                Description = L.Text(title),
                SelectedPath = Directory.Exists(start) ? start : "",
                ShowNewFolderButton = true
            };
            // A cancelled or closed dialog yields null rather than an empty string.
            return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.SelectedPath : null;
        }
    }
}
