/*
 * Draws tool strips flat in a pale green-tinted palette. The renderer passes a private color table
 * to the professional renderer base, turns off rounded edges and skips the border. The table
 * returns one background color for every toolbar gradient stop and one hover color for selected
 * buttons and menu items. Pressed buttons get a slightly darker shade, and drop-down backgrounds
 * and image margins are white.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Draredor.Desktop;

internal sealed class DesktopToolbarRenderer : ToolStripProfessionalRenderer
{
    public DesktopToolbarRenderer() : base(new DesktopToolbarColors())
    {
        RoundedEdges = false;
    }

    /// <summary>
    /// Left empty so no border line is drawn around the strip.
    /// </summary>
    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
    }

    private sealed class DesktopToolbarColors : ProfessionalColorTable
    {
        private static Color Background => Color.FromArgb(247, 251, 249);
        private static Color Hover => Color.FromArgb(225, 242, 233);

        public override Color ToolStripGradientBegin => Background;
        public override Color ToolStripGradientMiddle => Background;
        public override Color ToolStripGradientEnd => Background;

        public override Color ButtonSelectedGradientBegin => Hover;
        public override Color ButtonSelectedGradientMiddle => Hover;
        public override Color ButtonSelectedGradientEnd => Hover;
        public override Color ButtonSelectedBorder => Hover;
        public override Color ButtonPressedGradientBegin => Color.FromArgb(205, 232, 219);
        /// <summary>
        /// Middle and end reuse the begin color, so the pressed gradient is one flat color.
        /// </summary>
        public override Color ButtonPressedGradientMiddle => ButtonPressedGradientBegin;
        public override Color ButtonPressedGradientEnd => ButtonPressedGradientBegin;

        public override Color MenuItemSelected => Hover;
        public override Color MenuItemBorder => Hover;
        public override Color ToolStripDropDownBackground => Color.White;
        public override Color ImageMarginGradientBegin => Color.White;
        public override Color ImageMarginGradientMiddle => Color.White;
        public override Color ImageMarginGradientEnd => Color.White;
        public override Color SeparatorDark => Color.FromArgb(215, 230, 222);
        /// <summary>
        /// The light separator matches the background, so only the dark line of each separator
        /// shows.
        /// </summary>
        public override Color SeparatorLight => Background;
    }
}
