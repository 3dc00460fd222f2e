using System.Globalization;
using System.Text;
using ClosedXML.Excel;

namespace SistemaPos.Web.Services;

/// <summary>Reads product sheets (xlsx or CSV) into rows of text, and writes the import template.</summary>
public static class ProductExcelService
{
    private static readonly string[] TemplateHeaders = ["Código", "Nombre", "Categoría", "Precio", "Existencias", "Control inventario", "Activo"];

    public static byte[] CreateTemplate()
    {
        using var book = new XLWorkbook();
        var sheet = book.AddWorksheet("Productos");
        for (var i = 0; i < TemplateHeaders.Length; i++) sheet.Cell(1, i + 1).Value = TemplateHeaders[i];
        string[] example = ["CAF-001", "Café molido 500 g", "Despensa", "14500", "12", "Sí", "Sí"];
        for (var i = 0; i < example.Length; i++) sheet.Cell(2, i + 1).Value = example[i];
        sheet.Row(1).Style.Font.Bold = true;
        sheet.Columns().AdjustToContents();
        using var output = new MemoryStream();
        book.SaveAs(output);
        return output.ToArray();
    }

    /// <summary>Every non-empty row of the first sheet (or of the CSV), each text cell as its shown text and each number as its value.</summary>
    public static async Task<IReadOnlyList<string[]>> ReadAsync(Stream stream, string fileName)
    {
        var copy = new MemoryStream();
        await stream.CopyToAsync(copy);
        copy.Position = 0;
        if (fileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
        {
            var lines = Encoding.UTF8.GetString(copy.ToArray()).Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).ToList();
            var separator = lines.Count > 0 && lines[0].Count(c => c == ';') > lines[0].Count(c => c == ',') ? ';' : ',';
            return lines.Select(l => l.Split(separator).Select(v => v.Trim().Trim('"')).ToArray()).ToList();
        }
        using var book = new XLWorkbook(copy);
        var sheet = book.Worksheets.First();
        var used = sheet.RangeUsed();
        if (used is null) return [];
        return used.Rows().Select(r => r.Cells().Select(c => c.DataType == XLDataType.Number ? c.GetDouble().ToString(CultureInfo.InvariantCulture) : c.GetFormattedString()).ToArray())
            .Where(r => r.Any(v => v.Trim().Length > 0)).ToList();
    }

    /// <summary>Upper case without accents, spaces or signs: "Control inventario" gives "CONTROLINVENTARIO".</summary>
    public static string NormalizeHeader(string value) =>
        new(value.Normalize(NormalizationForm.FormD).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>"1234.5", "1234,5" and "1.234,5" all read as 1234.5.</summary>
    public static bool TryParseDecimal(string value, out decimal result)
    {
        value = value.Trim().Replace("$", "").Replace(" ", "");
        if (value.Contains(',') && value.Contains('.')) value = value.LastIndexOf(',') > value.LastIndexOf('.') ? value.Replace(".", "").Replace(',', '.') : value.Replace(",", "");
        else if (value.Contains(',')) value = value.Replace(',', '.');
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out result);
    }

    /// <summary>Sí, si, true, 1 and x are yes; no, false and 0 are no; anything else keeps the default.</summary>
    public static bool TryParseBool(string value, bool fallback) => NormalizeHeader(value) switch
    {
        "SI" or "TRUE" or "1" or "X" or "S" => true,
        "NO" or "FALSE" or "0" or "N" => false,
        _ => fallback
    };
}
