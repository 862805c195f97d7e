/*
 * Reads provinces and wards from the first worksheet of a spreadsheet and inserts the missing ones
 * as a two-level location tree through the location repository. Each data row gives a city, a ward
 * and a ward code. The city is resolved to an id from a per-call cache, from an existing two-level
 * row, or from a newly inserted row. The ward is then inserted under that id unless one with the
 * same code is already there. The result message counts new cities and wards, and any exception
 * becomes an error result.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Categories
{
    public partial class LocationService : ILocationService
    {
        // Import có cấp (2-level)
        public async Task<BaseResult> ImportFromExcel(Stream fileStream, string fileName)
        {
            var result = new BaseResult();
            try {
                // The EPPlus license has to be set before the package is constructed, otherwise
                // opening the stream throws.
                ExcelPackage.License.SetNonCommercialOrganization("Sample Organization");
                using var package = new ExcelPackage(fileStream);
                var worksheet = package.Workbook.Worksheets[0];
                // Dimension is null for an empty sheet, so rowCount becomes 0 and the check below
                // rejects it along with a header-only sheet.
                int rowCount = worksheet.Dimension?.Rows ?? 0;

                if (rowCount <= 1) {
                    result.Result = Result.Failed;
                    result.Message = "File Excel không có dữ liệu";
                    return result;
                }

                int cityCount = 0, wardCount = 0;
                // Keyed by the raw city cell text, so repeated rows of the same city skip the
                // database lookups; a city written once with and once without its bracketed code
                // gets two keys.
                var cityCache = new Dictionary<string, int>();

                // Row 1 is treated as a header and skipped.
                for (int row = 2; row <= rowCount; row++) {
                    string? cityRaw = worksheet.Cells[row, 1].GetValue<string>()?.Trim();
                    string? wardName = worksheet.Cells[row, 2].GetValue<string>()?.Trim();
                    string? wardCode = worksheet.Cells[row, 3].GetValue<string>()?.Trim();

                    // Short all-digit codes get their leading zeros back, e.g. "123" becomes
                    // "00123"; "12A" or codes of five or more characters stay as read.
                    if (!string.IsNullOrEmpty(wardCode) && wardCode.Length < 5)
                    {
                        if (wardCode.All(char.IsDigit))
                        {
                            wardCode = wardCode.PadLeft(5, '0');
                        }
                    }

                    // Rows lacking a city or a ward name are skipped without being counted.
                    if (!string.IsNullOrEmpty(cityRaw) && !string.IsNullOrEmpty(wardName)) {
                        string cityName = cityRaw;
                        string cityCode = "";
                        // Splits off a trailing numeric code in brackets, e.g. "Hà Nội (01)" gives
                        // name "Hà Nội" and code "01"; without brackets the whole text is the name
                        // and the code stays empty.
                        var cityMatch = Regex.Match(cityRaw, @"^(.+?)\s*\((\d+)\)$");
                        if (cityMatch.Success) {
                            cityName = cityMatch.Groups[1].Value.Trim();
                            cityCode = cityMatch.Groups[2].Value.Trim();
                        }

                        int cityId;
                        if (cityCache.ContainsKey(cityRaw)) {
                            cityId = cityCache[cityRaw];
                        } else {
                            var existCity = await _locationRepository.Query().FirstOrDefaultAsync(l => l.Name == cityName && l.Level == 1 && l.LevelType == LocationLevelType.TwoLevel);
                            if (existCity != null) {
                                cityId = existCity.Id;
                            } else {
                                // A three-level province of the same name supplies the prefix and
                                // region type; if none exists the prefix is empty and the type
                                // falls back to North.
                                var oldProv = await _locationRepository.Query().FirstOrDefaultAsync(l => l.Name == cityName && l.Level == 1 && l.LevelType == LocationLevelType.ThreeLevel);
                                string prefix = oldProv?.Prefix ?? "";
                                LocationType type = oldProv?.Type ?? LocationType.North;
                                var newCity = new Location {
                                    Name = cityName, Code = cityCode, Level = 1, LevelType = LocationLevelType.TwoLevel,
                                    ParentId = 0, DisplayOrder = 0, Prefix = prefix, Description = "",
                                    CombinedName = (prefix + " " + cityName).Trim(), UnsignCombinedName = StringHelper.Unsigned((prefix + " " + cityName).Trim()),
                                    Type = type
                                }.UpdateCommonInt();
                                await _locationRepository.InsertAsync(newCity);
                                // The id read back from the inserted entity becomes the ParentId
                                // of this row's ward and, through the cache, of later rows.
                                cityId = newCity.Id;
                                cityCount++;
                            }
                            cityCache[cityRaw] = cityId;
                        }

                        // Duplicates are judged by code within the same parent city, so the same
                        // code under a different city is still inserted.
                        var wardExist = await _locationRepository.Query().FirstOrDefaultAsync(l => l.Code == wardCode && l.Level == 3 && l.LevelType == LocationLevelType.TwoLevel && l.ParentId == cityId);
                        if (wardExist == null) {
                            string wardPrefix = "", wardNameOnly = wardName;
                            // Only the administrative prefix is stripped from Name, e.g. "Phường
                            // Bến Nghé" gives Prefix "Phường" and Name "Bến Nghé", while
                            // CombinedName keeps the full text.
                            if (wardName.StartsWith("Phường ")) { wardPrefix = "Phường"; wardNameOnly = wardName.Substring(7).Trim(); }
                            else if (wardName.StartsWith("Xã ")) { wardPrefix = "Xã"; wardNameOnly = wardName.Substring(3).Trim(); }
                            else if (wardName.StartsWith("Thị trấn ")) { wardPrefix = "Thị trấn"; wardNameOnly = wardName.Substring(9).Trim(); }

                            var newWard = new Location {
                                Name = wardNameOnly, Code = wardCode ?? "", Level = 3, LevelType = LocationLevelType.TwoLevel,
                                ParentId = cityId, DisplayOrder = 0, Prefix = wardPrefix, Description = "",
                                CombinedName = wardName, UnsignCombinedName = StringHelper.Unsigned(wardName), Type = LocationType.North
                            }.UpdateCommonInt();
                            await _locationRepository.InsertAsync(newWard);
                            wardCount++;
                        }
                    }
                }

                result.Message = $"Import thành công: {cityCount} Tỉnh/TP mới, {wardCount} Phường/Xã mới (2 cấp).";
                _logger.LogInformation(result.Message);
            } catch (Exception ex) {
                // Rows inserted before the exception are not undone here; the message carries the
                // exception text.
                _logger.LogError(ex, "Lỗi khi import Location từ Excel");
                result.Result = Result.Error;
                result.Message = "Lỗi: " + ex.Message;
            }
            return result;
        }

        private class WelmeliaLocationDto
        {
            public int WelmeliaId { get; set; }
            public string Name { get; set; } = "";
            public string Code { get; set; } = "";
            public int Level { get; set; }
            public int LocationType { get; set; }
            public int ParentId { get; set; }
            public int? MappedWardId { get; set; }
            public int DisplayOrder { get; set; }
        }
    }
}
