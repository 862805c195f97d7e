namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Quy tắc phạm vi theo danh sách phụ trách.
/// </summary>
public static class ChatTransferScopeRules
{
	/// <summary>
	/// Cả hai phía đều nằm trong danh sách phụ trách. Đầu vào rỗng/0 ⇒ <c>false</c>.
	/// </summary>
	public static bool CungDanhSachPhuTrach(
		IReadOnlyCollection<int>? danhSachPhuTrach,
		int currentUserId,
		int staffId)
	{
		// A null or empty list never matches, even when both ids are positive.
		if (danhSachPhuTrach == null || danhSachPhuTrach.Count == 0)
		{
			return false;
		}

		if (currentUserId <= 0 || staffId <= 0)
		{
			return false;
		}

		// Both ids must be in the list; one of them alone is not enough.
		return danhSachPhuTrach.Contains(currentUserId)
			&& danhSachPhuTrach.Contains(staffId);
	}
}
