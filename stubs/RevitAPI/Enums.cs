// Stand-in for the Revit API (an in-memory host written from the add-in's calls), not the API.
namespace Autodesk.Revit.DB
{
    /// <summary>The categories the add-in names (negative values, as category ids are).</summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        /// <summary>
        /// Later members count up by one from here, so these values differ from Revit's category
        /// ids (Revit's OST_Walls is -2000011); compare members, not raw numbers.
        /// </summary>
        OST_Areas = -2001000,
        OST_CableTray, OST_Casework, OST_Ceilings, OST_Columns, OST_Conduit, OST_CurtainWallPanels, OST_DesignOptions, OST_Dimensions, OST_DoorTags,
        OST_Doors, OST_DuctCurves, OST_DuctSystem, OST_ElectricalEquipment, OST_ElectricalFixtures, OST_Floors, OST_Furniture, OST_GenericAnnotation,
        OST_GenericModel, OST_Grids, OST_IOSModelGroups, OST_Levels, OST_LightingFixtures, OST_Mass, OST_Materials, OST_MechanicalEquipment,
        OST_MultiCategoryTags, OST_Parking, OST_PipeCurves, OST_PipingSystem, OST_PlumbingFixtures, OST_ProjectBasePoint, OST_ProjectInformation,
        OST_Roofs, OST_RoomTags, OST_Rooms, OST_RvtLinks, OST_ScheduleGraphics, OST_Schedules, OST_SharedBasePoint, OST_Sheets, OST_Site,
        OST_SpecialityEquipment, OST_Sprinklers, OST_Stairs, OST_StairsRailing, OST_StructuralColumns, OST_StructuralFoundation, OST_StructuralFraming,
        OST_TextNotes, OST_TitleBlocks, OST_Topography, OST_Viewports, OST_Views, OST_WallTags, OST_Walls, OST_WindowTags, OST_Windows,
        OST_ImportObjectStyles
    }
    /// <summary>The built-in parameters the add-in names.</summary>
    public enum BuiltInParameter
    {
        INVALID = -1,
        /// <summary>
        /// These values are also sequential here, unlike Revit's built-in parameter ids.
        /// </summary>
        ALL_MODEL_INSTANCE_COMMENTS = -1010000,
        ALL_MODEL_MARK, BASEPOINT_ANGLETON_PARAM, BASEPOINT_EASTWEST_PARAM, BASEPOINT_ELEVATION_PARAM, BASEPOINT_NORTHSOUTH_PARAM, CURVE_ELEM_LENGTH,
        DATUM_TEXT, ELEM_PARTITION_PARAM, HOST_AREA_COMPUTED, HOST_PERIMETER_COMPUTED, HOST_VOLUME_COMPUTED, INSTANCE_REFERENCE_LEVEL_PARAM,
        LEVEL_ELEV, LEVEL_PARAM, MATERIAL_ID_PARAM, PROJECT_NAME, RBS_CURVE_DIAMETER_PARAM, RBS_DUCT_SYSTEM_TYPE_PARAM, RBS_PIPE_DIAMETER_PARAM,
        RBS_PIPING_SYSTEM_TYPE_PARAM, RBS_START_LEVEL_PARAM, ROOM_AREA, ROOM_DEPARTMENT, ROOM_NAME, ROOM_NUMBER, ROOM_PERIMETER,
        SCHEDULE_BASE_LEVEL_PARAM, SCHEDULE_LEVEL_PARAM, SHEET_NAME, SHEET_NUMBER, SYMBOL_NAME_PARAM, VIEW_NAME, VIEW_SCALE, WALL_BASE_CONSTRAINT,
        WALL_BASE_OFFSET, WALL_STRUCTURAL_SIGNIFICANT, WALL_USER_HEIGHT_PARAM, WINDOW_TYPE_ID
    }
}
