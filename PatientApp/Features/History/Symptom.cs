/*
 * Symptom codes, each a separate bit, so Dizzy | Other gives 0x8001 without collision.
 */
namespace PatientApp.Features.History
{  
    public enum Symptom
    {
        Dizzy        = 0x8000,
        Fainted      = 0x4000,
        FastHeartBeat= 0x2000,
        ShortOfBreath= 0x1000,
        Fluttering   = 0x800,
        Other        = 0x1,
    }
}
