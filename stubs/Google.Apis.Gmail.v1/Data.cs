// A small stand-in for Google.Apis.Gmail.v1 written for this project: only the members the app
// calls. It calls the real Gmail REST API through Google.Apis core.
using Newtonsoft.Json;

namespace Google.Apis.Gmail.v1.Data;

public class Profile
{
    [JsonProperty("emailAddress")] public string? EmailAddress { get; set; }
}

public class ListMessagesResponse
{
    [JsonProperty("messages")] public IList<Message>? Messages { get; set; }
}

public class Message
{
    [JsonProperty("id")] public string? Id { get; set; }
    [JsonProperty("snippet")] public string? Snippet { get; set; }
    // The API sends this count of milliseconds as a JSON string; Newtonsoft converts it to a number.
    [JsonProperty("internalDate")] public long? InternalDate { get; set; }
    [JsonProperty("payload")] public MessagePart? Payload { get; set; }
}

public class MessagePart
{
    [JsonProperty("filename")] public string? Filename { get; set; }
    [JsonProperty("mimeType")] public string? MimeType { get; set; }
    [JsonProperty("headers")] public IList<MessagePartHeader>? Headers { get; set; }
    [JsonProperty("body")] public MessagePartBody? Body { get; set; }
    [JsonProperty("parts")] public IList<MessagePart>? Parts { get; set; }
}

public class MessagePartBody
{
    // Base64url-encoded, as the API sends it.
    [JsonProperty("data")] public string? Data { get; set; }
}

public class MessagePartHeader
{
    [JsonProperty("name")] public string? Name { get; set; }
    [JsonProperty("value")] public string? Value { get; set; }
}
