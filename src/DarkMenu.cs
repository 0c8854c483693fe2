/*
 * A dark theme for WinForms menus. The nested color table supplies the flat background, border,
 * hover and separator colors. The renderer overrides paint the item backgrounds, turn text and
 * arrows light, and draw a blue tick in place of the default check mark.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TalvaVio {

internal class DarkMenu : ToolStripProfessionalRenderer {
  static readonly Color Back = Color.FromArgb(31, 31, 35);
  static readonly Color Hover = Color.FromArgb(55, 55, 61);
  static readonly Color Line = Color.FromArgb(69, 69, 76);
  static readonly Color Text = Color.FromArgb(245, 245, 247);
  static readonly Color Blue = Color.FromArgb(10, 132, 255);

  /// <summary>
  /// With rounded edges off, the drop-down border is a plain rectangle in the table's border color.
  /// </summary>
  public DarkMenu() : base(new Colors()) { RoundedEdges = false; }

  protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) {
    // Only an item that is both selected and enabled gets the hover fill, so a disabled item under
    // the mouse keeps the background. The fill is inset 2 pixels on each side.
    using (var brush = new SolidBrush(e.Item.Selected && e.Item.Enabled ? Hover : Back))
      e.Graphics.FillRectangle(brush, 2, 0, e.Item.Width - 4, e.Item.Height);
  }

  protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
    e.TextColor = Text;
    base.OnRenderItemText(e);
  }

  protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e) {
    e.ArrowColor = Text;
    base.OnRenderArrow(e);
  }

  /// <summary>
  /// The tick scales to the image box. In a 20x20 box it runs from offset (4,10) down to (8,14) and
  /// up to (16,6).
  /// </summary>
  protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e) {
    var box = e.ImageRectangle;
    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
    using (var pen = new Pen(Blue, 2))
      e.Graphics.DrawLines(pen, new[] {
        new Point(box.Left + box.Width / 5, box.Top + box.Height / 2),
        new Point(box.Left + box.Width * 2 / 5, box.Top + box.Height * 7 / 10),
        new Point(box.Left + box.Width * 4 / 5, box.Top + box.Height * 3 / 10) });
  }

  class Colors : ProfessionalColorTable {
    public override Color ToolStripDropDownBackground { get { return Back; } }
    public override Color ImageMarginGradientBegin { get { return Back; } }
    public override Color ImageMarginGradientMiddle { get { return Back; } }
    public override Color ImageMarginGradientEnd { get { return Back; } }
    public override Color MenuBorder { get { return Line; } }
    public override Color MenuItemBorder { get { return Hover; } }
    public override Color MenuItemSelected { get { return Hover; } }
    public override Color SeparatorDark { get { return Line; } }
    public override Color SeparatorLight { get { return Back; } }
  }
}

}
