/*
 * Supplies the default camera focus mode, the string "pinhole".
 */
namespace bella_rhino
{
    internal static class CameraDefaults
    {
        public static string FocusMode => "pinhole";
    }
}
