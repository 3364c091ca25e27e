/*
 * Maps action name strings to operation instances. Each instance is created once when the class
 * initializes and is returned for every request with that action. Lookup uses the dictionary's
 * default comparer, so keys are exact and case-sensitive. An unknown action throws, and the error
 * lists all available keys.
 */
using System;
using System.Collections.Generic;

namespace ZALLARIA.NavisworksPlugin.Operations
{
    public static class NavisworksOperationRouter
    {
        /// <summary>
        /// Adding an action means adding an entry here. A duplicate key in this initializer would
        /// throw while the class initializes, making every route fail.
        /// </summary>
        private static readonly Dictionary<string, INavisworksOperation> _ops =
            new Dictionary<string, INavisworksOperation>
            {
                { "health_check",          new HealthCheckOperation() },
                { "get_document_info",     new GetDocumentInfoOperation() },
                { "get_model_statistics",  new GetModelStatisticsOperation() },

                // Clash
                { "list_clash_tests",      new ListClashTestsOperation() },
                { "create_clash_test",     new CreateClashTestOperation() },
                { "run_clash_test",        new RunClashTestOperation() },
                { "get_clash_results",     new GetClashResultsOperation() },
                { "get_clash_image",       new GetClashImageOperation() },
                { "focus_clash",           new FocusClashOperation() },
                { "set_clash_results",     new SetClashResultsOperation() },
                { "delete_clash_test",     new DeleteClashTestOperation() },

                { "set_clash_selections",  new SetClashSelectionsOperation() },
                { "create_clash_group",    new CreateClashGroupOperation() },
                { "list_clash_groups",     new ListClashGroupsOperation() },
                { "add_clashes_to_group",  new AddClashesToGroupOperation() },
                { "set_clash_group_status", new SetClashGroupStatusOperation() },
                { "delete_clash_group",    new DeleteClashGroupOperation() },

                // Sets
                { "list_sets",             new ListSetsOperation() },
                { "create_selection_set",  new CreateSelectionSetOperation() },
                { "create_search_set",     new CreateSearchSetOperation() },
                { "get_selection_set_items", new GetSelectionSetItemsOperation() },
                { "execute_search_set",    new ExecuteSearchSetOperation() },
                { "delete_set",            new DeleteSetOperation() },

                // Selection / properties
                { "find_items",            new FindItemsOperation() },
                { "find_items_by_name",    new FindItemsByNameOperation() },
                { "get_current_selection", new GetCurrentSelectionOperation() },
                { "get_element_properties", new GetElementPropertiesOperation() },
                { "select_all",            new SelectAllOperation() },
                { "deselect_all",          new DeselectAllOperation() },

                // Visualization
                { "color_elements",        new ColorElementsOperation() },
                { "set_transparency",      new SetTransparencyOperation() },
                { "hide_elements",         new HideElementsOperation() },
                { "unhide_all",            new UnhideAllOperation() },
                { "isolate_elements",      new IsolateElementsOperation() },
                { "reset_overrides",       new ResetOverridesOperation() },

                // Viewpoints
                { "list_viewpoints",       new ListViewpointsOperation() },
                { "save_viewpoint",        new SaveViewpointOperation() },
                { "goto_viewpoint",        new GotoViewpointOperation() },
                { "get_current_viewpoint", new GetCurrentViewpointOperation() },
                { "delete_viewpoint",      new DeleteViewpointOperation() }
            };

        /// <summary>
        /// A null action makes TryGetValue throw ArgumentNullException before the unknown-action
        /// message is built.
        /// </summary>
        public static INavisworksOperation Route(string action)
        {
            INavisworksOperation op;
            if (_ops.TryGetValue(action, out op)) return op;
            throw new ArgumentException(
                $"Unknown Navisworks action: '{action}'. Available: {string.Join(", ", _ops.Keys)}");
        }
    }
}
