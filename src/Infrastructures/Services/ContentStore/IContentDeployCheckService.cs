/*
 * Declares one async check, Kiem, that takes the current HttpContext and an optional
 * CancellationToken and returns a ContentDeployCheck.
 */
using System.Security.Cryptography;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

public interface IContentDeployCheckService
{
    Task<ContentDeployCheck> Kiem(HttpContext http, CancellationToken ct = default);
}
