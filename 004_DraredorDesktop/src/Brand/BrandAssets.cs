namespace Draredor.Desktop.Brand;

/// <summary>
/// The shell's look. No file holds the brand icon, so the icon is a blank placeholder.
/// </summary>
internal static class BrandAssets
{
    /// <summary>A new 16 × 16 icon, fully transparent (32-bit pixels and an empty mask).</summary>
    public static Icon CreateIcon()
    {
        const int size = 16, pixels = size * size * 4, mask = size * 4;
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write((short)0); writer.Write((short)1); writer.Write((short)1);
        writer.Write((byte)size); writer.Write((byte)size); writer.Write((short)0);
        writer.Write((short)1); writer.Write((short)32); writer.Write(40 + pixels + mask); writer.Write(22);
        writer.Write(40); writer.Write(size); writer.Write(size * 2); writer.Write((short)1); writer.Write((short)32);
        writer.Write(0); writer.Write(pixels + mask); writer.Write(0L); writer.Write(0L);
        writer.Write(new byte[pixels + mask]);
        stream.Position = 0;
        return new Icon(stream);
    }

    /// <summary>The grids of the shell's windows: flat, white, with the toolbar's green.</summary>
    public static void StyleGrid(DataGridView grid)
    {
        grid.BackgroundColor = Color.White;
        grid.BorderStyle = BorderStyle.None;
        grid.GridColor = Color.FromArgb(215, 230, 222);
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(247, 251, 249);
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(24, 48, 46);
        grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(225, 242, 233);
        grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(24, 48, 46);
    }
}
