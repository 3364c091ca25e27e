/*
 * Places one text note in the active view at a caller-given point, using the first text note type
 * the collector finds. The text is checked first and the point built before anything else. A
 * preview with no commit flag returns before any type lookup or model change, so it can succeed
 * even in a project with no text note type. A committed call creates the note inside its own
 * transaction.
 */
using Autodesk.Revit.DB;
using ZALLARIA.RevitPlugin.Operations;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations;

/// <summary>
/// Places a simple annotation text note in the active view at a point.
/// Nothing is written until commit is set, like the other write operations.
/// x/y/z are millimetres in view coordinates.
/// </summary>
public class CreateTextNoteOperation : IRevitOperation
{
    public object Execute(Autodesk.Revit.UI.UIApplication app,
        Dictionary<string, object?> parameters)
    {
        var doc = app.ActiveUIDocument.Document;
        var view = doc.ActiveView;
        var commit = ParameterHelpers.GetBool(parameters, "commit");

        var text = ParameterHelpers.GetString(parameters, "text");
        if (string.IsNullOrEmpty(text))
            return new { error = "text is required." };

        // Each coordinate is converted separately into Revit internal length units; a missing x, y
        // or z takes whatever default GetDouble returns.
        var p = new XYZ(
            Units.LengthToInternal(ParameterHelpers.GetDouble(parameters, "x")),
            Units.LengthToInternal(ParameterHelpers.GetDouble(parameters, "y")),
            Units.LengthToInternal(ParameterHelpers.GetDouble(parameters, "z")));

        // The preview only needs the view name and text, so it is returned before the type lookup
        // and transaction.
        if (!commit)
            return new
            {
                mode = "preview", view = view.Name, text,
                note = $"Preview only — would place a text note in '{view.Name}'. Re-call with commit:true.",
            };

        // No particular type is chosen: the first TextNoteType the collector yields is used.
        var type = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType))
            .Cast<TextNoteType>().FirstOrDefault();
        if (type == null)
            return new { error = "No text note type found in the project." };

        TextNote note;
        using (var t = new Transaction(doc, "ZALLARIA: text note"))
        {
            t.Start();
            note = TextNote.Create(doc, view.Id, p, text, type.Id);
            t.Commit();
        }
        return new { mode = "committed", view = view.Name, element_id = RevitCompat.IdStr(note.Id), text };
    }
}
