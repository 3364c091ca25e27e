/*
 * Turns the request into one or more level specs, taken from a "levels" list or else from
 * top-level name/elevation, and returns an error when neither yields a spec. Without commit it
 * only echoes the specs back as a preview. With commit it creates every level inside one
 * transaction and reports each new level's id, final name and elevation read back in mm. Preview
 * and Committed build the two response shapes, each carrying a mode and an item count.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.RevitPlugin.Operations;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations
{
    /// <summary>
    /// Creates levels: resolve inputs, validate, preview, then create in a
    /// single transaction.
    /// </summary>
    public class CreateLevelsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            Document doc = app.ActiveUIDocument.Document;
            bool commit = ParameterHelpers.GetBool(parameters, "commit", false);

            // Each entry: { name?, elevation (mm) } —
            // a single level uses the top-level name/elevation, a batch uses
            // "levels": [ {name?, elevation}, ... ].
            var specs = ParameterHelpers.GetFilters(parameters, "levels");
            // The single-level fallback runs only when the list is empty; a spec is built if an
            // "elevation" key exists or a name is non-empty, so {name:"L3"} alone gives a level at
            // elevation 0.
            if (specs.Count == 0)
            {
                string singleName = ParameterHelpers.GetString(parameters, "name");
                if (parameters.ContainsKey("elevation") || !string.IsNullOrEmpty(singleName))
                    specs.Add(new Dictionary<string, object>
                    {
                        ["name"] = singleName,
                        ["elevation"] = ParameterHelpers.GetDouble(parameters, "elevation", 0.0),
                    });
            }
            if (specs.Count == 0)
                return new { error = "Provide a level 'name'/'elevation' or a 'levels' list." };

            if (!commit)
                return Preview("levels", specs.Select(r => (object)new
                {
                    name = ParameterHelpers.GetString(r, "name"),
                    elevation = ParameterHelpers.GetDouble(r, "elevation", 0.0),
                }).ToList());

            var created = new List<object>();
            using (var t = new Transaction(doc, "ZALLARIA: create levels"))
            {
                t.Start();
                foreach (var r in specs)
                {
                    double elev = ParameterHelpers.GetDouble(r, "elevation", 0.0);
                    // The elevation is given in mm and converted to Revit internal length units
                    // before creation.
                    var level = Level.Create(doc, Units.LengthToInternal(elev, "mm"));
                    string nm = ParameterHelpers.GetString(r, "name");
                    // Any exception from the rename is swallowed, so the level keeps the name
                    // Revit assigned, and the report below shows whatever name the level actually
                    // has.
                    if (!string.IsNullOrEmpty(nm)) { try { level.Name = nm; } catch { } }
                    // The reported elevation is read back from the created level and converted to
                    // mm, not copied from the request.
                    created.Add(new { id = RevitCompat.IdStr(level.Id), name = level.Name,
                        elevation = Units.InternalToMm(level.Elevation) });
                }
                // All levels are committed together; an exception from Level.Create leaves the
                // block before Commit, and the uncommitted transaction is rolled back on dispose.
                t.Commit();
            }
            return Committed("levels", created);
        }

        /// <summary>
        /// The note counts the items, e.g. three specs with kind "levels" give "would create 3
        /// levels".
        /// </summary>
        internal static Dictionary<string, object> Preview(string kind, List<object> items) => new()
        {
            ["mode"] = OperationHelpers.ModePreview,
            ["count"] = items.Count,
            [kind] = items,
            ["note"] = $"Preview only — would create {items.Count} {kind}. Re-call with commit:true.",
        };

        /// <summary>
        /// Items go under "created" rather than under the kind key that Preview uses.
        /// </summary>
        internal static Dictionary<string, object> Committed(string kind, List<object> items) => new()
        {
            ["mode"] = OperationHelpers.ModeCommitted,
            ["count"] = items.Count,
            ["created"] = items,
        };
    }
}
