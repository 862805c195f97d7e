/*
 * Serves smart-table grid requests for truck specification data: three loaders each start from a
 * repository query, narrow it with optional keyword and creation-date filters read from the
 * request's dynamic predicate object, and hand it to ToSmartTableResultAsync for paging and
 * projection. Each filter is added only when its field is present, and the added Where clauses
 * combine with AND. The query is not run until ToSmartTableResultAsync is awaited.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Lada.Framework.Constants.StandardAttribute;
using Lada.Framework.Data.Context;
using Lada.Framework.Data.Domains.Commons;
using Lada.Framework.Data.Domains.Customers;
using Lada.Framework.Data.Domains.Employees;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Helpers.File;
using Lada.Framework.Shared;
using Lada.Framework.Shared.Exceptions.RestApi;
using Lada.Framework.Shared.Files;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.ImportTemplates;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using OfficeOpenXml;

using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using static Soldevel.BackEnd.Configurations.Settings.AppSettings;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks {
    public partial class TruckService : ITruckService {
        /// <summary>
        /// Lists spec attributes for a grid, projecting each row with ToItem.
        /// </summary>
        public async Task<SmartTableResult<TruckSpecAttributeItem>> LoadSpecAttributeItem(SmartTableParam param) {
            var query = _truckSpecAttributeRepository.Query();
            // With no param, Search or predicate object, every filter is skipped and the
            // unfiltered query is paged.
            if (param?.Search?.PredicateObject != null) {
                dynamic search = param.Search.PredicateObject;
                if (search.Keyword != null) {
                    string keyword = search.Keyword;
                    // A keyword made only of whitespace trims to empty, so it adds no Name filter.
                    keyword = keyword.Trim();
                    if (!string.IsNullOrWhiteSpace(keyword))
                        query = query.Where(x => x.Name.Contains(keyword));
                }
                if (search.CreateDateStart != null) {
                    // The date comes back through ToString before DateTime.Parse, so a value that
                    // does not parse throws a FormatException rather than being ignored.
                    DateTime start = DateTime.Parse(search.CreateDateStart.ToString());

                    var startOfDay = start.StartOfDay();
                    // The start date is widened to the start of its day, so any time part the
                    // client sent does not cut off earlier rows from that day.
                    query = query.Where(x => x.CreatedTime >= startOfDay);
                }
                if (search.CreateDateEnd != null) {
                    DateTime end = DateTime.Parse(search.CreateDateEnd.ToString());

                    var endOfDay = end.EndOfDay();
                    // The upper bound is the end of the given day, compared with a strict
                    // less-than.
                    query = query.Where(x => x.CreatedTime < endOfDay);
                }
            }
            // Paging and sorting come from param, and each row is then mapped with ToItem.
            return await query.ToSmartTableResultAsync(param, x => x.ToItem());
        }

        /// <summary>
        /// Uses the same spec-attribute query and filters as LoadSpecAttributeItem, but maps each
        /// row with ToSpecItem into TruckSpecificationItem.
        /// </summary>
        public async Task<SmartTableResult<TruckSpecificationItem>> LoadSpecItem(SmartTableParam param) {
            var query = _truckSpecAttributeRepository.Query();
            if (param?.Search?.PredicateObject != null) {
                dynamic search = param.Search.PredicateObject;
                if (search.Keyword != null) {
                    // Unlike LoadSpecAttributeItem, the keyword is turned into a string with
                    // ToString before trimming.
                    string keyword = search.Keyword.ToString();
                    keyword = keyword.Trim();
                    if (!string.IsNullOrWhiteSpace(keyword))
                        query = query.Where(x => x.Name.Contains(keyword));
                }
                if (search.CreateDateStart != null) {
                    DateTime start = DateTime.Parse(search.CreateDateStart.ToString());

                    var startOfDay = start.StartOfDay();
                    query = query.Where(x => x.CreatedTime >= startOfDay);
                }
                if (search.CreateDateEnd != null) {
                    DateTime end = DateTime.Parse(search.CreateDateEnd.ToString());

                    var endOfDay = end.EndOfDay();
                    query = query.Where(x => x.CreatedTime < endOfDay);
                }
            }
            return await query.ToSmartTableResultAsync(param, x => x.ToSpecItem());
        }

        public async Task<SmartTableResult<TruckSpecificationItem>> LoadSpecItemHis(SmartTableParam param) {
            // Reads specification records rather than attributes.
            var query = _truckSpecificationRepository.Query();
            if (param?.Search?.PredicateObject != null) {
                dynamic search = param.Search.PredicateObject;
                if (search.Keyword != null) {
                    string keyword = search.Keyword.ToString();
                    keyword = keyword.Trim();
                    if (!string.IsNullOrWhiteSpace(keyword))
                        query = query.Where(x => x.SpecAttribute.Name.Contains(keyword));
                }
                if (search.CreateDateStart != null) {
                    DateTime start = DateTime.Parse(search.CreateDateStart.ToString());

                    var startOfDay = start.StartOfDay();
                    query = query.Where(x => x.CreatedTime >= startOfDay);
                }
                if (search.CreateDateEnd != null) {
                    DateTime end = DateTime.Parse(search.CreateDateEnd.ToString());

                    var endOfDay = end.EndOfDay();
                    query = query.Where(x => x.CreatedTime < endOfDay);
                }
            }
            // Rows are mapped with ToSpecHisItem, so the result has the same item type as
            // LoadSpecItem but is built from specification records.
            return await query.ToSmartTableResultAsync(param, x => x.ToSpecHisItem());
        }

    }
}
