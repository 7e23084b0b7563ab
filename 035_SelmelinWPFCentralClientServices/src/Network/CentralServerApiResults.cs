/*
 * Immutable positional records that carry the outcome of each Central server exchange (content
 * version check, activation, academy status, role lookup, code issuance), where trailing nullable
 * members default to null so a result can be built from its leading fields alone.
 */
using Selmelin.Shared.Dtos.Clients;
using Selmelin.WPF.CentralClient.Models;
using Selmelin.WPF.Common.Services.System;
using Microsoft.Extensions.Configuration;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selmelin.WPF.CentralClient.Services.Network;

/// <summary>
/// Sha256 is optional and stays null unless a hash is supplied.
/// </summary>
public record ContentVersionCheckResult(string LatestVersion, bool UpdateAvailable, string SignedUrl, string? Sha256 = null);
public record ActivateResult(bool Success, string Status, string Message, int? AcademyId = null, string? AcademyName = null, string? StudentRef = null, string? Role = null);
public record AcademyStatusResult(bool Success, string Status, string LockKind);
public record ActivationRoleResult(bool Success, string Status, string? Role = null, string? MiniServerCertThumbprint = null);
public record IssueCodeResponse(string Code, string AppType, int AcademyId, string AcademyName, bool IsOneTime, DateTime IssuedAt);
/// <summary>
/// Only Status is required here; Code, AcademyName and IssuedAt remain null unless given.
/// </summary>
public record IssueStudentCodeResult(IssueStudentCodeStatus Status, string? Code = null, string? AcademyName = null, DateTime? IssuedAt = null);
