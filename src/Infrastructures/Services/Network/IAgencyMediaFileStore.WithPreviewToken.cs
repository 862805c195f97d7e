using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    /// <summary>
    /// AgencyMedia hinh (anh/banner) gorunmezlik: pending kayitlar medya root'unda DEGIL, ayri bir
    /// pending root'ta bekler ve ham static URL'le erisilemez. Admin onayi gelene kadar public
    /// GetLookups bu dosyayi hic gormez (bkz. AgencyLookupReadService / AgencyUploadService).
    /// </summary>
    public interface IAgencyMediaFileStore
    {
        /// <summary>Yeni yazma (Create/Upload/Restore): onay durumuna gore medya VEYA pending root'ta uygun adi secip yazar; nihai kaydi dondurur.</summary>
        Task<string> PlaceNewAsync(string storedPath, bool approved);
        /// <summary>Mevcut dosyayi Pending ↔ Published root'lari arasinda tasir (Approve / ApproveUpload).</summary>
        Task MoveAsync(string storedPath, bool approved);
        /// <summary>Hem media hem pending root'undaki tum gorsel varyantlarini siler.</summary>
        Task DeleteAllAsync(string storedPath);
        /// <summary>Dosyayi bulundugu root'tan okur (IFormFile/HTTP URL disindaki StoredPath).</summary>
        Task<string> ResolveExistingAsync(string storedPath);
        /// <summary>Onayli medya normal tenant static URL'iyle gorunur (signed token gerekmez); Pending icin token.</summary>
        string PreviewUrl(AgencyMedia media);
        /// <summary>Onaysiz/rejected/archived medya icin imzali onizleme kapisi; onayli medyada daima true.</summary>
        bool ValidatePreviewToken(AgencyMedia media, string token);
    }
}
