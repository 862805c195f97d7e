namespace Lada.Framework.Data.Repositories;

/// <summary>Repository of accounts (the Identity user type); same rules as <see cref="IRepository{T}"/>.</summary>
public interface IUserRepository<T> : IRepository<T> where T : class
{
}
