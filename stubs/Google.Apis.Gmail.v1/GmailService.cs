// A small stand-in for Google.Apis.Gmail.v1 written for this project: only the members the app
// calls. It calls the real Gmail REST API through Google.Apis core.
using Google.Apis.Services;

namespace Google.Apis.Gmail.v1;

public class GmailService : BaseClientService
{
    public GmailService(Initializer initializer) : base(initializer)
    {
        Users = new UsersResource(this);
    }

    public static class Scope
    {
        public const string GmailReadonly = "https://www.googleapis.com/auth/gmail.readonly";
    }

    public UsersResource Users { get; }

    public override IList<string> Features => Array.Empty<string>();
    public override string Name => "gmail";
    public override string BaseUri => BaseUriOverride ?? "https://gmail.googleapis.com/";
    public override string BasePath => "";
    public override string BatchUri => BaseUri + "batch";
    public override string BatchPath => "batch";
}
