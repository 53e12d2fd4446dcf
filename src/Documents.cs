/*
 * Extracts a prepared résumé from a transfer result, decoding its base64 content and accepting it
 * only when its length, SHA-256 hex digest (compared case-insensitively) and leading bytes agree
 * with the declared size, hash and content type, which defaults to PDF. Any mismatch throws
 * InvalidDataException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Evrovia.Windows;

internal static class Documents {
  internal static byte[] VerifiedBytes(JsonNode result) {
    var resume = result["transfer"]?["resume"] ?? throw new InvalidDataException("No prepared résumé is available.");
    var bytes = Convert.FromBase64String(resume["content_base64"]!.GetValue<string>());
    var type = resume["content_type"]?.GetValue<string>() ?? "application/pdf";
    // Only the PDF and DOCX types can pass; any other declared type fails verification.
    var valid = bytes.Length >= 5
      && ((type == "application/pdf" && Encoding.ASCII.GetString(bytes,0,5)=="%PDF-")
      || (type == "application/vnd.openxmlformats-officedocument.wordprocessingml.document" && bytes[0]==0x50 && bytes[1]==0x4b));
    if (bytes.Length != resume["size"]!.GetValue<int>() || !Convert.ToHexString(SHA256.HashData(bytes)).Equals(resume["sha256"]!.GetValue<string>(), StringComparison.OrdinalIgnoreCase) || !valid)
      throw new InvalidDataException("The downloaded résumé failed verification. Please try again.");
    return bytes;
  }
}
