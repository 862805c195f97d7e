/*
 * Wraps an NpgsqlCommand so that the command's Connection is a ListExpandingNpgsqlConnection,
 * while all the work runs on the inner command. Text, timeout, type, parameters, transaction and
 * every execute call pass straight through. Only the connection is held here, and setting it also
 * gives the inner command the wrapper's Inner connection.
 */
using System.Data;
using System.Data.Common;
using Npgsql;

namespace Soldevel.BackEnd.Infrastructures.Database;

/// <summary>
/// An NpgsqlCommand that answers <see cref="ListExpandingNpgsqlConnection"/> as its connection:
/// Dapper decides how to pass a list from the command's connection type. Everything else goes to
/// the inner command.
/// </summary>
public sealed class ListExpandingNpgsqlCommand(ListExpandingNpgsqlConnection connection, NpgsqlCommand inner) : DbCommand
{
    /// <summary>
    /// Holds the wrapper connection reported through DbConnection; the inner command holds the
    /// matching Npgsql connection.
    /// </summary>
    private ListExpandingNpgsqlConnection? _connection = connection;

    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override string CommandText { get => inner.CommandText; set => inner.CommandText = value; }
    public override int CommandTimeout { get => inner.CommandTimeout; set => inner.CommandTimeout = value; }
    public override CommandType CommandType { get => inner.CommandType; set => inner.CommandType = value; }
    public override UpdateRowSource UpdatedRowSource { get => inner.UpdatedRowSource; set => inner.UpdatedRowSource = value; }
    public override bool DesignTimeVisible { get => inner.DesignTimeVisible; set => inner.DesignTimeVisible = value; }

    protected override DbConnection? DbConnection
    {
        get => _connection;
        set
        {
            // The cast means any other connection type throws InvalidCastException, and null
            // clears both sides.
            _connection = (ListExpandingNpgsqlConnection?)value;
            inner.Connection = _connection?.Inner;
        }
    }

    protected override DbParameterCollection DbParameterCollection => inner.Parameters;
    /// <summary>
    /// Only an NpgsqlTransaction or null can be assigned; any other DbTransaction throws on the
    /// cast.
    /// </summary>
    protected override DbTransaction? DbTransaction { get => inner.Transaction; set => inner.Transaction = (NpgsqlTransaction?)value; }
    public override void Cancel() => inner.Cancel();
    public override void Prepare() => inner.Prepare();
    protected override DbParameter CreateDbParameter() => inner.CreateParameter();
    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => inner.ExecuteReader(behavior);
    /// <summary>
    /// Awaiting turns the inner Task&lt;NpgsqlDataReader&gt; into the Task&lt;DbDataReader&gt; this
    /// override must return.
    /// </summary>
    protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
        => await inner.ExecuteReaderAsync(behavior, cancellationToken);
    public override int ExecuteNonQuery() => inner.ExecuteNonQuery();
    public override Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken) => inner.ExecuteNonQueryAsync(cancellationToken);
    public override object? ExecuteScalar() => inner.ExecuteScalar();
    public override Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken) => inner.ExecuteScalarAsync(cancellationToken);

    /// <summary>
    /// Disposes the inner command only on explicit disposal; the connection is not disposed here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) inner.Dispose();
        base.Dispose(disposing);
    }
}
