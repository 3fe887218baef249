/*
 * Names three delivery choices: email, the primary phone, or a code.
 */
namespace PatientApp.Data.Enums
{
    public enum DeliveryMethodType
    {
        Email,
        PrimaryPhone,
        Code
    }

}
