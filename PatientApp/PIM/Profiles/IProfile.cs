namespace PatientApp.PIM.Profiles
{
    public interface IProfile
    {
        int Id { get; set; }
        string Name { get; set; }
        int ContentVersion { get; set; }
        /// <summary>
        /// Schema version is a float, so exact equality comparisons can misjudge it.
        /// </summary>
        float ProfileSchemaVersion { get; set; }
    }
}
