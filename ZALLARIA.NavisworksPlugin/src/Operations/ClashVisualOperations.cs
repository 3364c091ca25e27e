using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;

namespace ZALLARIA.NavisworksPlugin.Operations
{
    // ------------------------------------------------------------------
    // Visual clash operations — image + focus + clash test selections.
    // ------------------------------------------------------------------

    // ------------------------------------------------------------------
    // zallaria_get_clash_image
    //   Render an image of the requested clash to PNG (base64) so the
    //   chat AI can show the user a snapshot. The renderer selects the
    //   two offending items, frames the active view on them, then ships
    //   a png of the requested size back over the wire.
    // ------------------------------------------------------------------
    public class GetClashImageOperation : INavisworksOperation
    {
        /// <summary>
        /// Selects the matched clash pair, frames the view on it and returns a PNG; GUID takes
        /// precedence over clash_name when both are given.
        /// </summary>
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            // Accept either ``test_name`` (canonical) or ``name`` (historic alias).
            var testName = NavisworksHelpers.GetString(parameters, "test_name");
            if (string.IsNullOrEmpty(testName))
                testName = NavisworksHelpers.GetString(parameters, "name");
            var guid = NavisworksHelpers.GetString(parameters, "guid");
            var clashName = NavisworksHelpers.GetString(parameters, "clash_name");
            int width = NavisworksHelpers.GetInt(parameters, "width", 1200);
            int height = NavisworksHelpers.GetInt(parameters, "height", 800);

            // Fail fast with a clear ArgumentException instead of walking
            // results looking for a non-existent target.
            if (string.IsNullOrEmpty(testName))
                throw new ArgumentException("test_name is required");

            var test = NavisworksHelpers.FindClashTestByName(doc.GetClash(), testName);
            if (test == null)
                throw new InvalidOperationException($"Clash test '{testName}' not found");

            byte[] png = null;
            string diag = null;
            bool matched = false;
            foreach (SavedItem child in ((GroupItem)test).Children)
            {
                if (matched) break;
                NavisworksHelpers.VisitClashResults(child, null, (r, grp) =>
                {
                    if (matched) return;
                    var resultGuid = NavisworksHelpers.SafeGetString(r, "Guid");
                    // With no GUID and no clash_name nothing can match, so the call ends in the
                    // not-found error.
                    bool isMatch = string.IsNullOrEmpty(guid)
                        ? !string.IsNullOrEmpty(clashName) && String.Equals(r.DisplayName, clashName, StringComparison.OrdinalIgnoreCase)
                        : String.Equals(resultGuid, guid, StringComparison.OrdinalIgnoreCase);
                    if (!isMatch) return;
                    // Setting matched first makes both the visitor and the outer loop skip the
                    // rest, so only the first matching result is rendered.
                    matched = true;
                    // Select the two clashing items so FocusOnCurrentSelection()
                    // can frame the pair before the image is captured.
                    try
                    {
                        var pair = new ModelItemCollection();
                        if (r.Item1 != null) pair.Add(r.Item1);
                        if (r.Item2 != null) pair.Add(r.Item2);
                        // CopyFrom replaces the user's current selection; it is left changed after
                        // the call returns.
                        if (pair.Count > 0) doc.CurrentSelection.CopyFrom(pair);
                    }
                    catch { /* selection is best-effort */ }
                    // Document.GenerateImage captures the active view at the
                    // requested resolution.
                    png = RenderSelection(doc, width, height, out diag);
                });
            }

            if (!matched)
                throw new InvalidOperationException("Clash not found in test (guid/name did not match).");

            if (png == null || png.Length == 0)
            {
                // A render failure comes back as ok = false with a message rather than an
                // exception, unlike the not-found cases.
                return new { ok = false, message = diag ?? "Could not render an image." };
            }

            return new
            {
                ok = true,
                mime = "png",
                image_base64 = Convert.ToBase64String(png)
            };
        }

        /// <summary>
        /// Returns null and sets diag on any failure; callers treat null or empty bytes as a failed
        /// render.
        /// </summary>
        private static byte[] RenderSelection(Document doc, int width, int height, out string diag)
        {
            diag = null;
            try
            {
                // Frame the active view around the current selection
                // BEFORE capture.
                try
                {
                    if (doc.ActiveView != null)
                        doc.ActiveView.FocusOnCurrentSelection();
                }
                catch { /* no active view → capture whatever is shown */ }

                // GenerateImage returns a Bitmap that must be disposed; the using block releases
                // it after encoding.
                using (var bmp = doc.GenerateImage(ImageGenerationStyle.Scene, width, height, false))
                {
                    if (bmp == null) { diag = "GenerateImage returned null"; return null; }
                    using (var ms = new MemoryStream())
                    {
                        bmp.Save(ms, ImageFormat.Png);
                        return ms.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                diag = ex.Message;
                return null;
            }
        }
    }

    // ------------------------------------------------------------------
    // zallaria_focus_clash — focus camera + selection on a single clash.
    // ------------------------------------------------------------------
    public class FocusClashOperation : INavisworksOperation
    {
        /// <summary>
        /// Same matching rules as the image operation, but leaves the selection and camera on the
        /// clash and returns no image.
        /// </summary>
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            // Accept either ``test_name`` (canonical) or ``name`` (historic alias).
            var testName = NavisworksHelpers.GetString(parameters, "test_name");
            if (string.IsNullOrEmpty(testName))
                testName = NavisworksHelpers.GetString(parameters, "name");
            var guid = NavisworksHelpers.GetString(parameters, "guid");
            var clashName = NavisworksHelpers.GetString(parameters, "clash_name");
            if (string.IsNullOrEmpty(testName))
                throw new ArgumentException("test_name is required");

            var test = NavisworksHelpers.FindClashTestByName(doc.GetClash(), testName);
            if (test == null)
                throw new InvalidOperationException($"Clash test '{testName}' not found");

            bool matched = false;
            foreach (SavedItem child in ((GroupItem)test).Children)
            {
                if (matched) break;
                NavisworksHelpers.VisitClashResults(child, null, (r, grp) =>
                {
                    if (matched) return;
                    var resultGuid = NavisworksHelpers.SafeGetString(r, "Guid");
                    bool isMatch = string.IsNullOrEmpty(guid)
                        ? !string.IsNullOrEmpty(clashName) && String.Equals(r.DisplayName, clashName, StringComparison.OrdinalIgnoreCase)
                        : String.Equals(resultGuid, guid, StringComparison.OrdinalIgnoreCase);
                    if (!isMatch) return;
                    matched = true;
                    var pair = new ModelItemCollection();
                    if (r.Item1 != null) pair.Add(r.Item1);
                    if (r.Item2 != null) pair.Add(r.Item2);
                    // Unlike the image operation, a selection failure here is not caught and fails
                    // the whole call.
                    if (pair.Count > 0) doc.CurrentSelection.CopyFrom(pair);
                    try
                    {
                        if (doc.ActiveView != null) doc.ActiveView.FocusOnCurrentSelection();
                    }
                    catch
                    {
                        // Ignore silently, the selection itself is the user-visible signal.
                    }
                });
            }

            if (!matched)
                throw new InvalidOperationException("Clash not found in test (guid/name did not match).");

            return new { ok = true };
        }
    }

    // ------------------------------------------------------------------
    // zallaria_set_clash_selections
    //   Update SelectionA / SelectionB on an existing clash test.
    //   This operation NEVER deletes geometry — it only edits the
    //   test's selection sets, which Navisworks uses next time the test
    //   is re-run.
    // ------------------------------------------------------------------
    public class SetClashSelectionsOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            var testName = NavisworksHelpers.GetString(parameters, "name");
            if (string.IsNullOrEmpty(testName))
                throw new ArgumentException("name is required");
            var selA = NavisworksHelpers.GetString(parameters, "selectionA");
            var selB = NavisworksHelpers.GetString(parameters, "selectionB");
            // GetString returning null means the key is absent; an empty string still goes through
            // ResolveNamedSet.
            if (selA == null && selB == null)
                throw new ArgumentException("At least one of selectionA / selectionB is required");

            var clashDoc = doc.GetClash();
            // Both named sets are resolved before the test lookup, so an unresolvable set fails
            // before any test is changed.
            ModelItemCollection setA = selA != null ? NavisworksHelpers.ResolveNamedSet(doc, selA) : null;
            ModelItemCollection setB = selB != null ? NavisworksHelpers.ResolveNamedSet(doc, selB) : null;
            SavedItemReference match = null;
            foreach (SavedItem child in ((GroupItem)clashDoc.TestsData.Value.TestsRoot).Children)
            {
                if (child is ClashTest t && String.Equals(t.DisplayName, testName, StringComparison.OrdinalIgnoreCase))
                {
                    match = clashDoc.TestsData.CreateReference(child);
                    break;
                }
            }
            if (match == null)
                throw new InvalidOperationException($"Clash test '{testName}' not found");
            var test = (ClashTest)clashDoc.TestsData.ResolveReference(match);
            // The document's test is read-only: the edit goes on a copy, which the document then
            // takes. Only the sides supplied are overwritten; an omitted side keeps its existing
            // selection.
            var copy = (ClashTest)test.CreateCopy();
            if (setA != null) copy.SelectionA.Selection.CopyFrom(setA);
            if (setB != null) copy.SelectionB.Selection.CopyFrom(setB);
            clashDoc.TestsData.TestsEditTestFromCopy(test, copy);
            return new
            {
                name = testName,
                selectionA = selA,
                selectionB = selB,
                resolved_a = setA?.Count ?? 0,
                resolved_b = setB?.Count ?? 0
            };
        }
    }
}
