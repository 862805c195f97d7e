/*
 * Exports attendance records that match an optional dynamic search object to an Excel workbook at
 * the given path, and reports the outcome in an ExportResult. The repository query is narrowed in
 * turn by keyword, user id, and check-in and check-out day ranges. It is then loaded with each
 * record's user and ordered by newest check-in first. EPPlus writes one worksheet with a styled
 * header row and one bordered row per record. Any exception raised while filtering, querying or
 * writing is caught and returned as an error message instead of being thrown.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Results.Export;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Hr;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Data.Domains.Hr;
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr
{
    public partial class AttendanceService : IAttendanceService
    {
        public async Task<ExportResult> ExportToExcelAsync(SmartTableParam param, string filePath)
        {
            var result = new ExportResult();
            try
            {
                var query = _attendanceRepository.Query();

                // With no predicate object, every attendance record is exported.
                if (param.Search.PredicateObject != null)
                {
                    dynamic search = param.Search.PredicateObject;
                    if (search.Keyword != null)
                    {
                        // A keyword that is empty or only whitespace adds no filter. Matching
                        // ignores case on full name and user name, and on the user id it matches
                        // digits anywhere, so "12" matches ids 12 and 112.
                        string keyword = ((string)search.Keyword).Trim().ToLower();
                        if (!string.IsNullOrEmpty(keyword))
                        {
                            query = query.Where(x => x.User.FullName.ToLower().Contains(keyword) || x.User.UserName.ToLower().Contains(keyword) || x.UserId.ToString().Contains(keyword));
                        }
                    }

                    if (search.UserId != null)
                    {
                        // The dynamic value is converted at runtime, so a value that can't become
                        // an int throws and ends in the error result.
                        int userId = search.UserId;
                        query = query.Where(x => x.UserId == userId);
                    }

                    // Both ends must be present, since one alone adds no filter. The bounds are
                    // widened to whole local days, so the same date as start and end covers that
                    // entire day.
                    if (search.CheckInStart != null && search.CheckInEnd != null)
                    {
                        DateTimeOffset startParam = search.CheckInStart;
                        DateTimeOffset endParam = search.CheckInEnd;

                        DateTimeOffset startOfDay = Lada.Framework.Infrastructures.Helpers.DateTimeHelper.StartOfDay(startParam.ToLocalTime());
                        DateTimeOffset endOfDay = Lada.Framework.Infrastructures.Helpers.DateTimeHelper.EndOfDay(endParam.ToLocalTime());

                        query = query.Where(x => x.CheckInTime >= startOfDay && x.CheckInTime <= endOfDay);
                    }

                    // Records with no check-out time fail this comparison and are excluded
                    // whenever the check-out range is given.
                    if (search.CheckOutStart != null && search.CheckOutEnd != null)
                    {
                        DateTimeOffset startParam = search.CheckOutStart;
                        DateTimeOffset endParam = search.CheckOutEnd;

                        DateTimeOffset startOfDay = Lada.Framework.Infrastructures.Helpers.DateTimeHelper.StartOfDay(startParam.ToLocalTime());
                        DateTimeOffset endOfDay = Lada.Framework.Infrastructures.Helpers.DateTimeHelper.EndOfDay(endParam.ToLocalTime());

                        query = query.Where(x => x.CheckOutTime >= startOfDay && x.CheckOutTime <= endOfDay);
                    }
                }

                // Include loads User so the name columns can be filled. The whole result set is
                // read into memory before any cell is written.
                var dbQuery = query.Include(x => x.User).OrderByDescending(x => x.CheckInTime);
                var data = await dbQuery.ToListAsync();

                var file = new FileInfo(filePath);
                using (var package = new OfficeOpenXml.ExcelPackage(file))
                {
                    // If a workbook already exists at filePath, EPPlus opens it, and adding a
                    // sheet whose name is already taken throws, which ends in the error result.
                    var worksheet = package.Workbook.Worksheets.Add("Danh sách chấm công");

                    // Header
                    worksheet.Cells[1, 1].Value = "STT";
                    worksheet.Cells[1, 2].Value = "Tên đăng nhập";
                    worksheet.Cells[1, 3].Value = "Họ và tên";
                    worksheet.Cells[1, 4].Value = "Thời gian check-in";
                    worksheet.Cells[1, 5].Value = "Thời gian check-out";
                    worksheet.Cells[1, 6].Value = "Tổng thời gian (giờ)";

                    using (var range = worksheet.Cells[1, 1, 1, 6])
                    {
                        range.Style.Font.Bold = true;
                        range.Style.Font.Name = "Times New Roman";
                        range.Style.Font.Size = 11;
                        range.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                        range.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
                        range.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                        range.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightGray);
                        range.Style.Border.BorderAround(OfficeOpenXml.Style.ExcelBorderStyle.Thin);
                    }

                    // Data
                    int row = 2;
                    // stt is the sequence number shown in column 1, starting at 1, while row
                    // starts at 2 because row 1 holds the header.
                    int stt = 1;
                    foreach (var item in data)
                    {
                        worksheet.Cells[row, 1].Value = stt;
                        // Empty strings fill the name cells when a record has no user loaded.
                        worksheet.Cells[row, 2].Value = item.User?.UserName ?? "";
                        worksheet.Cells[row, 3].Value = item.User?.FullName ?? "";
                        // Times are written as text in each record's own offset, so these cells
                        // hold strings rather than Excel dates.
                        worksheet.Cells[row, 4].Value = item.CheckInTime.ToString("dd/MM/yyyy HH:mm");
                        worksheet.Cells[row, 5].Value = item.CheckOutTime?.ToString("dd/MM/yyyy HH:mm") ?? "";
                        
                        if (item.CheckOutTime.HasValue)
                        {
                            // The difference is rounded to two decimals, so a check-in at 08:00
                            // and a check-out at 17:30 give 9.5. Records with no check-out leave
                            // this cell blank.
                            double hours = (item.CheckOutTime.Value - item.CheckInTime).TotalHours;
                            worksheet.Cells[row, 6].Value = Math.Round(hours, 2);
                        }
                        else
                        {
                            worksheet.Cells[row, 6].Value = "";
                        }

                        using (var dataRange = worksheet.Cells[row, 1, row, 6])
                        {
                            dataRange.Style.Font.Name = "Times New Roman";
                            dataRange.Style.Font.Size = 11;
                            dataRange.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
                            dataRange.Style.Border.BorderAround(OfficeOpenXml.Style.ExcelBorderStyle.Thin);
                        }
                        row++;
                        stt++;
                    }

                    // Autofit runs after all rows are written, so each width fits the longest
                    // value in its column.
                    worksheet.Cells.AutoFitColumns();
                    await package.SaveAsync();
                }

                result.Result = Lada.Framework.DTO.Result.Success;
                result.Message = "Xuất file Excel thành công";
                result.Url = filePath;
            }
            catch (Exception ex)
            {
                // Url stays unset on failure, so callers must check Result before using it.
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = "Lỗi khi xuất file Excel: " + ex.Message;
            }
            return result;
        }
    }
}
