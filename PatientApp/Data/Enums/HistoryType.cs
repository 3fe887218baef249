/*
 * Tags history rows as entries, headers or an empty marker; NotSet is zero.
 */
namespace PatientApp.Data.Enums
{
    public enum HistoryType
    {
        NotSet,

        Scheduled,

        Manual,

        RecordSymptoms,

        MonthHeader,

        DateHeader,

        NoEntries,
    } 

}
