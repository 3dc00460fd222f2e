using ClosedXML.Excel;

namespace SistemaPos.Web.Services;

/// <summary>Writes a report as an xlsx workbook: one sheet, a bold header row, then the rows as text.</summary>
public static class ReportExcelService
{
    public static byte[] Create(string name, IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<string>> rows)
    {
        using var book = new XLWorkbook();
        // Sheet names hold at most 31 characters.
        var sheet = book.AddWorksheet(name.Length > 31 ? name[..31] : name);
        for (var i = 0; i < headers.Count; i++) sheet.Cell(1, i + 1).Value = headers[i];
        var row = 2;
        foreach (var values in rows)
        {
            for (var i = 0; i < values.Count; i++) sheet.Cell(row, i + 1).Value = values[i];
            row++;
        }
        sheet.Row(1).Style.Font.Bold = true;
        sheet.Columns().AdjustToContents();
        using var output = new MemoryStream();
        book.SaveAs(output);
        return output.ToArray();
    }
}
