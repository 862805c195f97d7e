// Stand-in for Google.Ads.GoogleAds (Lib, Services): the client, its service templates and the two
// service clients the adapter calls. The real library talks gRPC to Google; this build has no such
// transport, so every call fails the way an unreachable API does (RpcException, Unavailable) and the
// adapter's error path reports it. Nothing is answered from canned data.
using Google.Ads.GoogleAds.Config;
using Google.Ads.GoogleAds.V25.Services;
using Grpc.Core;

namespace Google.Ads.GoogleAds.Lib
{
    public class GoogleAdsClient
    {
        public GoogleAdsClient(GoogleAdsConfig config)
        {
            Config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public GoogleAdsConfig Config { get; }

        public TService GetService<TService>(ServiceTemplate<TService> template) => template.Create(this);
    }

    /// <summary>Names a service of one API version and builds its client for a given GoogleAdsClient.</summary>
    public sealed class ServiceTemplate<TService>
    {
        private readonly Func<GoogleAdsClient, TService> _factory;

        public ServiceTemplate(string name, Func<GoogleAdsClient, TService> factory)
        {
            Name = name;
            _factory = factory;
        }

        public string Name { get; }

        internal TService Create(GoogleAdsClient client) => _factory(client);
    }
}

namespace Google.Ads.GoogleAds
{
    using Google.Ads.GoogleAds.Lib;

    public static partial class Services
    {
        public static class V25
        {
            public static readonly ServiceTemplate<CustomerServiceClient> CustomerService =
                new("CustomerService", c => new CustomerServiceClient(c));

            public static readonly ServiceTemplate<GoogleAdsServiceClient> GoogleAdsService =
                new("GoogleAdsService", c => new GoogleAdsServiceClient(c));
        }
    }
}

namespace Google.Ads.GoogleAds.V25.Services
{
    using Google.Ads.GoogleAds.Lib;

    internal static class Unreachable
    {
        public static RpcException Error(string method) => new(new Status(StatusCode.Unavailable,
            $"Google Ads API ({method}) is not reachable: this build carries a stand-in for the Google Ads client library."));
    }

    public class CustomerServiceClient
    {
        internal CustomerServiceClient(GoogleAdsClient client) { Client = client; }

        public GoogleAdsClient Client { get; }

        public Task<ListAccessibleCustomersResponse> ListAccessibleCustomersAsync(
            ListAccessibleCustomersRequest request, CancellationToken cancellationToken = default)
            => Task.FromException<ListAccessibleCustomersResponse>(Unreachable.Error("CustomerService.ListAccessibleCustomers"));
    }

    public class GoogleAdsServiceClient
    {
        internal GoogleAdsServiceClient(GoogleAdsClient client) { Client = client; }

        public GoogleAdsClient Client { get; }

        public Task<MutateGoogleAdsResponse> MutateAsync(MutateGoogleAdsRequest request, CancellationToken cancellationToken = default)
            => Task.FromException<MutateGoogleAdsResponse>(Unreachable.Error("GoogleAdsService.Mutate"));

        public async IAsyncEnumerable<GoogleAdsRow> SearchAsync(SearchGoogleAdsRequest request)
        {
            await Task.Yield();
            throw Unreachable.Error("GoogleAdsService.Search");
#pragma warning disable CS0162
            yield break;
#pragma warning restore CS0162
        }

        public Task SearchStreamAsync(SearchGoogleAdsStreamRequest request, Action<SearchGoogleAdsStreamResponse> responseCallback)
            => Task.FromException(Unreachable.Error("GoogleAdsService.SearchStream"));
    }
}
