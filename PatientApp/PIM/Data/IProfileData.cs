/*
 * Stored profile record pairing an integer id with its string content.
 */
namespace PatientApp.PIM.Data
{
    public interface IProfileData
    {
        int Id { get; set; }
        string Content { get; set; }
    }
}
