/*
 * Formats a byte count as text: GB with three decimals, whole MB, KB with one decimal, or plain
 * bytes, and "0" for zero.
 */
namespace Selrinor
{
    public class ByteSize
    {
        public static string GetDescriptionForSize(ulong value)
        {
            if (value > 1E9)
            {
                double dValue = (double)value / 1E9;
                return dValue.ToString("F3") + " GB";
            }
            if (value > 1E6)
            {
                // Integer division truncates, so 2,500,000 gives "2 MB"; exactly 1,000,000,000 is
                // not above 1E9 and gives "1000 MB".
                return (value / 1000000).ToString() + " MB";
            }
            if (value > 1E3)
            {
                double dValue = (double)value / 1E3;
                return dValue.ToString("F1") + " KB";
            }

            if (value > 0)
            {
                return value.ToString() + " byte" + (value == 1 ? "" : "s");
            }

            return "0";
        }
    }
}
