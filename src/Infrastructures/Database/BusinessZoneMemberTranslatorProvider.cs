using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql.EntityFrameworkCore.PostgreSQL.Query.ExpressionTranslators.Internal;

namespace Soldevel.BackEnd.Infrastructures.Database;

/// <summary>
/// A DateTimeOffset's day, hour, minute... in a query: SQL Server reads them in the value's own
/// offset (+07, as the code writes them), Npgsql in UTC (<c>AT TIME ZONE 'UTC'</c>). Here they are
/// read from the value as a timestamp of the session's zone, which is the program's (PGTZ, Program.cs).
/// </summary>
#pragma warning disable EF1001
public sealed class BusinessZoneMemberTranslatorProvider(RelationalMemberTranslatorProviderDependencies dependencies, IModel model,
    IRelationalTypeMappingSource typeMappingSource, IDbContextOptions contextOptions)
    : NpgsqlMemberTranslatorProvider(dependencies, model, typeMappingSource, contextOptions)
{
    private readonly RelationalTypeMapping? _timestamp = typeMappingSource.FindMapping("timestamp without time zone");

    public override SqlExpression? Translate(SqlExpression? instance, MemberInfo member, Type returnType, IDiagnosticsLogger<DbLoggerCategory.Query> logger)
        => instance?.Type == typeof(DateTimeOffset) && typeof(DateTime).GetProperty(member.Name) is { } local
            ? base.Translate(Dependencies.SqlExpressionFactory.Convert(instance, typeof(DateTime), _timestamp), local, returnType, logger)
            : base.Translate(instance, member, returnType, logger);
}
#pragma warning restore EF1001
