using System.Security.Cryptography;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.SearchEngines
{
    /// <summary>
    /// 0 is the default of an unset field. 2 carries the same name as in
    /// SearchPerformanceDataState, but 1 and 3 differ, so convert between the two by name.
    /// </summary>
    public enum BotVisitDataState
    {
        ChuaGhiLanNao = 0,
        DaGhi = 1,
        KhoangNayChuaCoSo = 2,
        DangTat = 3,

        // Names the bot visit service reads the same states by.
        ChuaCoDuLieu = ChuaGhiLanNao,
        CoSo = DaGhi,
        TrongTheoBot = KhoangNayChuaCoSo,
        TatCung = DangTat
    }
}
