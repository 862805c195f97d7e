using System.Collections.Generic;
using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

/// <summary>
/// Phien ban bang gia HIEU LUC tai mot diem thoi gian + cac o cua no.
/// Chi doc — tra ve boi <c>InternalPriceEngine</c>, dung lam dau vao de soi can
/// bang bao gia. <see cref="Cells"/> co the rong neu <c>Version</c> = null
/// (khong co phien ban nao hieu luc).
/// </summary>
public sealed record InternalPriceResolved(
    InternalPriceVersion Version,
    IReadOnlyList<InternalPriceCell> Cells);
