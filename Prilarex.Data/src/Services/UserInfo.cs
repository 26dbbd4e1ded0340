using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Prilarex.Data.Services;

/// <summary>A minimal view of a local user — no secrets, no credential fields.</summary>
public sealed record UserInfo(Guid Id, string Name, string Username, UserRole Role, bool Active);
