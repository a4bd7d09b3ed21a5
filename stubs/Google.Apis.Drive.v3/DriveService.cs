// Stand-in for the generated Google Drive v3 client (Google.Apis.Drive.v3 is served by no package registry
// here), in the generated layout on the served Google.Apis base classes, with only the resources, methods
// and parameters the app calls: about.get, files.list and drives.list. Requests are real REST calls to
// https://www.googleapis.com/drive/v3/ made by ClientServiceRequest<T>, which turns the registered query
// parameters into the URI and deserialises the JSON reply into the Data classes.
using System.Collections.Generic;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Drive.v3
{
    public class DriveService : BaseClientService
    {
        public const string Version = "v3";

        public DriveService(Initializer initializer) : base(initializer)
        {
            About = new AboutResource(this);
            Files = new FilesResource(this);
            Drives = new DrivesResource(this);
            BaseUri = GetEffectiveUri(BaseUriOverride, "https://www.googleapis.com/drive/v3/");
            BatchUri = GetEffectiveUri(null, "https://www.googleapis.com/batch/drive/v3");
        }

        public override IList<string> Features => new string[0];
        public override string Name => "drive";
        public override string BaseUri { get; }
        public override string BasePath => "drive/v3/";
        public override string BatchUri { get; }
        public override string BatchPath => "batch/drive/v3";

        /// <summary>OAuth 2.0 scopes of the Drive API that the app asks for.</summary>
        public class Scope
        {
            /// <summary>
            /// The real Scope class also lists read-only, app-data and other Drive scopes; this
            /// stub declares only these three.
            /// </summary>
            public static string Drive = "https://www.googleapis.com/auth/drive";
            public static string DriveMetadata = "https://www.googleapis.com/auth/drive.metadata";
            public static string DriveFile = "https://www.googleapis.com/auth/drive.file";
        }

        public virtual AboutResource About { get; }
        public virtual FilesResource Files { get; }
        public virtual DrivesResource Drives { get; }
    }

    /// <summary>Base of the Drive requests: the standard "fields" parameter (partial responses).</summary>
    public abstract class DriveBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        protected DriveBaseServiceRequest(IClientService service) : base(service)
        {
        }

        [RequestParameter("fields", RequestParameterType.Query)]
        public virtual string Fields { get; set; }

        /// <summary>
        /// The real base request also registers alt, key, oauth_token, prettyPrint, quotaUser and
        /// the other standard query parameters; this stub registers only fields, so none of those
        /// can be sent.
        /// </summary>
        protected override void InitParameters()
        {
            base.InitParameters();
            AddQueryParameter("fields");
        }

        protected void AddQueryParameter(string name)
        {
            RequestParameters.Add(name, new Parameter { Name = name, IsRequired = false, ParameterType = "query" });
        }
    }

    public class AboutResource
    {
        private readonly IClientService service;

        public AboutResource(IClientService service)
        {
            this.service = service;
        }

        public virtual GetRequest Get()
        {
            return new GetRequest(service);
        }

        /// <summary>GET about: the user and their Drive.</summary>
        public class GetRequest : DriveBaseServiceRequest<Data.About>
        {
            public GetRequest(IClientService service) : base(service)
            {
                InitParameters();
            }

            public override string MethodName => "get";
            public override string HttpMethod => "GET";
            public override string RestPath => "about";
        }
    }

    public class FilesResource
    {
        private readonly IClientService service;

        public FilesResource(IClientService service)
        {
            this.service = service;
        }

        public virtual ListRequest List()
        {
            return new ListRequest(service);
        }

        /// <summary>GET files: the files matching Q in the chosen corpora.</summary>
        public class ListRequest : DriveBaseServiceRequest<Data.FileList>
        {
            public ListRequest(IClientService service) : base(service)
            {
                InitParameters();
            }

            [RequestParameter("corpora", RequestParameterType.Query)]
            public virtual string Corpora { get; set; }

            [RequestParameter("driveId", RequestParameterType.Query)]
            public virtual string DriveId { get; set; }

            [RequestParameter("includeItemsFromAllDrives", RequestParameterType.Query)]
            public virtual bool? IncludeItemsFromAllDrives { get; set; }

            [RequestParameter("pageSize", RequestParameterType.Query)]
            public virtual int? PageSize { get; set; }

            [RequestParameter("q", RequestParameterType.Query)]
            public virtual string Q { get; set; }

            [RequestParameter("supportsAllDrives", RequestParameterType.Query)]
            public virtual bool? SupportsAllDrives { get; set; }

            public override string MethodName => "list";
            public override string HttpMethod => "GET";
            public override string RestPath => "files";

            /// <summary>
            /// The real files.list request also registers pageToken, orderBy, spaces and others;
            /// here only these six reach the URI.
            /// </summary>
            protected override void InitParameters()
            {
                base.InitParameters();
                AddQueryParameter("corpora");
                AddQueryParameter("driveId");
                AddQueryParameter("includeItemsFromAllDrives");
                AddQueryParameter("pageSize");
                AddQueryParameter("q");
                AddQueryParameter("supportsAllDrives");
            }
        }
    }

    public class DrivesResource
    {
        private readonly IClientService service;

        public DrivesResource(IClientService service)
        {
            this.service = service;
        }

        public virtual ListRequest List()
        {
            return new ListRequest(service);
        }

        /// <summary>GET drives: the user's shared drives.</summary>
        public class ListRequest : DriveBaseServiceRequest<Data.DriveList>
        {
            public ListRequest(IClientService service) : base(service)
            {
                InitParameters();
            }

            [RequestParameter("pageSize", RequestParameterType.Query)]
            public virtual int? PageSize { get; set; }

            public override string MethodName => "list";
            public override string HttpMethod => "GET";
            public override string RestPath => "drives";

            /// <summary>
            /// The real drives.list request also takes pageToken, q and useDomainAdminAccess; this
            /// stub registers pageSize alone.
            /// </summary>
            protected override void InitParameters()
            {
                base.InitParameters();
                AddQueryParameter("pageSize");
            }
        }
    }
}
