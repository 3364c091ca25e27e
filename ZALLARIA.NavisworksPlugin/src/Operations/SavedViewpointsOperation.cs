/*
 * Lists, saves, jumps to, reads and deletes saved viewpoints. Listing walks the saved-viewpoint
 * tree recursively and records each viewpoint with its folder path. The jump and delete operations
 * look a viewpoint up by name through NavisworksHelpers.FindSavedViewpoint. They throw when the
 * name is empty or when no viewpoint is found. Saving and reading both work from a copy of the
 * current viewpoint.
 */
namespace ZALLARIA.NavisworksPlugin.Operations
{
    using System;
    using System.Collections.Generic;
    using Autodesk.Navisworks.Api;

    public class ListViewpointsOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            var list = new List<object>();
            WalkViewpoints(doc.SavedViewpoints.RootItem, "", list);
            return new { count = list.Count, viewpoints = list };
        }

        /// <summary>
        /// Depth-first walk that builds slash-joined paths: a viewpoint North inside folder Level 1
        /// inside folder Site is listed as Site/Level 1/North. Children that are neither viewpoints
        /// nor groups are skipped.
        /// </summary>
        private void WalkViewpoints(GroupItem group, string prefix, List<object> list)
        {
            foreach (var child in group.Children)
            {
                if (child is SavedViewpoint vp)
                    list.Add(new { name = prefix + vp.DisplayName, type = "viewpoint" });
                else if (child is GroupItem gi)
                    WalkViewpoints(gi, prefix + gi.DisplayName + "/", list);
            }
        }
    }

    public class SaveViewpointOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            string name = NavisworksHelpers.GetString(parameters, "name");
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("name is required");

            // The current viewpoint is copied first, so later camera moves do not change the saved
            // one. No check is made for an existing viewpoint with the same name.
            var vp = new SavedViewpoint(doc.CurrentViewpoint.CreateCopy()) { DisplayName = name };
            doc.SavedViewpoints.AddCopy(vp);
            return new { name };
        }
    }

    public class GotoViewpointOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            string name = NavisworksHelpers.GetString(parameters, "name");
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("name is required");

            SavedViewpoint vp = NavisworksHelpers.FindSavedViewpoint(doc.SavedViewpoints.RootItem, name);
            if (vp == null) throw new InvalidOperationException($"Viewpoint '{name}' not found");

            // The current view takes its settings from the stored viewpoint. The reply uses the
            // stored display name rather than the requested string.
            doc.CurrentViewpoint.CopyFrom(vp.Viewpoint);
            return new { name = vp.DisplayName, jumped = true };
        }
    }

    public class GetCurrentViewpointOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            // Projection is sent as its enum name, and position as separate x, y and z numbers.
            Viewpoint vp = doc.CurrentViewpoint.CreateCopy();
            return new
            {
                position = new { x = vp.Position.X, y = vp.Position.Y, z = vp.Position.Z },
                projection = vp.Projection.ToString(),
                focalDistance = vp.FocalDistance,
                hasLighting = vp.HasLighting
            };
        }
    }

    public class DeleteViewpointOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            string name = NavisworksHelpers.GetString(parameters, "name");
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("name is required");

            SavedViewpoint vp = NavisworksHelpers.FindSavedViewpoint(doc.SavedViewpoints.RootItem, name);
            if (vp == null) throw new InvalidOperationException($"Viewpoint '{name}' not found");

            // Removes the viewpoint found by the same lookup that GotoViewpointOperation uses.
            doc.SavedViewpoints.Remove(vp);
            return new { name, deleted = true };
        }
    }
}
