/*
 * Lists the two Rd file kinds; Rd7 has value 0 and Rd3 value 1.
 */
namespace GalsaTro.OBNEVAN.Files
{
    public enum RdFileType
    {
        Rd7,
        Rd3,
    }
}
