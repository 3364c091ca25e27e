/*
 * Turns an action name from a request into the operation object that carries it out. A static
 * dictionary, built once when the class is first touched, holds a prebuilt instance per name.
 * Route looks up the name and hands back that instance, leaving the caller to run Execute on it.
 * Every operation constructor runs during that first use, so a constructor that throws makes each
 * later Route call fail with a TypeInitializationException. Several aliases point at the same
 * operation class, such as "delete_element" and "delete_elements", "color_elements" and
 * "override_graphics", or "create_point_based_element" and "place_family". The read and write
 * group comments in the table are for reading only, because Route treats every entry alike.
 */
using System;
using System.Collections.Generic;

namespace ZALLARIA.RevitPlugin.Operations
{
    /// <summary>
    /// Registry for Revit operations.
    /// Maps task names to operation implementations.
    /// </summary>
    public static class OperationRouter
    {
        /// <summary>
        /// One operation object per task name is created when the class is first used and reused
        /// for every request, so an operation must keep no state between calls. Keys match
        /// case-sensitively, so "Get_Levels" does not route. The initializer adds each entry with
        /// Add, so a repeated key throws when the type initializes and makes every route fail.
        /// Singular and plural names such as "create_level" and "create_levels" are separate keys
        /// that route to the same class, which takes a single item or a list.
        /// </summary>
        private static readonly Dictionary<string, IRevitOperation> _operations = new Dictionary<string, IRevitOperation>
        {
            // Read Operations
            {"get_model_info", new GetModelInfoOperation()},
            {"get_levels", new GetLevelsOperation()},
            {"get_sheets", new GetSheetsOperation()},
            {"get_views", new GetViewsOperation()},
            {"get_rooms", new GetRoomsOperation()},
            {"get_warnings", new GetWarningsOperation()},
            {"get_linked_models", new GetLinkedModelsOperation()},
            {"get_elements", new GetElementsOperation()},
            {"get_element_parameters", new GetElementParametersOperation()},
            {"get_current_view_info", new GetCurrentViewInfoOperation()},
            {"get_current_view_elements", new GetCurrentViewElementsOperation()},
            {"get_selected_elements", new GetSelectedElementsOperation()},
            {"get_available_family_types", new GetAvailableFamilyTypesOperation()},
            {"get_material_quantities", new GetMaterialQuantitiesOperation()},
            {"analyze_model_statistics", new AnalyzeModelStatisticsOperation()},

            // More read operations
            {"query_elements", new QueryElementsOperation()},
            {"list_categories", new ListCategoriesOperation()},
            {"summarize_warnings", new SummarizeWarningsOperation()},
            {"find_unplaced_views", new FindUnplacedViewsOperation()},
            {"estimate_purge", new EstimatePurgeOperation()},
            {"find_duplicate_types", new FindDuplicateTypesOperation()},
            {"list_design_options", new ListDesignOptionsOperation()},
            {"find_singleton_groups", new FindSingletonGroupsOperation()},
            {"list_imports", new ListImportsOperation()},
            {"list_schedules", new ListSchedulesOperation()},
            {"read_schedule", new ReadScheduleOperation()},
            {"analyze_rooms", new AnalyzeRoomsOperation()},
            {"find_untagged_elements", new FindUntaggedElementsOperation()},
            {"audit_views", new AuditViewsOperation()},
            {"type_usage", new TypeUsageOperation()},
            {"get_element_provenance", new GetElementProvenanceOperation()},
            {"list_worksets", new ListWorksetsOperation()},
            {"get_links", new GetLinksOperation()},

            // Write Operations
            {"update_parameters", new UpdateParametersOperation()},
            {"create_line_based_element", new CreateLineBasedElementOperation()},
            {"create_point_based_element", new PlaceFamilyOperation()},
            {"create_surface_based_element", new CreateFloorOperation()},
            {"create_room", new CreateRoomsOperation()},
            {"create_level", new CreateLevelsOperation()},
            {"create_grid", new CreateGridsOperation()},
            {"delete_element", new DeleteElementsOperation()},
            {"operate_element", new OperateElementOperation()},
            {"color_elements", new OverrideGraphicsOperation()},
            {"tag_all_walls", new TagAllWallsOperation()},
            {"tag_all_rooms", new TagAllRoomsOperation()},
            {"send_code_to_revit", new SendCodeToRevitOperation()},
            {"get_clashes", new GetClashesOperation()},

            // More write operations
            {"modify_elements", new ModifyElementsOperation()},
            {"transform_elements", new TransformElementsOperation()},
            {"change_type", new ChangeTypeOperation()},
            {"flip_elements", new FlipElementsOperation()},
            {"pin_elements", new PinElementsOperation()},
            {"group_elements", new GroupElementsOperation()},
            {"delete_elements", new DeleteElementsOperation()},
            {"purge_unused", new PurgeUnusedOperation()},
            {"set_workset", new SetWorksetOperation()},
            {"tag_elements", new TagElementsOperation()},
            {"override_graphics", new OverrideGraphicsOperation()},
            {"dimension_datums", new DimensionDatumsOperation()},
            {"create_text_note", new CreateTextNoteOperation()},
            {"create_sheets", new CreateSheetsOperation()},
            {"place_views_on_sheet", new PlaceViewsOnSheetOperation()},
            {"create_view", new CreateViewOperation()},
            {"duplicate_views", new DuplicateViewsOperation()},
            {"apply_view_template", new ApplyViewTemplateOperation()},
            {"set_view_properties", new SetViewPropertiesOperation()},
            {"create_levels", new CreateLevelsOperation()},
            {"create_grids", new CreateGridsOperation()},
            {"create_walls", new CreateWallsOperation()},
            {"place_family", new PlaceFamilyOperation()},
            {"create_rooms", new CreateRoomsOperation()},
            {"create_floor", new CreateFloorOperation()},
            {"run_plan", new RunPlanOperation()},
            {"model_audit", new ModelAuditOperation()},
            {"create_plan_set", new CreatePlanSetOperation()},
            {"apply_external_data", new ApplyExternalDataOperation()},
            {"query_linked_elements", new QueryLinkedElementsOperation()},
            {"compare_models", new CompareModelsOperation()},
            {"copy_from_link", new CopyFromLinkOperation()},
            {"quantity_takeoff", new QuantityTakeoffOperation()},
            {"area_program", new AreaProgramOperation()},
            {"create_view_filter", new CreateViewFilterOperation()},
            {"set_section_box", new SetSectionBoxOperation()},
            {"isolate_elements", new IsolateElementsOperation()},
            {"create_schedule", new CreateScheduleOperation()},
            {"coordinate_audit", new CoordinateAuditOperation()},
            {"clash_check", new ClashCheckOperation()},
            {"place_hosted_family", new PlaceHostedFamilyOperation()},
            {"create_ceiling", new CreateCeilingOperation()},
            {"create_roof", new CreateRoofOperation()},
            {"create_pipe", new CreatePipeOperation()},
            {"create_duct", new CreateDuctOperation()},
            {"export", new ExportOperation()},
            {"show_elements", new ShowElementsOperation()},
            {"duplicate_type", new DuplicateTypeOperation()},
            {"create_project_parameter", new CreateProjectParameterOperation()},
        };

        /// <summary>
        /// Route is the only public member. It returns the shared instance registered under the
        /// exact action string, so two requests for the same name get the same object. Aliases of
        /// one class hold separate objects, so "create_level" and "create_levels" give equal
        /// behaviour but not the same instance. A null action makes TryGetValue throw
        /// ArgumentNullException before the unknown-action message below is built.
        /// </summary>
        public static IRevitOperation Route(string action)
        {
            // The dictionary uses the default string comparer, so lookup is ordinal and exact. A
            // name with different casing or with surrounding spaces, such as "get_levels ", does
            // not match and falls through to the exception.
            if (_operations.TryGetValue(action, out var operation))
                return operation;

            // The message names the unknown action and joins every registered key with commas in
            // the dictionary's enumeration order. For example, Route("get_level") throws "Unknown
            // action: 'get_level'. Supported: get_model_info, get_levels, ...". The list has close
            // to a hundred names and grows with each registration.
            throw new ArgumentException(
                $"Unknown action: '{action}'. " +
                $"Supported: {string.Join(", ", _operations.Keys)}");
        }
    }
}
