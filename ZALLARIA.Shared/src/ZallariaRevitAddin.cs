/*
 * Holds the add-in's fixed identifier as a compile-time string constant.
 */
namespace ZALLARIA.Shared
{
    public static class ZallariaRevitAddin
    {
        public const string AddInId = "A1B2C3D4-E5F6-7890-ABCD-EF1234567890";
    }
}
