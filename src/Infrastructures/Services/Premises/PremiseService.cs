/*
 * Runs the create, read, update and delete operations for premises, together with their contacts,
 * criteria scores, financial terms and photos, over one repository per entity type and a media
 * service. CreateOrUpdate saves the premise row first. Only once that save succeeds does it sync
 * the children in a fixed order: contacts, then scores, then media, then the financial record.
 * Score syncing writes the premise's TotalScore back with a second update. GetById reads
 * everything back in one query with filtered includes and resolves each photo's public URL through
 * the media service.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Premises;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Premises;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Premises;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.Premises;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Premises;

public class PremiseService : IPremiseService
{
    /// <summary>
    /// Premise repository, used for the premise itself and also by SyncScores to write TotalScore
    /// and by UpdateFinancial to confirm the premise exists.
    /// </summary>
    private readonly IRepository<Premise> _repository;
    private readonly IRepository<PremiseContact> _contactRepository;
    private readonly IRepository<PremiseScore> _scoreRepository;
    private readonly IRepository<PremiseFinancial> _financialRepository;
    private readonly IRepository<PremiseScoringOption> _scoringOptionRepository;
    private readonly IRepository<PremiseMedia> _premiseMediaRepository;
    private readonly IRepository<Media> _mediaRepository;
    /// <summary>
    /// Used both to turn uploaded files into stored images (SyncMedias) and to map a stored
    /// SystemPath to a URL (GetById).
    /// </summary>
    private readonly IUnifiedMediaService _unifiedMediaService;

    public PremiseService(
        IRepository<Premise> repository,
        IRepository<PremiseContact> contactRepository,
        IRepository<PremiseScore> scoreRepository,
        IRepository<PremiseFinancial> financialRepository,
        IRepository<PremiseScoringOption> scoringOptionRepository,
        IRepository<PremiseMedia> premiseMediaRepository,
        IRepository<Media> mediaRepository,
        IUnifiedMediaService unifiedMediaService)
    {
        _repository = repository;
        _contactRepository = contactRepository;
        _scoreRepository = scoreRepository;
        _financialRepository = financialRepository;
        _scoringOptionRepository = scoringOptionRepository;
        _premiseMediaRepository = premiseMediaRepository;
        _mediaRepository = mediaRepository;
        _unifiedMediaService = unifiedMediaService;
    }

    /// <summary>
    /// Returns one page of non-deleted premises with agency and location names loaded. A trimmed,
    /// non-blank Keyword in the predicate object filters by substring of Code or AddressDetail; a
    /// blank keyword returns the unfiltered list.
    /// </summary>
    public async Task<SmartTableResult<PremiseItem>> Search(SmartTableParam param)
    {
        var query = _repository.Query()
            .Include(x => x.Agency)
            .Include(x => x.City)
            .Include(x => x.District)
            .Include(x => x.Ward)
            .Where(x => !x.IsDeleted);

        if (param.Search?.PredicateObject != null)
        {
            // The predicate object is read dynamically, so a Keyword that is not a string throws
            // at the cast below rather than being ignored.
            dynamic input = param.Search.PredicateObject;
            if (input != null && input.Keyword != null)
            {
                var keyword = ((string)input.Keyword).Trim();
                if (!string.IsNullOrWhiteSpace(keyword))
                {
                    query = query.Where(x =>
                        x.Code.Contains(keyword) ||
                        x.AddressDetail.Contains(keyword));
                }
            }
        }

        // The caller's sort is always replaced, so results are newest first no matter what the
        // client requested.
        param.Sort = new Sort { Predicate = "CreatedTime", Reverse = true };

        return await query.ToSmartTableResultAsync(param, x => x.ToItem());
    }

    /// <summary>
    /// An Id greater than zero updates an existing premise and any other Id inserts a new one.
    /// Child collections are synced only after the premise save reports success. Only the insert
    /// branch catches exceptions, so on the update branch an exception from a save or a sync
    /// reaches the caller.
    /// </summary>
    public async Task<BaseResult> CreateOrUpdate(PremiseModel model)
    {
        var result = new BaseResult { Result = Result.Success };

        if (model.Id > 0)
        {
            var entity = await _repository.GetByIdAsync(model.Id);
            if (entity != null)
            {
                entity.Code = model.Code;
                entity.AgencyId = model.AgencyId;
                entity.CityId = model.CityId;
                entity.DistrictId = model.DistrictId;
                entity.WardId = model.WardId;
                entity.AddressDetail = model.AddressDetail;
                entity.Latitude = model.Latitude;
                entity.Longitude = model.Longitude;
                entity.GoogleMapUrl = model.GoogleMapUrl;
                entity.Description = model.Description;
                // Stamps the updater fields; the same stamping is applied to every child row
                // written later in this call.
                entity.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);

                // An update counts as successful at zero or more affected rows, so an unchanged
                // row still proceeds to the child syncs.
                if (await _repository.UpdateAsync(entity) >= 0)
                {
                    result.Result = Result.Success;
                    // Each sync expects its list to be non-null, because each one enumerates its
                    // input directly.
                    await SyncContacts(entity.Id, model.Contacts, model.UpdatedBy, model.UpdatedByUserName);
                    await SyncScores(entity.Id, model.Scores, model.UpdatedBy, model.UpdatedByUserName);
                    await SyncMedias(entity.Id, model);

                    if (model.Financial != null)
                    {
                        // The financial model is given the premise's id and the outer updater,
                        // because UpdateFinancial looks the premise up by this id and stamps rows
                        // with these fields.
                        model.Financial.PremiseId = entity.Id;
                        model.Financial.UpdatedBy = model.UpdatedBy;
                        model.Financial.UpdatedByUserName = model.UpdatedByUserName;
                        await UpdateFinancial(model.Financial);
                    }
                }
            }
            else
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy mặt bằng";
            }
        }
        else
        {
            var entity = model.ToEntity();
            // New premises always start as Draft; any status in the model is overridden here.
            entity.Status = PremiseStatus.Draft;
            entity.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);

            try
            {
                // Unlike the update branch, insert requires at least one affected row, and
                // entity.Id is expected to be populated by the insert before the child syncs use
                // it.
                if (await _repository.InsertAsync(entity) > 0)
                {
                    result.Result = Result.Success;
                    await SyncContacts(entity.Id, model.Contacts, model.UpdatedBy, model.UpdatedByUserName);
                    await SyncScores(entity.Id, model.Scores, model.UpdatedBy, model.UpdatedByUserName);
                    await SyncMedias(entity.Id, model);

                    if (model.Financial != null)
                    {
                        model.Financial.PremiseId = entity.Id;
                        model.Financial.UpdatedBy = model.UpdatedBy;
                        model.Financial.UpdatedByUserName = model.UpdatedByUserName;
                        await UpdateFinancial(model.Financial);
                    }
                }
            }
            catch (Exception ex)
            {
                result.Result = Result.Exception;
                result.Message = ex.Message;
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the full detail view, or Error with the not-found message when the id is not
    /// positive or the premise is missing or soft-deleted.
    /// </summary>
    public async Task<PremiseResult> GetById(int id)
    {
        var result = new PremiseResult();
        if (id <= 0)
        {
            result.Result = Result.Error;
            result.Message = "Không tìm thấy mặt bằng";
            return result;
        }

        // Contacts and scores are loaded through filtered includes that skip soft-deleted rows.
        // Scores are included twice, once for each ThenInclude path, and EF Core requires repeated
        // filtered includes to use the same filter. PremiseMedias are loaded without a deletion
        // filter.
        var entity = await _repository.Query()
            .Include(x => x.Agency)
            .Include(x => x.City)
            .Include(x => x.District)
            .Include(x => x.Ward)
            .Include(x => x.Financial)
            .Include(x => x.Contacts.Where(c => !c.IsDeleted))
            .Include(x => x.Scores.Where(s => !s.IsDeleted))
                .ThenInclude(s => s.Criteria)
            .Include(x => x.Scores.Where(s => !s.IsDeleted))
                .ThenInclude(s => s.SelectedOption)
            .Include(x => x.PremiseMedias)
                .ThenInclude(m => m.Media)
            .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);

        if (entity == null)
        {
            result.Result = Result.Error;
            result.Message = "Không tìm thấy mặt bằng";
            return result;
        }

        result.Id = entity.Id;
        result.Code = entity.Code;
        result.Status = entity.Status;
        result.AgencyId = entity.AgencyId;
        // Missing navigation names fall back to empty strings so the result never carries null
        // names.
        result.AgencyName = entity.Agency?.Name ?? "";
        result.CityId = entity.CityId;
        result.CityName = entity.City?.Name ?? "";
        result.DistrictId = entity.DistrictId;
        result.DistrictName = entity.District?.Name ?? "";
        result.WardId = entity.WardId;
        result.WardName = entity.Ward?.Name ?? "";
        result.AddressDetail = entity.AddressDetail;
        result.Latitude = entity.Latitude;
        result.Longitude = entity.Longitude;
        result.GoogleMapUrl = entity.GoogleMapUrl;
        result.TotalScore = entity.TotalScore;
        result.Description = entity.Description;
        result.CreatedByUserName = entity.CreatedByUserName;
        result.CreatedTime = entity.CreatedTime;

        if (entity.Financial != null)
        {
            result.Financial = entity.Financial.ToDetail();
        }

        result.Contacts = entity.Contacts.Select(c => c.ToDetail()).ToList();
        result.Scores = entity.Scores.Select(s => s.ToDetail()).ToList();

        // Load media details with unified media URL
        var mediaDetails = new List<PremiseMediaDetail>();
        // Photos are returned in DisplayOrder. Each URL is fetched with its own awaited service
        // call, and a photo without a Media row or SystemPath gets an empty URL.
        foreach (var pm in entity.PremiseMedias.OrderBy(m => m.DisplayOrder))
        {
            var url = pm.Media?.SystemPath != null
                ? await _unifiedMediaService.GetUrlBySystemPathAsync(pm.Media.SystemPath)
                : string.Empty;

            mediaDetails.Add(new PremiseMediaDetail
            {
                Id = pm.Id,
                MediaId = pm.MediaId,
                MediaType = pm.MediaType,
                Url = url,
                DisplayOrder = pm.DisplayOrder
            });
        }
        result.Medias = mediaDetails;

        return result;
    }

    /// <summary>
    /// Returns Error with the not-found message for a non-positive or unknown id. Otherwise it
    /// passes the loaded entity to the repository's DeleteAsync and returns Success.
    /// </summary>
    public async Task<BaseResult> Delete(int id)
    {
        var result = new BaseResult { Result = Result.Success };
        if (id > 0)
        {
            var entity = await _repository.GetByIdAsync(id);
            if (entity != null)
            {
                if (await _repository.DeleteAsync(entity) > 0)
                {
                    result.Result = Result.Success;
                }
            }
            else
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy mặt bằng";
            }
        }
        else
        {
            result.Result = Result.Error;
            result.Message = "Không tìm thấy mặt bằng";
        }

        return result;
    }

    /// <summary>
    /// Sets whatever status the model carries and stamps the updater. This path does not check the
    /// current status first.
    /// </summary>
    public async Task<BaseResult> ChangeStatus(PremiseStatusModel model)
    {
        var result = new BaseResult { Result = Result.Success };
        if (model.Id > 0)
        {
            var entity = await _repository.GetByIdAsync(model.Id);
            if (entity != null)
            {
                entity.Status = model.Status;
                entity.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);

                if (await _repository.UpdateAsync(entity) >= 0)
                {
                    result.Result = Result.Success;
                }
            }
            else
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy mặt bằng";
            }
        }
        else
        {
            result.Result = Result.Error;
            result.Message = "Không tìm thấy mặt bằng";
        }

        return result;
    }

    /// <summary>
    /// Upserts the single non-deleted financial row for a premise, matched on PremiseId. Returns
    /// Error when the premise id is unknown and Success otherwise.
    /// </summary>
    public async Task<BaseResult> UpdateFinancial(PremiseFinancialModel model)
    {
        var result = new BaseResult { Result = Result.Success };

        var premise = await _repository.GetByIdAsync(model.PremiseId);
        if (premise == null)
        {
            result.Result = Result.Error;
            result.Message = "Không tìm thấy mặt bằng";
            return result;
        }

        var entity = await _financialRepository.Query()
            .FirstOrDefaultAsync(x => x.PremiseId == model.PremiseId && !x.IsDeleted);

        if (entity == null)
        {
            // The first save for a premise creates the row from the model, so PremiseId comes from
            // model.PremiseId.
            entity = model.ToEntity();
            entity.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);
            await _financialRepository.InsertAsync(entity);
        }
        else
        {
            // On later saves every financial field is overwritten, including with nulls, so the
            // model must carry the complete set of terms and not only the changed ones.
            entity.AskingRent = model.AskingRent;
            entity.NegotiatedRent = model.NegotiatedRent;
            entity.DepositMonths = model.DepositMonths;
            entity.PaymentPeriodMonths = model.PaymentPeriodMonths;
            entity.FreeFitOutDays = model.FreeFitOutDays;
            entity.AvailableFromDate = model.AvailableFromDate;
            entity.CanProvideVatInvoice = model.CanProvideVatInvoice;
            entity.LegalNote = model.LegalNote;
            entity.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);
            await _financialRepository.UpdateAsync(entity);
        }

        return result;
    }

    /// <summary>
    /// Makes the premise's live contacts match the given list. Example: live ids {1, 2, 3} and
    /// input ids {2, 0} soft-delete 1 and 3, update 2 and insert one new contact.
    /// </summary>
    private async Task SyncContacts(int premiseId, List<PremiseContactModel> contacts, int updatedBy, string updatedByUserName)
    {
        var existingContacts = await _contactRepository.Query()
            .Where(x => x.PremiseId == premiseId && !x.IsDeleted)
            .ToListAsync();

        // Ids of zero or less mark new contacts, so they are left out of the keep-list.
        var updatedIds = contacts.Where(c => c.Id > 0).Select(c => c.Id).ToList();

        // Delete removed contacts
        foreach (var existing in existingContacts.Where(e => !updatedIds.Contains(e.Id)))
        {
            existing.IsDeleted = true;
            existing.UpdateCommonInt(updatedBy, updatedByUserName);
            await _contactRepository.UpdateAsync(existing);
        }

        // Add or update
        foreach (var contactModel in contacts)
        {
            // A positive id that is not among this premise's live contacts matches nothing, so
            // that entry is silently skipped rather than inserted.
            if (contactModel.Id > 0)
            {
                var existing = existingContacts.FirstOrDefault(e => e.Id == contactModel.Id);
                if (existing != null)
                {
                    existing.FullName = contactModel.FullName;
                    existing.PhoneNumber = contactModel.PhoneNumber;
                    existing.Role = contactModel.Role;
                    existing.Note = contactModel.Note;
                    existing.UpdateCommonInt(updatedBy, updatedByUserName);
                    await _contactRepository.UpdateAsync(existing);
                }
            }
            else
            {
                var entity = contactModel.ToEntity();
                entity.PremiseId = premiseId;
                entity.UpdateCommonInt(updatedBy, updatedByUserName);
                await _contactRepository.InsertAsync(entity);
            }
        }
    }

    /// <summary>
    /// Makes the premise's live scores match the input, keyed by CriteriaId rather than by score
    /// id, and recomputes the premise's TotalScore as the sum of the option scores.
    /// </summary>
    private async Task SyncScores(int premiseId, List<PremiseScoreModel> scores, int updatedBy, string updatedByUserName)
    {
        // Get all existing scores for this premise
        var allExistingScores = await _scoreRepository.Query()
            .Where(x => x.PremiseId == premiseId)
            .ToListAsync();

        // Get list of updated criteria IDs
        var updatedCriteriaIds = scores.Select(s => s.CriteriaId).ToList();

        // Soft delete existing scores that are not in the input list
        foreach (var existing in allExistingScores.Where(x => !x.IsDeleted && !updatedCriteriaIds.Contains(x.CriteriaId)))
        {
            existing.IsDeleted = true;
            existing.UpdateCommonInt(updatedBy, updatedByUserName);
            await _scoreRepository.UpdateAsync(existing);
        }

        int totalScore = 0;

        foreach (var scoreModel in scores)
        {
            // Lookup PremiseScoringOption if NumericValue is present
            int optionScore = 0;
            // A numeric answer takes precedence over a chosen option. The first option for the
            // criterion whose range contains the value is used, and a missing bound is open-ended.
            // Example: an option with MinValue 10 and no MaxValue matches 15.
            if (scoreModel.NumericValue.HasValue)
            {
                var option = await _scoringOptionRepository.Query()
                    .FirstOrDefaultAsync(x => x.CriteriaId == scoreModel.CriteriaId 
                        && (!x.MinValue.HasValue || x.MinValue <= scoreModel.NumericValue)
                        && (!x.MaxValue.HasValue || x.MaxValue >= scoreModel.NumericValue));
                
                if (option != null)
                {
                    optionScore = option.Score;
                    // Writing the matched id back into the model makes it the SelectedOptionId
                    // stored below. When no range matches, the model's own SelectedOptionId is
                    // kept but the entry scores 0.
                    scoreModel.SelectedOptionId = option.Id;
                }
            }
            else if (scoreModel.SelectedOptionId.HasValue && scoreModel.SelectedOptionId.Value > 0)
            {
                // Use score from selected dropdown option
                var option = await _scoringOptionRepository.GetByIdAsync(scoreModel.SelectedOptionId.Value);
                // An option id that no longer exists contributes 0 instead of failing.
                optionScore = option?.Score ?? 0;
            }

            // Find existing score for this criteria
            var existing = await _scoreRepository.Query()
                .FirstOrDefaultAsync(x => x.PremiseId == premiseId && x.CriteriaId == scoreModel.CriteriaId 
                    && !x.IsDeleted);
            
            // An option id of zero or less is normalized to null so that no reference to id 0 is
            // stored.
            var selectedOptionId = scoreModel.SelectedOptionId != null && scoreModel.SelectedOptionId > 0 
                ? scoreModel.SelectedOptionId 
                : null;
            
            if (existing != null)
            {
                existing.SelectedOptionId = selectedOptionId;
                existing.TextValue = scoreModel.TextValue;
                existing.NumericValue = scoreModel.NumericValue;
                existing.Score = optionScore;
                existing.Note = scoreModel.Note;
                existing.UpdateCommonInt(updatedBy, updatedByUserName);
                await _scoreRepository.UpdateAsync(existing);
            }
            else
            {
                var entity = new PremiseScore
                {
                    PremiseId = premiseId,
                    CriteriaId = scoreModel.CriteriaId,
                    SelectedOptionId = selectedOptionId,
                    TextValue = scoreModel.TextValue,
                    NumericValue = scoreModel.NumericValue,
                    Score = optionScore,
                    Note = scoreModel.Note
                };
                entity.UpdateCommonInt(updatedBy, updatedByUserName);
                await _scoreRepository.InsertAsync(entity);
            }
            
            // Every entry adds its option score, including 0 for unmatched ones. Example: criteria
            // scoring 3 and 5 give a TotalScore of 8.
            totalScore += optionScore;
        }

        // Update premise total score
        var premise = await _repository.GetByIdAsync(premiseId);
        if (premise != null)
        {
            premise.TotalScore = totalScore;
            await _repository.UpdateAsync(premise);
        }
    }

    /// <summary>
    /// Removes the photo links listed for deletion, then stores the new uploads and links them to
    /// the premise after the existing photos.
    /// </summary>
    private async Task SyncMedias(int premiseId, PremiseModel model)
    {
        // 1. Xóa ảnh đã chọn xóa
        if (model.DeleteMediaIds != null && model.DeleteMediaIds.Count > 0)
        {
            foreach (var premiseMediaId in model.DeleteMediaIds)
            {
                var premiseMedia = await _premiseMediaRepository.GetByIdAsync(premiseMediaId);
                // A link is removed only if it belongs to this premise; ids that are unknown or
                // belong to another premise are ignored.
                if (premiseMedia != null && premiseMedia.PremiseId == premiseId)
                {
                    // Xóa record trong bảng PremiseMedia
                    await _premiseMediaRepository.DeleteAsync(premiseMedia);
                }
            }
        }

        // 2. Thêm ảnh mới
        if (model.NewMediaFiles != null && model.NewMediaFiles.Count > 0)
        {
            var now = DateTimeHelper.CurrentTime();

            // Xác định display order cao nhất hiện tại
            var maxDisplayOrder = await _premiseMediaRepository.Query()
                .Where(x => x.PremiseId == premiseId)
                .MaxAsync(x => (int?)x.DisplayOrder) ?? 0;

            for (int i = 0; i < model.NewMediaFiles.Count; i++)
            {
                var file = model.NewMediaFiles[i];
                // The type list is matched to the files by position, and any file without a
                // matching type falls back to Outside.
                var mediaType = model.NewMediaTypes != null && i < model.NewMediaTypes.Count
                    ? model.NewMediaTypes[i]
                    : Lada.Framework.Data.Enums.PremiseMediaType.Outside;

                try
                {
                    // 1. Process and save to unified media storage
                    var imageResult = await _unifiedMediaService.ProcessImageAsync(
                        file, 
                        Lada.Framework.Data.Enums.ImageType.Premise);

                    // A file that fails processing is skipped, but its index still counts, so it
                    // leaves a gap in the display orders of later files.
                    if (imageResult.Result != Result.Success)
                    {
                        // Skip if processing failed
                        continue;
                    }

                    // 2. Create media record
                    var media = new Media
                    {
                        Id = Guid.NewGuid(),
                        SystemPath = imageResult.SystemPath,
                        AltText = $"Ảnh mặt bằng - {mediaType}",
                        Caption = $"Ảnh mặt bằng - {mediaType}",
                        DisplayOrder = maxDisplayOrder + i + 1,
                        CreatedTime = now,
                        UpdatedTime = now,
                        CreatedBy = model.UpdatedBy,
                        CreatedByUserName = model.UpdatedByUserName,
                        UpdatedBy = model.UpdatedBy,
                        UpdatedByUserName = model.UpdatedByUserName
                    };

                    // The Media row must be inserted before the link, because the link refers to
                    // its Guid id.
                    await _mediaRepository.InsertAsync(media);

                    // 3. Create premise-media relation
                    var premiseMedia = new PremiseMedia
                    {
                        PremiseId = premiseId,
                        MediaId = media.Id,
                        MediaType = mediaType,
                        DisplayOrder = maxDisplayOrder + i + 1
                    };

                    // Uses the same order number as the Media row, so both rows agree on the
                    // photo's position.
                    premiseMedia.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);
                    await _premiseMediaRepository.InsertAsync(premiseMedia);
                }
                catch (Exception)
                {
                    // Continue with next file
                }
            }
        }
    }

    /// <summary>
    /// Removes one photo link by id, returning Error when the link is not found and Exception with
    /// the message if the delete throws. Only the link row is passed to DeleteAsync; the Media row
    /// is not touched here.
    /// </summary>
    public async Task<BaseResult> DeleteMedia(int premiseMediaId)
    {
        var result = new BaseResult { Result = Result.Success };

        try
        {
            var premiseMedia = await _premiseMediaRepository.GetByIdAsync(premiseMediaId);

            if (premiseMedia == null)
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy ảnh";
                return result;
            }

            // Xóa record trong bảng PremiseMedia (cross-reference)
            await _premiseMediaRepository.DeleteAsync(premiseMedia);
        }
        catch (Exception ex)
        {
            result.Result = Result.Exception;
            result.Message = ex.Message;
        }

        return result;
    }
}
