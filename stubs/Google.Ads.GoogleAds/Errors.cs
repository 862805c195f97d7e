// Stand-in for Google.Ads.GoogleAds.V25.Errors: the exception the library throws for API errors and the
// failure details the adapter reads (first error's code and field location).
using Google.Ads.GoogleAds;
using Google.Protobuf.Collections;
using Grpc.Core;

namespace Google.Ads.GoogleAds.V25.Errors
{
    public class ErrorCode : StandInMessage
    {
        /// <summary>Error family (e.g. "AuthenticationError", "QuotaError", "QueryError") and its value.</summary>
        public string Kind { get; set; } = "";
        public string Value { get; set; } = "";

        public override string ToString() => string.IsNullOrEmpty(Value) ? Kind : $"{Kind}: {Value}";
    }

    public class GoogleAdsError : StandInMessage
    {
        public ErrorCode ErrorCode { get; set; }
        public string Message { get; set; } = "";
        public ErrorLocation Location { get; set; }
    }

    /// <summary>Where in the request the error points: the path of field names (and list indexes).</summary>
    public class ErrorLocation : StandInMessage
    {
        public RepeatedField<Types.FieldPathElement> FieldPathElements { get; } = new();

        public static class Types
        {
            public class FieldPathElement : StandInMessage
            {
                public string FieldName { get; set; } = "";
                public int? Index { get; set; }
            }
        }
    }

    public class GoogleAdsFailure : StandInMessage
    {
        public RepeatedField<GoogleAdsError> Errors { get; } = new();
    }

    public class GoogleAdsException : RpcException
    {
        public GoogleAdsException(Status status, GoogleAdsFailure failure) : base(status)
        {
            Failure = failure;
        }

        public GoogleAdsFailure Failure { get; }
    }
}
