/*
 * Fills an empty bank table with a fixed starter list of banks. SeedBankDataAsync first checks
 * whether the repository already returns any row, and inserts only when it returns none. The rows
 * are built in memory by GetBankData and written in one InsertManyAsync call. The result is true
 * when data is present afterwards, whether it was inserted now or already existed, and false only
 * when an exception was caught and logged.
 */
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Repositories;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance
{
    /// <summary>
    /// Needs a bank repository and a logger from its caller or the container, and keeps no state
    /// beyond them, so calling it again repeats the same check.
    /// </summary>
    public class BankSeedService
    {
        /// <summary>
        /// The only data access: it is used once for the existence check and once for the bulk
        /// insert.
        /// </summary>
        private readonly IRepository<Bank> _bankRepository;
        private readonly ILogger<BankSeedService> _logger;

        /// <summary>
        /// Stores the injected dependencies without checking them for null.
        /// </summary>
        public BankSeedService(
            IRepository<Bank> bankRepository,
            ILogger<BankSeedService> logger)
        {
            _bankRepository = bankRepository;
            _logger = logger;
        }

        /// <summary>
        /// Seed 15 danh sách ngân hàng phổ biến Việt Nam
        /// </summary>
        public async Task<bool> SeedBankDataAsync()
        {
            // The try covers both the existence query and the insert, so a database failure in
            // either step returns false instead of throwing.
            try
            {
                // Check if data already exists
                var existingBanks = _bankRepository.Query();
                // Any row at all counts, even one that was soft-deleted through
                // BankService.Delete, because Query() is used without an IsDeleted filter. Seeding
                // is all-or-nothing, so entries added to GetBankData later never reach a database
                // that already holds banks.
                if (existingBanks.Any())
                {
                    _logger.LogInformation("Bank data already exists. Skipping seed.");
                    // Returning true here as well as after a real insert means callers cannot tell
                    // a skipped seed from a performed one, except through the log.
                    return true;
                }

                // Initialize banks data
                var banks = GetBankData();

                // Insert all banks
                await _bankRepository.InsertManyAsync(banks);

                // The count comes from the in-memory list, not from the database; with the list
                // below it logs 15.
                _logger.LogInformation($"Successfully seeded {banks.Count} banks.");
                return true;
            }
            catch (Exception ex)
            {
                // The exception is logged with its stack and then swallowed.
                _logger.LogError(ex, "Error occurred while seeding bank data.");
                // false is the only signal of failure, and the caller decides whether startup
                // should continue.
                return false;
            }
        }

        /// <summary>
        /// Builds a new list on every call with no database access. Id is never set on these
        /// objects, so the entities reach InsertManyAsync without an assigned key.
        /// </summary>
        private List<Bank> GetBankData()
        {
            // List order matches DisplayOrder, which runs from 1 to 15 with no gaps. Keep that
            // sequence when adding or reordering entries.
            var banks = new List<Bank>
            {
                new Bank
                {
                    // Every entry sets the same audit fields: CreatedBy 1 and CreatedByUserName
                    // "System" instead of a signed-in user. UpdatedTime is left unset, unlike
                    // BankService.Create. DateTimeOffset.Now is evaluated separately for each
                    // initializer, so the timestamps can differ by a few ticks.
                    FullName = "Ngân hàng TMCP Ngoại Thương Việt Nam",
                    BankCode = "VCB",
                    BrandName = "Vietcombank",
                    DisplayOrder = 1,
                    CreatedTime = DateTimeOffset.Now,
                    CreatedBy = 1,
                    CreatedByUserName = "System"
                },
                new Bank
                {
                    FullName = "Ngân hàng TMCP Việt Nam Thịnh Vượng",
                    BrandName = "VPBank",
                    BankCode = "VPBank",
                    DisplayOrder = 2,
                    CreatedTime = DateTimeOffset.Now,
                    CreatedBy = 1,
                    CreatedByUserName = "System"
                },
                new Bank
                {
                    FullName = "Ngân hàng TMCP Kỹ Thương",
                    BrandName = "Techcombank",
                    BankCode = "TCB",
                    DisplayOrder = 3,
                    CreatedTime = DateTimeOffset.Now,
                    CreatedBy = 1,
                    CreatedByUserName = "System"
                },
                new Bank
                {
                    FullName = "Ngân hàng TMCP Đầu tư và Phát triển Việt Nam",
                    BrandName = "BIDV",
                    BankCode = "BIDV",
                    DisplayOrder = 4,
                    CreatedTime = DateTimeOffset.Now,
                    CreatedBy = 1,
                    CreatedByUserName = "System"
                },
                new Bank
                {
                    FullName = "Ngân hàng TMCP Quân Đội",
                    BrandName = "MBBANK",
                    BankCode = "MB",
                    DisplayOrder = 5,
                    CreatedTime = DateTimeOffset.Now,
                    CreatedBy = 1,
                    CreatedByUserName = "System"
                },
                new Bank
                {
                    FullName = "Ngân hàng TMCP Công thương Việt Nam",
                    BrandName = "VietinBank",
                    BankCode = "Vietin",
                    DisplayOrder = 6,
                    CreatedTime = DateTimeOffset.Now,
                    CreatedBy = 1,
                    CreatedByUserName = "System"
                },
                new Bank
                {
                    FullName = "Ngân hàng NN&PT Nông thôn Việt Nam",
                    BrandName = "Agribank",
                    BankCode = "Agribank",
                    DisplayOrder = 7,
                    CreatedTime = DateTimeOffset.Now,
                    CreatedBy = 1,
                    CreatedByUserName = "System"
                },
                new Bank
                {
                    FullName = "Ngân hàng TMCP Á Châu",
                    BrandName = "ACB",
                    BankCode = "ACB",
                    DisplayOrder = 8,
                    CreatedTime = DateTimeOffset.Now,
                    CreatedBy = 1,
                    CreatedByUserName = "System"
                },
                new Bank
                {
                    FullName = "Ngân hàng TMCP Sài Gòn – Hà Nội",
                    BrandName = "SHB",
                    BankCode = "SHB",
                    DisplayOrder = 9,
                    CreatedTime = DateTimeOffset.Now,
                    CreatedBy = 1,
                    CreatedByUserName = "System"
                },
                new Bank
                {
                    FullName = "Ngân hàng TMCP Phát triển Thành phố Hồ Chí Minh",
                    BrandName = "HDBank",
                    BankCode = "HDBank",
                    DisplayOrder = 10,
                    CreatedTime = DateTimeOffset.Now,
                    CreatedBy = 1,
                    CreatedByUserName = "System"
                },
                new Bank
                {
                    FullName = "Ngân hàng TMCP Lộc Phát Việt Nam",
                    BrandName = "LVBank",
                    BankCode = "LVBank",
                    DisplayOrder = 11,
                    CreatedTime = DateTimeOffset.Now,
                    CreatedBy = 1,
                    CreatedByUserName = "System"
                },
                new Bank
                {
                    FullName = "Ngân hàng TMCP Quốc Tế",
                    BrandName = "VIB",
                    BankCode = "VIB",
                    DisplayOrder = 12,
                    CreatedTime = DateTimeOffset.Now,
                    CreatedBy = 1,
                    CreatedByUserName = "System"
                },
                new Bank
                {
                    FullName = "Ngân hàng TMCP Đông Nam Á",
                    BrandName = "SeABank",
                    BankCode = "SeABank",
                    DisplayOrder = 13,
                    CreatedTime = DateTimeOffset.Now,
                    CreatedBy = 1,
                    CreatedByUserName = "System"
                },
                new Bank
                {
                    FullName = "Ngân hàng TMCP Tiên Phong",
                    BrandName = "TPBank",
                    BankCode = "TPBank",
                    DisplayOrder = 14,
                    CreatedTime = DateTimeOffset.Now,
                    CreatedBy = 1,
                    CreatedByUserName = "System"
                },
                new Bank
                {
                    FullName = "Ngân hàng TMCP Hàng Hải",
                    BrandName = "MSB",
                    BankCode = "MSB",
                    DisplayOrder = 15,
                    CreatedTime = DateTimeOffset.Now,
                    CreatedBy = 1,
                    CreatedByUserName = "System"
                }
            };

            // The list is handed to the caller as is, and the caller passes it straight to the
            // bulk insert.
            return banks;
        }
    }
}
