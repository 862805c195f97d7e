/*
 * Takes SQL Server application locks through sp_getapplock inside the caller's EF Core
 * transaction, one lock per cash holder and one per order. The locks are owned by the transaction,
 * so they are released only when it commits or rolls back, and this class has no release method.
 * Both methods return false when a lock is not granted within TimeoutMilliseconds, and the
 * transaction keeps any locks it had already taken.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Storage;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    /// <summary>
    /// Lock transaction tu giu khoa den khi commit hoac rollback.
    /// </summary>
    public class SqlCashHolderLock : ICashHolderLock
    {
        public const int DefaultTimeoutMilliseconds = 10000;

        public const string OrderResourcePrefix = "lada:order-money:";

        public static string HolderResourceName(int holderUserId)
        {
            return $"lada:cash-holder:{holderUserId}";
        }

        /// <summary>
        /// This is the wait limit for each lock; TryAcquireOrdersAsync waits separately for each
        /// order, so its total wait can be longer.
        /// </summary>
        public int TimeoutMilliseconds { get; init; } = DefaultTimeoutMilliseconds;

        public async Task<bool> TryAcquireHolderAsync(IDbContextTransaction transaction, int holderUserId)
        {
            await using var command = CreateCommand(transaction);
            command.CommandText = "DECLARE @result INT; EXEC @result = sp_getapplock @Resource = @resource, @LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = @timeout; SELECT @result;";
            AddParameter(command, "@resource", DbType.String, HolderResourceName(holderUserId));
            AddParameter(command, "@timeout", DbType.Int32, TimeoutMilliseconds);

            var result = await command.ExecuteScalarAsync();
            // sp_getapplock returns 0 or 1 when the lock is granted and a negative code on
            // timeout, deadlock or error.
            return System.Convert.ToInt32(result) >= 0;
        }

        public async Task<bool> TryAcquireOrdersAsync(IDbContextTransaction transaction, IEnumerable<int> orderIds)
        {
            // The ids are deduplicated and sorted in ascending order so that concurrent
            // transactions take order locks in the same order; for example, [5, 2, 5, 0] becomes
            // "2,5".
            var ids = orderIds.Where(id => id > 0).Distinct().OrderBy(id => id).ToList();

            // With no positive ids there is nothing to lock, so the database is not called.
            if (ids.Count == 0)
            {
                return true;
            }

            await using var command = CreateCommand(transaction);
            // The loop stops at the first negative result, so later ids stay unlocked while the
            // earlier locks are held until the transaction ends.
            command.CommandText = @"
DECLARE @id INT, @result INT = 0, @resource NVARCHAR(255);
DECLARE order_cursor CURSOR LOCAL FAST_FORWARD FOR
    SELECT DISTINCT TRY_CAST(value AS INT) AS Id
    FROM STRING_SPLIT(@ids, ',')
    WHERE TRY_CAST(value AS INT) > 0
    ORDER BY Id;
OPEN order_cursor;
FETCH NEXT FROM order_cursor INTO @id;
WHILE @@FETCH_STATUS = 0 AND @result >= 0
BEGIN
    SET @resource = CONCAT(@prefix, @id);
    EXEC @result = sp_getapplock @Resource = @resource, @LockMode = 'Exclusive',
        @LockOwner = 'Transaction', @LockTimeout = @timeout;
    FETCH NEXT FROM order_cursor INTO @id;
END
CLOSE order_cursor;
DEALLOCATE order_cursor;
SELECT @result;";
            AddParameter(command, "@ids", DbType.String, string.Join(",", ids));
            AddParameter(command, "@prefix", DbType.String, OrderResourcePrefix);
            AddParameter(command, "@timeout", DbType.Int32, TimeoutMilliseconds);

            var result = await command.ExecuteScalarAsync();
            return System.Convert.ToInt32(result) >= 0;
        }

        private static DbCommand CreateCommand(IDbContextTransaction transaction)
        {
            // The command has to run on the transaction's own connection and transaction, so that
            // the transaction owns the locks.
            var transaction2 = transaction.GetDbTransaction();
            var connection = transaction2.Connection ?? throw new System.InvalidOperationException("Transaction không còn kết nối tới database.");
            var command = connection.CreateCommand();
            command.Transaction = transaction2;
            return command;
        }

        private static void AddParameter(System.Data.Common.DbCommand command, string name, DbType type, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = type;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }
    }
}
