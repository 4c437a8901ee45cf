using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using MiniExcelLibs;

namespace TallaVia.Helpers;

public static class TableExporter
{
    /// <summary>
    /// Asks for a file name and writes the headers and then the rows to one .xlsx sheet. Nothing is
    /// written when the dialog is cancelled.
    /// </summary>
    public static async Task SaveToExcel(string[] headers, IEnumerable<double[]> rows)
    {
        var file = await MessageBoxProvider.GetMainWindow().StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Сохранить таблицу",
            SuggestedFileName = "Измерения.xlsx",
            DefaultExtension = "xlsx",
            FileTypeChoices = new[] { new FilePickerFileType("Excel") { Patterns = new[] { "*.xlsx" } } }
        });
        if (file?.TryGetLocalPath() is not { } path)
            return;

        // The headers go in as the first row, so equal header texts stay separate columns.
        var sheet = new[] { headers.Cast<object>() }
            .Concat(rows.Select(row => row.Cast<object>()))
            .Select(cells => cells.Select((cell, i) => (i, cell)).ToDictionary(c => c.i.ToString(), c => c.cell));
        await MiniExcel.SaveAsAsync(path, sheet, printHeader: false, overwriteFile: true);
    }
}
