// A small stand-in for Google.Apis.Gmail.v1 written for this project: only the members the app
// calls. It calls the real Gmail REST API through Google.Apis core.
using Google.Apis.Discovery;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Gmail.v1;

public class UsersResource
{
    private readonly IClientService service;

    public UsersResource(IClientService service)
    {
        this.service = service;
        Messages = new MessagesResource(service);
    }

    public MessagesResource Messages { get; }

    public GetProfileRequest GetProfile(string userId) => new(service, userId);

    public class GetProfileRequest : ClientServiceRequest<Profile>
    {
        public GetProfileRequest(IClientService service, string userId) : base(service)
        {
            UserId = userId;
            InitParameters();
        }

        [RequestParameter("userId", RequestParameterType.Path)]
        public string UserId { get; private set; }

        public override string MethodName => "getProfile";
        public override string HttpMethod => "GET";
        public override string RestPath => "gmail/v1/users/{userId}/profile";

        protected override void InitParameters()
        {
            base.InitParameters();
            RequestParameters.Add("userId", new Parameter { Name = "userId", IsRequired = true, ParameterType = "path" });
        }
    }

    public class MessagesResource
    {
        private readonly IClientService service;

        public MessagesResource(IClientService service)
        {
            this.service = service;
        }

        public ListRequest List(string userId) => new(service, userId);

        public GetRequest Get(string userId, string id) => new(service, userId, id);

        /// <summary>
        /// Unlike the public Gmail library, whose list request also exposes PageToken, LabelIds and
        /// IncludeSpamTrash, this stub's list request offers only q and maxResults, so later result
        /// pages can't be asked for.
        /// </summary>
        public class ListRequest : ClientServiceRequest<ListMessagesResponse>
        {
            public ListRequest(IClientService service, string userId) : base(service)
            {
                UserId = userId;
                InitParameters();
            }

            [RequestParameter("userId", RequestParameterType.Path)]
            public string UserId { get; private set; }

            [RequestParameter("q", RequestParameterType.Query)]
            public string? Q { get; set; }

            [RequestParameter("maxResults", RequestParameterType.Query)]
            public long? MaxResults { get; set; }

            public override string MethodName => "list";
            public override string HttpMethod => "GET";
            public override string RestPath => "gmail/v1/users/{userId}/messages";

            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("userId", new Parameter { Name = "userId", IsRequired = true, ParameterType = "path" });
                RequestParameters.Add("q", new Parameter { Name = "q", IsRequired = false, ParameterType = "query" });
                RequestParameters.Add("maxResults", new Parameter { Name = "maxResults", IsRequired = false, ParameterType = "query" });
            }
        }

        public class GetRequest : ClientServiceRequest<Message>
        {
            public GetRequest(IClientService service, string userId, string id) : base(service)
            {
                UserId = userId;
                Id = id;
                InitParameters();
            }

            [RequestParameter("userId", RequestParameterType.Path)]
            public string UserId { get; private set; }

            [RequestParameter("id", RequestParameterType.Path)]
            public string Id { get; private set; }

            [RequestParameter("format", RequestParameterType.Query)]
            public FormatEnum? Format { get; set; }

            /// <summary>
            /// Only Full is defined here, while the public library's FormatEnum also has Minimal,
            /// Raw and Metadata.
            /// </summary>
            public enum FormatEnum
            {
                [StringValue("full")] Full,
            }

            public override string MethodName => "get";
            public override string HttpMethod => "GET";
            public override string RestPath => "gmail/v1/users/{userId}/messages/{id}";

            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("userId", new Parameter { Name = "userId", IsRequired = true, ParameterType = "path" });
                RequestParameters.Add("id", new Parameter { Name = "id", IsRequired = true, ParameterType = "path" });
                RequestParameters.Add("format", new Parameter { Name = "format", IsRequired = false, ParameterType = "query" });
            }
        }
    }
}
