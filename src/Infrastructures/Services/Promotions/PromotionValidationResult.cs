/*
 * Holds the outcome of checking a promotion against a fee: whether it applies, a message, the
 * original fee, the discount and the final fee, and which program and code were matched.
 */
using Lada.Framework.Data;
using Lada.Framework.Data.Domains.Promotions;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.Services.Promotions;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Soldevel.BackEnd.Infrastructures.Services.Promotions
{
    public class PromotionValidationResult
    {
        public bool IsValid { get; set; }
        public string Message { get; set; } = string.Empty;
        public decimal DiscountAmount { get; set; }
        public decimal OriginalFee { get; set; }
        public decimal FinalFee { get; set; }
        /// <summary>
        /// The program and code ids, like PromotionType, are nullable, so a result can carry no
        /// matched program or code.
        /// </summary>
        public int? PromotionProgramId { get; set; }
        public int? PromotionCodeId { get; set; }
        public string ProgramName { get; set; } = string.Empty;
        public PromotionType? PromotionType { get; set; }
    }
}
