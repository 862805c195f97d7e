namespace Lada.Framework.Data.Enums;

/// <summary>Kind of a product page: a service, or a route between two cities.</summary>
public enum ProductType
{
    Standard = 1,
    Route = 2
}
