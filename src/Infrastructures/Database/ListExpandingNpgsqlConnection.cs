using System.Data;
using System.Data.Common;
using Npgsql;

namespace Soldevel.BackEnd.Infrastructures.Database;

/// <summary>
/// The PostgreSQL path's IDbConnection: an NpgsqlConnection under another type name. Dapper hands a
/// list to an NpgsqlConnection as one array parameter, which leaves the code's SQL Server form
/// <c>WHERE Id IN @Ids</c> as <c>IN $1</c>, a syntax error; to any other connection it expands the
/// list into <c>IN (@Ids1, @Ids2 ...)</c>, as on SQL Server. Dapper looks at the command's
/// connection, so the commands are wrapped too (<see cref="ListExpandingNpgsqlCommand"/>);
/// everything else goes to the inner connection and commands, which Npgsql runs as usual.
/// </summary>
public sealed class ListExpandingNpgsqlConnection(string connectionString) : DbConnection
{
    private readonly NpgsqlConnection _inner = new(connectionString);

    internal NpgsqlConnection Inner => _inner;

    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override string ConnectionString
    {
        get => _inner.ConnectionString;
        set => _inner.ConnectionString = value;
    }

    public override string Database => _inner.Database;
    public override string DataSource => _inner.DataSource;
    public override string ServerVersion => _inner.ServerVersion;
    public override ConnectionState State => _inner.State;
    public override void ChangeDatabase(string databaseName) => _inner.ChangeDatabase(databaseName);
    public override void Open() => _inner.Open();
    public override Task OpenAsync(CancellationToken cancellationToken) => _inner.OpenAsync(cancellationToken);
    public override void Close() => _inner.Close();
    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => _inner.BeginTransaction(isolationLevel);
    protected override DbCommand CreateDbCommand() => new ListExpandingNpgsqlCommand(this, _inner.CreateCommand());

    protected override void Dispose(bool disposing)
    {
        if (disposing) _inner.Dispose();
        base.Dispose(disposing);
    }
}
