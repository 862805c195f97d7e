/*
 * Carries the inputs and outputs of internal-news statistics: a paged people query (page 1, 20
 * rows by default), an exported spreadsheet with its person-row count, and an outcome holding
 * either a value or an error.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews
{
    /// <summary>
    /// 内宣统计人员查询参数：按状态、单位和关键字分页检索人员级记录。
    /// </summary>
    public sealed record InternalNewsStatsPeopleQuery(
        string Status,
        int? AgencyId,
        string? Keyword,
        int Page = 1,
        int PageSize = 20);

    /// <summary>
    /// 内宣统计服务返回的文件内容、文件名及人员行数。
    /// </summary>
    public sealed record InternalNewsStatsFile(
        byte[] Content,
        string FileName,
        int PersonRows)
    {
        /// <summary>
        /// The standard .xlsx MIME type, for serving Content as a download.
        /// </summary>
        public const string ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
    }

    /// <summary>
    /// 内宣统计服务结果契约：统一携带成功值或业务错误结果。
    /// </summary>
    public sealed record InternalNewsStatsOutcome<T>(
        T Value,
        Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews.InternalNewsResult? Error)
        where T : class
    {
        /// <summary>
        /// A null Error marks success.
        /// </summary>
        public static InternalNewsStatsOutcome<T> Ok(T value) => new(value, null);
        /// <summary>
        /// Value is null here despite its non-nullable type, so read Value only when Error is null.
        /// </summary>
        public static InternalNewsStatsOutcome<T> Fail(Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews.InternalNewsResult error) => new(null!, error);
    }
}
