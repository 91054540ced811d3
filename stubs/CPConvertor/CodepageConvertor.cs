// Stand-in for the accounting program's code page converter (SPPC.CPConvertor): the accounting
// program stores Persian text as Windows-1256 bytes that read back as Windows-1252 characters.
using System.Text;

namespace SPPC.CPConvertor
{
    public class CodepageConvertor
    {
        // Windows-1252 characters of the bytes 0x80 to 0x9F; the five bytes it leaves undefined
        // read back as the control character of the same number.
        private const string Cp1252High = "\u20AC\u0081\u201A\u0192\u201E\u2026\u2020\u2021\u02C6\u2030\u0160\u2039\u0152\u008D\u017D\u008F" +
                                          "\u0090\u2018\u2019\u201C\u201D\u2022\u2013\u2014\u02DC\u2122\u0161\u203A\u0153\u009D\u017E\u0178";

        public string fromTadbir(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            var bytes = new byte[text.Length];
            for (int i = 0; i < text.Length; i++)
            {
                int high = Cp1252High.IndexOf(text[i]);
                bytes[i] = high >= 0 ? (byte)(0x80 + high) : (byte)text[i];
            }
            return Encoding.GetEncoding(1256).GetString(bytes);
        }
    }
}
