/*
 * These tests cover two things: Documents.VerifiedBytes, which reads transfer.resume, decodes
 * content_base64 and checks the result against size, sha256 and content_type; and the résumé
 * filename the card proposes. Transfer builds a payload whose size and hash default to the true
 * ones, so each failing case changes a single field. Every proposed name is also passed through
 * ResumeFilename.Validate, which must return it unchanged.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Evrovia.Windows.Tests;

public class ResumeTests
{
    /// <summary>
    /// The two MIME types the tests declare as content_type.
    /// </summary>
    const string Pdf = "application/pdf", Docx = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";

    /// <summary>
    /// Leaving size or sha256 null uses the real length and lowercase hex SHA-256 of bytes; passing
    /// type as null omits content_type altogether.
    /// </summary>
    static JsonNode Transfer(byte[] bytes, string? type = Pdf, int? size = null, string? sha256 = null)
    {
        var resume = new JsonObject
        {
            ["content_base64"] = Convert.ToBase64String(bytes),
            ["size"] = size ?? bytes.Length,
            ["sha256"] = sha256 ?? Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()
        };
        if (type is not null) resume["content_type"] = type;
        return new JsonObject { ["transfer"] = new JsonObject { ["resume"] = resume } };
    }

    /// <summary>
    /// Encoding.ASCII writes each non-ASCII character of "résumé" as '?', so these bytes are plain
    /// ASCII that starts with "%PDF".
    /// </summary>
    static readonly byte[] PdfBytes = Encoding.ASCII.GetBytes("%PDF-1.7 résumé");
    /// <summary>
    /// Six bytes used as the DOCX sample; the case that declares them as PDF shows they do not pass
    /// as PDF.
    /// </summary>
    static readonly byte[] DocxBytes = [0x50, 0x4b, 0x03, 0x04, 0x14, 0x00];

    [Fact]
    public void VerifiedBytesReturnsAMatchingPdfOrDocx()
    {
        Assert.Equal(PdfBytes, Documents.VerifiedBytes(Transfer(PdfBytes)));
        // Without a content type the document is taken as a PDF; the hash is compared ignoring case.
        Assert.Equal(PdfBytes, Documents.VerifiedBytes(Transfer(PdfBytes, type: null, sha256: Convert.ToHexString(SHA256.HashData(PdfBytes)))));
        Assert.Equal(DocxBytes, Documents.VerifiedBytes(Transfer(DocxBytes, Docx)));
    }

    [Fact]
    public void VerifiedBytesRejectsAWrongSizeHashOrType()
    {
        // A declared size one byte larger than the data is rejected even though the hash matches
        // the bytes.
        Assert.Throws<InvalidDataException>(() => Documents.VerifiedBytes(Transfer(PdfBytes, size: PdfBytes.Length + 1)));
        // A well-formed hash taken from other bytes is rejected.
        Assert.Throws<InvalidDataException>(() => Documents.VerifiedBytes(Transfer(PdfBytes, sha256: Convert.ToHexString(SHA256.HashData(DocxBytes)))));
        // The bytes must carry the signature of the declared type, and only PDF and DOCX pass.
        Assert.Throws<InvalidDataException>(() => Documents.VerifiedBytes(Transfer(DocxBytes, Pdf)));
        Assert.Throws<InvalidDataException>(() => Documents.VerifiedBytes(Transfer(PdfBytes, Docx)));
        Assert.Throws<InvalidDataException>(() => Documents.VerifiedBytes(Transfer(PdfBytes, "text/plain")));
        // The four bytes "%PDF" alone, with a correct size and hash, are still rejected.
        Assert.Throws<InvalidDataException>(() => Documents.VerifiedBytes(Transfer("%PDF"u8.ToArray())));
    }

    [Fact]
    public void VerifiedBytesNeedsAPreparedTransfer()
    {
        // A payload with no transfer node is rejected as invalid data.
        Assert.Throws<InvalidDataException>(() => Documents.VerifiedBytes(new JsonObject { ["documents"] = new JsonObject() }));
        var broken = Transfer(PdfBytes);
        // Corrupt base64 surfaces as FormatException from decoding, not as InvalidDataException.
        broken["transfer"]!["resume"]!["content_base64"] = "not base64!";
        Assert.Throws<FormatException>(() => Documents.VerifiedBytes(broken));
    }

    [Theory]
    [InlineData("Jane Doe", "Backend Engineer", "Jane Doe Resume - Backend Engineer.pdf")]
    [InlineData("  Jane   Doe ", null, "Jane Doe Resume.pdf")]
    [InlineData(null, "Data Analyst", "Resume - Data Analyst.pdf")]
    [InlineData(null, null, "Resume.pdf")]
    [InlineData("", "   ", "Resume.pdf")]
    // Characters a filename can't hold, and dots, become spaces, so the name keeps one .pdf extension.
    [InlineData("J. Doe", "Sr. C#/.NET Engineer: Remote?", "J Doe Resume - Sr C# NET Engineer Remote.pdf")]
    [InlineData("Con", "Aux", "Con Resume - Aux.pdf")]
    public void TheCardProposesANameFromTheProfileAndTheRole(string? fullName, string? title, string expected)
    {
        var name = ResumeRoleFilename.Create(fullName, title);
        Assert.Equal(expected, name);
        // Validate returning the same string shows the proposed name already meets the filename
        // rules.
        Assert.Equal(name, ResumeFilename.Validate(name, ".pdf"));
    }

    [Fact]
    public void ALongRoleIsCutToTheFilenameLimit()
    {
        // Twenty copies of "Principal Engineer " make a 380-character role, so the whole name,
        // extension included, is cut to 160.
        var name = ResumeRoleFilename.Create("Jane Doe", string.Concat(Enumerable.Repeat("Principal Engineer ", 20)));
        Assert.Equal(160, name.Length);
        Assert.EndsWith(".pdf", name);
        Assert.StartsWith("Jane Doe Resume - Principal Engineer", name);
        // In the next assertion, 141 letters plus " Resume - " reach 151. Two emoji add four
        // UTF-16 units and ".pdf" four more, giving 159. A third emoji would pass 160, so the name
        // ends one unit short.
        Assert.Equal(name, ResumeFilename.Validate(name, ".pdf"));
        // A cut never leaves half of a surrogate pair.
        Assert.Equal(new string('a', 141) + " Resume - 😀😀.pdf", ResumeRoleFilename.Create(new string('a', 141), "😀😀😀😀😀"));
    }
}
