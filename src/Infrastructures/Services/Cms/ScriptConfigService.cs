/*
 * Provides read, search, create, update and delete operations on script configuration records held
 * in one injected generic repository. Search narrows the repository query with optional keyword,
 * active flag and position filters taken from a dynamic predicate object, then pages it through
 * the smart table helper. CreateOrUpdate maps the model to an entity and sends it to Create when
 * the Id is zero or negative, otherwise to Update. Create and Update catch exceptions thrown while
 * saving and report them through the result object.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Cms;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Data;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO;
using Lada.Framework.Data.Domains;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms;

public class ScriptConfigService : IScriptConfigService
{
	#region Fields

	private readonly IRepository<ScriptConfig> _repository;

	#endregion


	#region Ctor

	public ScriptConfigService(IRepository<ScriptConfig> repository)
	{
		_repository = repository;
	}

	#endregion

	#region Method

	/// <summary>
	/// When onlyActive is false every record is returned. The list is built synchronously and then
	/// wrapped in a completed task.
	/// </summary>
	public async Task<List<ScriptConfig>> GetAllAsync(bool onlyActive = false)
	{
		var list = _repository.Query();

		if (onlyActive)
		{
			list = list.Where(x => x.IsActive);
		}

		return await Task.FromResult(list.ToList());
	}

	public async Task<ScriptConfig?> GetByIdAsync(int id)
	{
		var entity = await _repository.GetByIdAsync(id);
		return entity;
	}

	/// <summary>
	/// An id with no matching record is ignored without any report.
	/// </summary>
	public async Task DeleteAsync(int id)
	{
		var entity = await _repository.GetByIdAsync(id);
		if (entity != null)
		{
			await _repository.DeleteAsync(entity);
		}
	}

	///<inheritdoc/>
	public async Task<ScriptConfigResult> CreateOrUpdate(ScriptConfigModel model)
	{
		var entity = model.ToEntity();
		entity = entity.UpdateCommonInt(model.UpdatedBy ?? 0, model.UpdatedByUserName);

		ScriptConfigResult result = new();
		// The branch reads the Id of the mapped entity. Create and Update each redo the mapping
		// and audit stamping from the model themselves.
		if (entity.Id > 0)
		{
			result = await Update(model!);
		}
		else
		{
			result = await Create(model!);
		}

		return result;
	}


	public async Task<SmartTableResult<ScriptConfigItem>> Search(SmartTableParam param)
	{
		var list = _repository.Query();

		if (param.Search.PredicateObject != null)
		{
			dynamic search = param.Search.PredicateObject!;

			// Each filter applies only when its property is non-null, so filters left out of the
			// request leave the query unchanged.
			if (search.Keyword != null)
			{
				string keyword = search.Keyword;
				// Both sides are lower-cased, so matching is a case-insensitive substring test.
				// For example, a keyword of "  Chat " matches the name "LiveChat".
				keyword = keyword.Trim().ToLower();
				list = list.Where(x => x.Name.ToLower().Contains(keyword) || x.Description.ToLower().Contains(keyword));
			}


			if (search.IsActive != null)
			{
				bool isActive = search.IsActive;
				list = list.Where(x => x.IsActive == isActive);
			}


			if (search.Position != null)
			{
				int pos = search.Position;
				// Position is compared by its integer value, so the request must carry the numeric
				// value.
				list = list.Where(x => (int)x.Position == pos);
			}

		}

		// Any sort the caller supplied is replaced, so results always come newest Id first.
		param.Sort = new Sort() { Predicate = "Id", Reverse = true };

		var result = await list.ToSmartTableResultAsync(param,
			x =>
			{
				return x.ToItem();
			}
		);

		return result;
	}


	public async Task<ScriptConfigResult> Create(ScriptConfigModel model)
	{
		var result = new ScriptConfigResult();
		try
		{
			var entity = model.ToEntity();
			entity = entity.UpdateCommonInt(model.UpdatedBy ?? 0, model.UpdatedByUserName);

			await _repository.InsertAsync(entity);
			// Id is read after InsertAsync, so the caller receives whatever key the insert
			// assigned.
			result.Id = entity.Id;
		}
		catch (Exception ex)
		{
			// On failure the returned Id is 0.
			result.Result = Result.Error;
			result.Message = ex.ToString() + model.UpdatedBy + model.UpdatedByUserName;
			result.Id = 0;
		}
		return result;
	}

	public async Task<ScriptConfigResult> Update(ScriptConfigModel model)
	{
		var result = new ScriptConfigResult { Result = Result.Success };
		var entity = await _repository.GetByIdAsync(model.Id);
		// Returns Empty status without attempting the save when the record is missing or the Id is
		// not positive.
		if (entity == null || model.Id <= 0)
		{
			result.Result = Result.Empty;
			result.Message = "Không tìm thấy ScriptConfig yêu cầu!";
			return result;

		}
		try
		{
			// Only these fields and the audit fields are copied. Other stored columns keep their
			// current values.
			entity.Name = model.Name;
			entity.ScriptContent = model.ScriptContent;
			entity.Description = model.Description;
			entity.Position = model.Position;
			entity.IsActive = model.IsActive;
			entity = entity.UpdateCommonInt(model.UpdatedBy ?? 0, model.UpdatedByUserName);

			await _repository.UpdateAsync(entity);
			result.Id = entity.Id;
		}
		catch (Exception ex)
		{
			result.Result = Result.Error;
			result.Message = ex.ToString();
		}
		return result;
	}

	#endregion
}
