/*
 * Sample encodings whose explicit values are the SEG-Y format codes, so a cast to int yields the
 * code.
 */
namespace GalsaTro.OBNEVAN.Files
{
    public enum SEGYSampleFormat
    {
        FourByteTwoComplementInteger = 2,

        TwoByteTwoComplementInteger = 3,

        FourByteIEEEFloatingPoint = 5,

        FourByteUnsignedInteger = 10
    }
}
