/*
 * Converts host names between Unicode and ASCII form through one shared IdnMapping; a leading "*."
 * or "_." label is stripped before conversion and re-added as "_." in ASCII form and "*." in
 * Unicode form.
 */
using System;
using System.Globalization;
namespace welratix.idna
{

public class
    Idn
{
    private static IdnMapping m_idn;
    static Idn()
    {
        m_idn = new IdnMapping();
        m_idn.AllowUnassigned = true;
        m_idn.UseStd3AsciiRules = true;
    }

    public static string ToAscii(string unicode)
    {
        string prefix = "";
        if (unicode.StartsWith("*.") || unicode.StartsWith("_."))
        {
            // For example, "*.bücher.de" becomes "_.xn--bcher-kva.de".
            prefix = "_.";
            unicode = unicode.Substring(2);
        }
        return prefix + m_idn.GetAscii(unicode);
    }

    public static string ToUnicode(string ascii)
    {
        string prefix = "";
        if (ascii.StartsWith("*.") || ascii.StartsWith("_."))
        {
            prefix = "*.";
            ascii = ascii.Substring(2);
        }
        return prefix + m_idn.GetUnicode(ascii);
    }
}
}
