namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    /// <summary>
    /// Phạm vi dữ liệu bảo dưỡng theo chi nhánh của một tài khoản.
    /// </summary>
    public sealed class MaintenanceAgencyScope
    {
        /// <summary>
        /// A null list becomes an empty list, so AgencyIds is never null.
        /// </summary>
        private MaintenanceAgencyScope(bool unrestricted, List<int>? agencyIds)
        {
            IsUnrestricted = unrestricted;
            AgencyIds = agencyIds ?? new List<int>();
        }

        /// <summary>True: không giới hạn chi nhánh.</summary>
        public bool IsUnrestricted { get; }

        /// <summary>Các chi nhánh được xem khi <see cref="IsUnrestricted"/> = false.</summary>
        public List<int> AgencyIds { get; }

        /// <summary>
        /// True khi phạm vi bị giới hạn nhưng không có chi nhánh nào.
        /// </summary>
        public bool SeesNothing => !IsUnrestricted && AgencyIds.Count == 0;

        public static MaintenanceAgencyScope Unrestricted()
        {
            return new MaintenanceAgencyScope(true, null);
        }

        public static MaintenanceAgencyScope Of(List<int> agencyIds)
        {
            return new MaintenanceAgencyScope(false, agencyIds);
        }

        /// <summary>
        /// None and Of with an empty list both give SeesNothing = true. An empty scope must
        /// therefore show no rows, not all rows.
        /// </summary>
        public static MaintenanceAgencyScope None()
        {
            return new MaintenanceAgencyScope(false, null);
        }
    }
}
