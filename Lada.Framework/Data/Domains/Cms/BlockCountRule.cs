using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>How many blocks of one type a page may hold (Min..Max).</summary>
public sealed record BlockCountRule(ProductBlockType BlockType, int Min, int Max);
