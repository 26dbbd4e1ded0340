using System.Text;
using System.Xml;

namespace Prilarex.Data.Services.Exports;

/// <summary>Opens the Import Data document and owns the &lt;TALLYMESSAGE&gt; frame.</summary>
/// <remarks>
/// We write straight to an XmlWriter rather than through a serializer because Tally's dialect is not clean
/// XML: the &amp;#4; marker below is written raw and character checking is off.
///
/// The document is written as little-endian UTF-16 with a byte-order mark, not as UTF-8.
/// </remarks>
internal sealed class TallyXml : IDisposable
{
    private readonly StreamWriter _text;
    private bool _finished;

    public TallyXml(Stream output, string report)
    {
        // leaveOpen keeps the caller's stream usable after Dispose; the caller owns and closes it.
        _text = new StreamWriter(output, new UnicodeEncoding(bigEndian: false, byteOrderMark: true),
            bufferSize: 64 << 10, leaveOpen: true);
        W = XmlWriter.Create(_text, new XmlWriterSettings
        {
            OmitXmlDeclaration = true, Indent = true, IndentChars = " ", NewLineChars = "\r\n",
            CheckCharacters = false,
        });
        W.WriteStartElement("ENVELOPE");
        W.WriteStartElement("HEADER");
        W.WriteElementString("TALLYREQUEST", "Import Data");
        W.WriteEndElement();
        W.WriteStartElement("BODY");
        W.WriteStartElement("IMPORTDATA");
        W.WriteStartElement("REQUESTDESC");
        W.WriteElementString("REPORTNAME", report);
        W.WriteEndElement();
        W.WriteStartElement("REQUESTDATA");
    }

    public XmlWriter W { get; }

    public void BeginMessage()
    {
        W.WriteStartElement("TALLYMESSAGE");
        // Declares the UDF prefix on each message so elements inside can use it.
        W.WriteAttributeString("xmlns", "UDF", null, "TallyUDF");
    }

    public void EndMessage() => W.WriteEndElement();

    /// <summary>
    /// &lt;X&gt;&amp;#4; word&lt;/X&gt; - the marker is written raw, followed by a space and the word.
    /// </summary>
    public void Marked(string element, string word)
    {
        W.WriteStartElement(element);
        // Written raw so the ampersand is not escaped to &amp;amp;; this is why CheckCharacters is
        // off in the settings.
        W.WriteRaw("&#4; " + word);
        W.WriteEndElement();
    }

    /// <summary>
    /// Close the envelope and flush. Idempotent.
    /// </summary>
    public void Finish()
    {
        if (_finished) return;
        _finished = true;
        // These four closes pair with the starts in the constructor; the HEADER and REQUESTDESC
        // elements were already closed there.
        W.WriteEndElement(); // REQUESTDATA
        W.WriteEndElement(); // IMPORTDATA
        W.WriteEndElement(); // BODY
        W.WriteEndElement(); // ENVELOPE
        W.Flush();
    }

    public void Dispose()
    {
        // Dispose does not call Finish, so a writer disposed without Finish leaves the envelope
        // open.
        W.Dispose();
        _text.Dispose();
    }
}
