namespace Lada.Framework.DTO;

/// <summary>
/// Outcome code of a service call. The code base spells several outcomes more than one way, so the
/// spellings of one outcome share its value and compare equal. Stored procedures return these
/// numbers in their @Result output, which the services cast straight to this enum.
/// </summary>
public enum Result
{
    Success = 1,
    SUCCESS = Success,
    Ok = Success,
    OK = Success,
    Successed = Success,
    Successful = Success,
    Successfully = Success,
    sc = Success,
    Done = Success,
    Valid = Success,

    Error = 2,
    ERROR = Error,
    er = Error,
    GeneralError = Error,
    AnErrorcode = Error,

    Fail = 3,
    FAIL = Fail,
    Failed = Fail,
    Failure = Fail,
    NotSuccess = Fail,
    NotOk = Fail,
    NG = Fail,

    Warning = 4,
    WARNING = Warning,
    wn = Warning,

    Exception = 5,
    EXCEPTION = Exception,
    ThrowException = Exception,

    NotFound = 6,
    IsNotFound = NotFound,
    NotExists = NotFound,
    NoDataFound = NotFound,
    DataNotFound = NotFound,

    Invalid = 7,
    ObjectIsInvalid = Invalid,
    InvalidData = Invalid,
    InvalidModel = Invalid,
    ModelNotValid = Invalid,
    ValidationError = Invalid,
    ValidateError = Invalid,
    ValidityError = Invalid,
    Validate = Invalid,

    BadRequest = 8,

    SystemError = 9,
    InternalServerError = SystemError,
    INTERNAL_SERVER = SystemError,
    SERVICE_ERROR = SystemError,

    DATA_ERROR = 10,
    NotEnoughInfo = 11,
    FailAndReload = 12,
    BussinessIssue = 13,
    Conflict = 14,
    Recheck = 15,
    TERM = 16,
    REQUEST = 17,
    Empty = 18,
    InvalidTimestampParams = 19,
    Fail2 = 20
}
