/*
 * Exports the active document to PDF, DWG, IFC, NWC or PNG images in an output folder, previewing
 * by default and writing files only when commit is true. Execute normalises the format, derives a
 * file name from the document title when none is given, and defaults the folder to a subfolder of
 * My Documents. For PDF, DWG and image formats it first resolves which views or sheets to export.
 * It then dispatches to one per-format helper, and each success is shaped by Result. Exceptions
 * from the helpers become error objects.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations;

/// <summary>
/// Export to PDF / DWG / IFC / NWC / image to an output folder. Default is a
/// PREVIEW; pass commit:true to write files. Exports need an absolute folder —
/// defaults to Documents\ZALLARIA Exports.
/// </summary>
public class ExportOperation : IRevitOperation
{
    public object Execute(UIApplication app, Dictionary<string, object> parameters)
    {
        var doc = app.ActiveUIDocument.Document;
        bool commit = ParameterHelpers.GetBool(parameters, "commit", false);
        // The format is lower-cased so "PDF" and "pdf" behave the same, and it defaults to pdf
        // when absent.
        string format = (ParameterHelpers.GetString(parameters, "format", "pdf") ?? "pdf").ToLowerInvariant();
        string? fileName = ParameterHelpers.GetString(parameters, "file_name");
        // The document title is used only after SafeName has stripped characters that cannot
        // appear in a file name.
        if (string.IsNullOrEmpty(fileName)) fileName = SafeName(doc.Title);
        string? outDir = ParameterHelpers.GetString(parameters, "output_folder");
        if (string.IsNullOrEmpty(outDir))
            outDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ZALLARIA Exports");

        // Which views do we export?
        var viewIds = ParameterHelpers.GetStringList(parameters, "views");
        List<View>? views = null;
        // IFC and NWC export the whole model and leave views null. An unrecognised format is also
        // not view-scoped, so it reaches the default error in the switch only on commit.
        bool viewScoped = format is "pdf" or "dwg" or "image";
        if (viewScoped)
        {
            // View references that do not resolve are dropped silently. Without a views list,
            // every non-template sheet is exported.
            if (viewIds.Count > 0)
                views = viewIds.Select(r => OperationHelpers.ResolveView(doc, r)).Where(v => v != null).ToList()!;
            else
                views = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                    .Where(v => !v.IsTemplate).Cast<View>().ToList();
            // Images alone fall back to the active view when nothing resolved, so an image export
            // of a model without sheets still has a target.
            if (format == "image" && views.Count == 0 && doc.ActiveView is not null)
                views = new List<View> { doc.ActiveView };
            if (views.Count == 0) return new { error = "No views/sheets resolved to export. Provide 'views' or ensure the model has sheets." };
        }

        // The preview returns before the folder is created, and it samples at most 25 view names.
        if (!commit)
            return new Dictionary<string, object?>
            {
                ["mode"] = "preview", ["format"] = format, ["output_folder"] = outDir,
                ["scope"] = viewScoped ? $"{views!.Count} view(s)/sheet(s)" : "whole model",
                ["sample"] = viewScoped ? views!.Take(25).Select(v => v.Name).ToList() : null,
                ["note"] = $"Preview only — would export {format.ToUpperInvariant()} to '{outDir}'. Re-call with commit:true."
            };

        // CreateDirectory succeeds when the folder already exists. Only a real failure, such as an
        // invalid path or denied access, returns an error.
        try { Directory.CreateDirectory(outDir); }
        catch (Exception ex) { return new { error = "Could not create output folder: " + ex.Message }; }

        try
        {
            // The views! uses are sound because these cases are exactly the view-scoped formats,
            // which returned earlier if views was empty.
            switch (format)
            {
                case "dwg": return ExportDwg(doc, outDir, fileName, views!);
                case "ifc": return ExportIfc(doc, outDir, fileName);
                case "nwc": return ExportNwc(doc, outDir, fileName);
                case "image": return ExportImage(doc, outDir, fileName, views!);
                case "pdf": return ExportPdf(doc, outDir, fileName, views!, ParameterHelpers.GetBool(parameters, "combine", true));
                default: return new { error = $"Unsupported format '{format}'. Supported: pdf, dwg, ifc, nwc, image." };
            }
        }
        catch (Exception ex) { return new { error = $"{format.ToUpperInvariant()} export failed: {ex.Message}" }; }
    }

    private static object ExportDwg(Document doc, string folder, string name, List<View> views)
    {
        var opts = new DWGExportOptions();
        var ids = views.Select(v => v.Id).ToList();
        // Revit DWG export writes one file per view when multiple views are passed.
        doc.Export(folder, name, ids, opts);
        // The count reported is the number of views passed, not a count of files found on disk.
        return Result("dwg", folder, ids.Count, $"{ids.Count} DWG file(s) (one per view) prefixed '{name}'.");
    }

    private static object ExportIfc(Document doc, string folder, string name)
    {
        // IFC export is called inside a transaction that is committed afterwards, unlike the other
        // formats here.
        using var t = new Transaction(doc, "ZALLARIA: export IFC");
        t.Start();
        var opts = new IFCExportOptions();
        doc.Export(folder, name, opts);
        t.Commit();
        return Result("ifc", folder, 1, name + ".ifc");
    }

    /// <summary>
    /// NWC catches its own exceptions so the message can name the possible missing exporter, and
    /// the generic catch in Execute never sees these failures.
    /// </summary>
    private static object ExportNwc(Document doc, string folder, string name)
    {
        try
        {
            var opts = new NavisworksExportOptions();
            doc.Export(folder, name, opts);
            return Result("nwc", folder, 1, name + ".nwc");
        }
        catch (Exception ex)
        {
            return new { error = "NWC export failed (the Navisworks exporter add-in may not be installed for this Revit version): " + ex.Message };
        }
    }

    private static object ExportImage(Document doc, string folder, string name, List<View> views)
    {
        var opts = new ImageExportOptions
        {
            FilePath = Path.Combine(folder, name),
            HLRandWFViewsFileType = ImageFileType.PNG,
            ShadowViewsFileType = ImageFileType.PNG,
            ImageResolution = ImageResolution.DPI_150,
            ZoomType = ZoomFitType.FitToPage,
            PixelSize = 2000
        };
        var ids = views.Select(v => v.Id).ToList();
        // A single view that is the active view is exported as the current view. Any other
        // selection, including one non-active view, is passed as an explicit set of views.
        if (ids.Count == 1 && views[0].Id == doc.ActiveView?.Id)
        {
            opts.ExportRange = ExportRange.CurrentView;
        }
        else
        {
            opts.ExportRange = ExportRange.SetOfViews;
            opts.SetViewsAndSheets(ids);
        }
        doc.ExportImage(opts);
        return Result("image", folder, ids.Count, $"{ids.Count} PNG image(s).");
    }

    private static object ExportPdf(Document doc, string folder, string name, List<View> views, bool combine)
    {
        var opts = new PDFExportOptions { Combine = combine };
        // A file name is set only for a combined PDF. Separate PDFs get names the exporter
        // chooses.
        if (combine) opts.FileName = name;
        var ids = views.Select(v => v.Id).ToList();
        doc.Export(folder, ids, opts);
        return Result("pdf", folder, ids.Count,
            combine ? $"single combined PDF '{name}.pdf' ({ids.Count} sheet(s))." : $"{ids.Count} PDF file(s) (one per sheet).");
    }

    /// <summary>
    /// Every successful export returns this same shape of dictionary, with mode set to committed.
    /// </summary>
    private static Dictionary<string, object?> Result(string format, string folder, int count, string detail) => new()
    {
        ["mode"] = "committed", ["format"] = format, ["output_folder"] = folder,
        ["exported_count"] = count, ["detail"] = detail
    };

    /// <summary>
    /// Returns "Export" for a null or empty title. Otherwise every invalid file-name character is
    /// replaced with an underscore, so "A/B" becomes "A_B".
    /// </summary>
    private static string SafeName(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "Export";
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s;
    }
}
