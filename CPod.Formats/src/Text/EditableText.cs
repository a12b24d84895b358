using System.Text;

namespace CPod.Formats.Text;

/// <summary>
/// A text entry opened for editing: shown with CRLF breaks and written back in the file's own
/// line endings and encoding.
/// </summary>
public sealed class EditableText
{
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

    private readonly byte[] _original;
    private readonly byte[] _preamble;
    private readonly bool _utf8;
    private readonly string _newLine;

    /// <summary>The text with CRLF line breaks, for a TextBox.</summary>
    public string Display { get; }

    private EditableText(byte[] original, byte[] preamble, bool utf8, string newLine, string text)
    {
        (_original, _preamble, _utf8, _newLine) = (original, preamble, utf8, newLine);
        Display = newLine == "\r\n" ? text : text.Replace("\n", "\r\n");
    }

    /// <summary>
    /// Opens bytes as editable text: UTF-8 when they hold valid multi-byte UTF-8 or its BOM, else
    /// Latin-1. Gives null, with the reason, for bytes that could not be written back unchanged.
    /// </summary>
    public static EditableText? TryOpen(byte[] bytes, out string? unsupported)
    {
        unsupported = null;
        if (Array.IndexOf(bytes, (byte)0) >= 0)
        {
            unsupported = "binary data (it holds NUL bytes)";
            return null;
        }

        int crlf = 0, lf = 0, cr = 0;
        for (int i = 0; i < bytes.Length; i++)
        {
            if (bytes[i] == '\n') lf++;
            else if (bytes[i] == '\r' && i + 1 < bytes.Length && bytes[i + 1] == '\n') { crlf++; i++; }
            else if (bytes[i] == '\r') cr++;
        }
        if (cr > 0 || crlf > 0 && lf > 0)
        {
            unsupported = cr > 0 ? "it has line breaks of a lone CR" : "it mixes CRLF and LF line breaks";
            return null;
        }

        bool bom = bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF });
        byte[] preamble = bom ? new byte[] { 0xEF, 0xBB, 0xBF } : [];
        string? text = null;
        if (bom || bytes.Any(b => b >= 0x80))
        {
            try { text = StrictUtf8.GetString(bytes, preamble.Length, bytes.Length - preamble.Length); }
            catch (DecoderFallbackException) when (!bom) { }
            catch (DecoderFallbackException)
            {
                unsupported = "it starts with a UTF-8 mark but is not valid UTF-8";
                return null;
            }
        }
        // Files of the game are ANSI text; as Latin-1 every byte maps to one character and back.
        return new EditableText(bytes, preamble, text is not null, lf > 0 ? "\n" : "\r\n",
            text ?? Encoding.Latin1.GetString(bytes));
    }

    /// <summary>
    /// The file's bytes for <paramref name="text"/>: the original bytes when it is unchanged, or
    /// null and a problem naming the first character the file's encoding cannot hold.
    /// </summary>
    public byte[]? Encode(string text, out string? problem)
    {
        problem = null;
        if (text == Display) return _original;

        text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        if (_newLine != "\n") text = text.Replace("\n", _newLine);
        if (_utf8) return [.. _preamble, .. StrictUtf8.GetBytes(text)];

        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] <= 0xFF) continue;
            bool pair = char.IsSurrogatePair(text, i);
            int code = pair ? char.ConvertToUtf32(text, i) : text[i];
            problem = $"“{text.Substring(i, pair ? 2 : 1)}” (U+{code:X4}) cannot be stored in this Latin-1 text";
            return null;
        }
        return Encoding.Latin1.GetBytes(text);
    }
}
