/*
 * Holds fixed strings for stored preference values, with an unset marker distinct from empty.
 */
namespace PatientApp.Data.Constants
{
    public static class PreferenceValues
    {
        public const string ValueNotSet = "NOT_SET";
        public const string ValueTrue = "true";
        public const string ValueFalse = "false";
        public const string ValueEmpty = "";
    }
}
