/*
 * Reads or sets one bit of an int by position; setValueFromBit clears the bit if it is set, then
 * adds it back only when bit is true.
 */
namespace NorraRia.Datas.Common.Utilities;

public static class BitUtils
{
    public static bool getBitFromValue(int val, int numByte)
    {
        int value = 1 << numByte;
        return ((val & value) != 0);
    }

    public static int setValueFromBit(int val, int numByte, bool bit)
    {
        int value = 1 << numByte;
        if ((val & value) != 0)
        {
            val -= value;
        }

        if (bit)
        {
            val += value;
        }

        return val;
    }
}
