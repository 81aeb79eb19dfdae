// Stand-in for Microsoft Exchange's transport API (Microsoft.Exchange.Data.TextConverters and
// Microsoft.Exchange.Data.Globalization): only the members that EAAP calls.
using System.IO;
using System.Text;

namespace Microsoft.Exchange.Data.TextConverters
{
    public enum HeaderFooterFormat
    {
        Html
    }

    public class TextToText
    {
        public Encoding InputEncoding { get; set; }
        public HeaderFooterFormat HeaderFooterFormat { get; set; }
        public string Header { get; set; }

        // Writes Header, then the input text, in InputEncoding.
        public void Convert(Stream input, Stream output)
        {
            byte[] bytes = InputEncoding.GetBytes(Header + new StreamReader(input, InputEncoding).ReadToEnd());
            output.Write(bytes, 0, bytes.Length);
        }
    }
}

namespace Microsoft.Exchange.Data.Globalization
{
    public static class Charset
    {
        public static Encoding GetEncoding(string name)
        {
            return Encoding.GetEncoding(name);
        }
    }
}
