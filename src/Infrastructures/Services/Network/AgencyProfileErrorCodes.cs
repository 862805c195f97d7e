/*
 * Defines stable error codes for AgencyProfileResult.ErrorCode and maps each one to an HTTP
 * status. Not-found codes map to 404, conflicts to 409, and both forbidden codes to 403.
 * Business-rule and content failures map to 422. Any other string falls through to 400, including
 * ValidationError and unknown codes.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>Machine-readable failure codes for Network/AgencyProfile.</summary>
public static class AgencyProfileErrorCodes
{
    public const string BranchNotFound = "BRANCH_NOT_FOUND";
    public const string StaffNotFound = "STAFF_NOT_FOUND";
    public const string SlugTaken = "SLUG_TAKEN";
    /// <summary>
    /// Maps to 409 alongside SlugTaken, ProfileAlreadyExists and ChangeRequestClosed.
    /// </summary>
    public const string VersionConflict = "VERSION_CONFLICT";
    public const string ProfileAlreadyExists = "PROFILE_ALREADY_EXISTS";
    public const string Forbidden = "FORBIDDEN";
    public const string ForbiddenField = "FORBIDDEN_FIELD";
    public const string PublishPreconditionFailed = "PUBLISH_PRECONDITION_FAILED";
    public const string InvalidTransition = "INVALID_TRANSITION";
    public const string PhoneInContent = "PHONE_IN_CONTENT";
    public const string DuplicateIntro = "DUPLICATE_INTRO";
    public const string ContentGate = "CONTENT_GATE";
    public const string AddressNotTwoLevel = "ADDRESS_NOT_TWO_LEVEL";
    public const string AgencyNotBranch = "AGENCY_NOT_BRANCH";
    public const string InvalidDisplayName = "INVALID_DISPLAY_NAME";
    public const string InvalidPhone = "INVALID_PHONE";
	public const string InvalidCoordinates = "INVALID_COORDINATES";
    public const string InvalidRoutePage = "INVALID_ROUTE_PAGE";
    public const string InvalidHours = "INVALID_HOURS";
    public const string InvalidRedirect = "INVALID_REDIRECT";
    /// <summary>
    /// No switch arm matches this code, so ToHttpStatus returns 400 through the default arm.
    /// </summary>
    public const string ValidationError = "VALIDATION_ERROR";
    public const string MediaNotFound = "MEDIA_NOT_FOUND";
    public const string VersionNotFound = "VERSION_NOT_FOUND";
	public const string InvalidMedia = "INVALID_MEDIA";
    public const string InvalidSlug = "INVALID_SLUG";
    public const string ChangeRequestNotFound = "CHANGE_REQUEST_NOT_FOUND";
    public const string ChangeRequestClosed = "CHANGE_REQUEST_CLOSED";
    /// <summary>
    /// Maps to 422, not 400.
    /// </summary>
    public const string NoChanges = "NO_CHANGES";

    /// <summary>Maps an error code to its HTTP status.</summary>
	public static int ToHttpStatus(string errorCode) => errorCode switch
    {
        BranchNotFound or StaffNotFound or MediaNotFound or VersionNotFound or ChangeRequestNotFound => 404,
        ProfileAlreadyExists or VersionConflict or SlugTaken or ChangeRequestClosed => 409,
        ForbiddenField => 403,
        Forbidden => 403,
        PhoneInContent or InvalidRedirect or DuplicateIntro or AgencyNotBranch or NoChanges or AddressNotTwoLevel
            or PublishPreconditionFailed or InvalidTransition or InvalidRoutePage
            or ContentGate or InvalidSlug or InvalidDisplayName or InvalidPhone or InvalidHours or InvalidMedia or InvalidCoordinates => 422,
        _ => 400
    };
}
