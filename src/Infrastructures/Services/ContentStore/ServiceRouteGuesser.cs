using System.Collections.Generic;
using System.Linq;
using Lada.Framework.Data;
using Lada.Framework.Data.Domains.Categories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
	/// <summary>
	/// Đoán route theo tên dịch vụ, thuần C#.
	/// Hàm này chỉ TRẢ KẾT QUẢ, không ghi DB.
	///
	/// Thuật toán:
	/// 1) Tên tỉnh/TP lấy từ `Location` (Level=1), chuẩn hoá rồi khớp đúng CẢ TỪ trong tên dịch vụ.
	/// 2) route = hai tỉnh khớp ĐẦU TIÊN theo vị trí trong tên, không phải tỉnh dài nhất;
	///    dưới 2 tỉnh khớp thì không đoán.
	/// 3) 2-level: ánh xạ tên đoán được sang ProvinceId — bỏ tiền tố hành chính rồi so bằng nhau;
	///    không khớp hoặc khớp nhiều thì trả null.
	/// </summary>
	public static class ServiceRouteGuesser
	{
		/// <summary>
		/// Names or normalized keys shorter than this never become keys, so very short tokens
		/// cannot match inside a service name.
		/// </summary>
		public const int MinProvinceNameLength = 3;

		private static readonly string[] AdminPrefixes = { "thanh pho ", "tinh ", "tp. ", "tp.", "tp " };

		/// <summary>Tên các Location Level=1 (tỉnh/TP), không trùng.</summary>
		public static IQueryable<string> ProvinceNames(IQueryable<Location> locations)
			=> locations.Where(l => l.Level == 1).Select(l => l.Name).Distinct();

		/// <summary>
		/// Key chuẩn hoá cho thuật toán khớp: ≥3 ký tự rồi cho dài trước,
		/// để tỉnh dài thắng khi bằng vị trí.
		/// </summary>
		public static List<(string Name, string Key)> BuildProvinceKeys(IEnumerable<string> names)
			=> names.Where(n => !string.IsNullOrWhiteSpace(n) && n.Trim().Length >= MinProvinceNameLength)
				.Select(n => (Name: n.Trim(), Key: ContentStoreText.NormalizeForKeyword(n)))
				.Where(x => x.Key.Length >= MinProvinceNameLength)
				.OrderByDescending(x => x.Key.Length)
				.ToList();

		/// <summary>
		/// Đoán (route, province) từ tên dịch vụ: hai tỉnh khớp đầu tiên theo vị trí trong tên;
		/// dưới 2 tỉnh khớp thì trả (null, null).
		/// </summary>
		public static (string router, string district) GuessRoute(string productName,
			IReadOnlyList<(string Name, string Key)> provinces)
		{
			var haystack = ContentStoreText.NormalizeForKeyword(productName);
			if (haystack.Length == 0)
				return (null, null);

			var hits = new List<(int Pos, string Name, int Len)>();
			foreach (var (name, key) in provinces)
			{
				var pos = IndexOfWord(haystack, key);
				if (pos < 0)
					continue;
				// ô đã nuốt rồi thì bỏ qua
				if (hits.Any(h => pos >= h.Pos && pos + key.Length <= h.Pos + h.Len))
					continue;
				// A key lying wholly inside an earlier hit is skipped. Keys are tried longest
				// first, so a two-word province swallows a shorter name at the same spot.
				hits.Add((pos, name, key.Length));
			}

			// Hits are taken by position, not by length. For example, hits at positions 10 and 3
			// give the route (name at 3, name at 10).
			var ordered = hits.OrderBy(h => h.Pos).ToList();
			if (ordered.Count < 2)
				return (null, null);

			// tỉnh ĐẦU TIÊN khớp theo vị trí — không phải tỉnh dài nhất.
			return (ordered[0].Name, ordered[1].Name);
		}

		/// <summary>
		/// 2-level: ánh xạ tên đoán được sang ProvinceId. No match / nhiều match → TRẢ NULL.
		/// Khớp: bỏ dấu + bỏ tiền tố hành chính rồi so BẰNG NHAU.
		/// </summary>
		public static int? MatchTwoLevel(string guessedName,
			IReadOnlyList<(int ProvinceId, string Name)> twoLevelProvinces)
		{
			var key = BareKey(guessedName);
			if (key.Length == 0)
				return null;

			var matches = twoLevelProvinces
				.Where(p => BareKey(p.Name) == key)
				.Select(p => p.ProvinceId)
				.Distinct()
				.Take(2)
				.ToList();

			// Take(2) is enough to tell one match from several; two distinct ids give null, and so
			// does none.
			return matches.Count == 1 ? matches[0] : (int?)null;
		}

		/// <summary>Chuẩn hoá + bỏ tiền tố hành chính đầu tiên khớp.</summary>
		private static string BareKey(string name)
		{
			var key = ContentStoreText.NormalizeForKeyword(name);
			foreach (var p in AdminPrefixes)
				if (key.Length > p.Length && key.StartsWith(p, System.StringComparison.Ordinal))
					return key.Substring(p.Length).Trim();
			return key;
		}

		/// <summary>Tìm needle trong haystack NHƯNG phải đúng CẢ TỪ (ranh giới chữ/số hai bên).</summary>
		private static int IndexOfWord(string haystack, string needle)
		{
			var from = 0;
			// This also ends at once when the needle is longer than the haystack.
			while (from <= haystack.Length - needle.Length)
			{
				var pos = haystack.IndexOf(needle, from, System.StringComparison.Ordinal);
				if (pos < 0)
					return -1;
				var leftOk = pos == 0 || !char.IsLetterOrDigit(haystack[pos - 1]);
				var end = pos + needle.Length;
				var rightOk = end >= haystack.Length || !char.IsLetterOrDigit(haystack[end]);
				if (leftOk && rightOk)
					return pos;
				// Advancing by one instead of by the needle length still finds a later occurrence
				// that overlaps a rejected one.
				from = pos + 1;
			}
			return -1;
		}
	}
}
