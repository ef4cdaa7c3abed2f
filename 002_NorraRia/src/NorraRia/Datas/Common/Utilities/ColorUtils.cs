/*
 * Converts between "rgb(r,g,b)" strings and a packed int with red in the high byte, green in the
 * middle byte and blue in the low byte. Parsing is lenient and never throws.
 */
namespace NorraRia.Datas.Common.Utilities;

public static class ColorUtils
{
    public static int convertiColorToVal(string color)
    {
        int val = 0;
        try
        {
            // Any string that does not start with "rgb(", or lacks either comma or the closing
            // parenthesis, yields 0. A component that fails to parse counts as 0 while the others
            // still apply.
            if (color.StartsWith("rgb("))
            {
                int offset = color.IndexOf(',');
                if (offset != -1)
                {
                    string part = color.Substring(4, offset - 4);
                    color = color.Substring(offset + 1);
                    int red = 0;
                    try
                    {
                        red = int.Parse(part);
                    }
                    catch { }

                    offset = color.IndexOf(',');
                    if (offset != -1)
                    {
                        part = color.Substring(0, offset);
                        color = color.Substring(offset + 1);
                        int green = 0;
                        try
                        {
                            green = int.Parse(part);
                        }
                        catch { }

                        offset = color.IndexOf(')');
                        if (offset != -1)
                        {
                            part = color.Substring(0, offset);
                            int blue = 0;
                            try
                            {
                                blue = int.Parse(part);
                            }
                            catch { }

                            // Example: "rgb(18,52,86)" gives 18*65536 + 52*256 + 86 = 1193046.
                            // Components are not clamped, so a value above 255 spills into the
                            // neighbouring byte.
                            val = red * 65536 + green * 256 + blue;
                        }
                    }
                }
            }
        }
        catch (Exception)
        { }

        return val;
    }

    public static string convertiValToColor(int color)
    {
        if (color == 0)
        {
            return "rgb(0,0,0)";
        }

        // Red is taken by division, so any bits above the low 24 end up in red, while green and
        // blue are masked to one byte each. Example: 1193046 gives red 18, green 52 and blue 86.
        int red = color / 65536;
        int blue = color & 255;
        int green = (color & 65280) / 256;
        return "rgb(" + red.ToString() + "," + green.ToString() + "," + blue.ToString() + ")";
    }
}
