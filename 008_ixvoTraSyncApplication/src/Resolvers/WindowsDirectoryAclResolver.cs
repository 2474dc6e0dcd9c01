/*
 * Turns a directory's Windows ACL into an AclResult. The result either lists the users the ACL
 * allows, each with merged permission names, or says the folder is available to everyone. ReadAcl
 * walks the rules in order and hands each to EvaluateRule, which resolves the SID through
 * ResolveIdentity. A user SID is recorded directly. A group SID is expanded recursively through
 * ExpandGroupUsers, ExpandGroupMembers and ResolveGroupMemberUsers, with a per-path set that stops
 * cycles. Principals are looked up in the machine context first, then the domain context. Both
 * lookups are memoised in instance dictionaries that live as long as the resolver and are shared
 * by every ReadAcl call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Microsoft.Extensions.Logging;
using ixvoTra.Sync.Application.Helpers;
using ixvoTra.Sync.Domain.Acl;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.Storages.Extensions;

namespace ixvoTra.Sync.Application.Resolvers;

internal sealed partial class WindowsDirectoryAclResolver(
    ILogger<WindowsDirectoryAclResolver> logger,
    IWindowsAccountManagement windowsAccountManagement) : IDirectoryAclResolver
{
    private ILogger<WindowsDirectoryAclResolver> _logger = logger;
    private IWindowsAccountManagement _windowsAccountManagement = windowsAccountManagement;
    /// <summary>
    /// SID kinds that count as everyone; only the world SID is listed, and IsEveryoneAccessSidTypes
    /// matches a SID against any entry here.
    /// </summary>
    private static readonly WellKnownSidType[] EveryoneAccessSidTypes =
    [
        WellKnownSidType.WorldSid,
    ];
    /// <summary>
    /// Added as the first warning of every available-to-everyone result.
    /// </summary>
    private const string EveryoneUsersMessage = "Available to everyone users.";
    /// <summary>
    /// SID string to resolved principal, compared case-insensitively; entries are never removed, so
    /// Unknown results are also kept and a SID that failed lookup is not retried by this instance.
    /// </summary>
    private readonly Dictionary<string, WindowsAclPrincipal> _identityCache = new Dictionary<string, WindowsAclPrincipal>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Group SID to expansion result, including partial and failed ones, so a group that could not
    /// be read stays partial for the life of the instance; cycle results are not stored here.
    /// </summary>
    private readonly Dictionary<string, ExpandedUsersResult> _groupUsersCache = new Dictionary<string, ExpandedUsersResult>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Returned for rules that add no warnings and do not grant everyone.
    /// </summary>
    private static readonly FolderRuleEvaluationResult EmptyFolderRuleEvaluationResult = new FolderRuleEvaluationResult(null, Array.Empty<string>());

    #region NestedRecords

    /// <summary>
    /// Everyone means the SID matched EveryoneAccessSidTypes; Unknown covers a failed lookup or a
    /// principal that is neither user nor group.
    /// </summary>
    private enum AclIdentityType
    {
        Unknown,
        User,
        Group,
        Everyone
    }

    /// <summary>
    /// Identity is filled only for User entries, built when the SID is first resolved.
    /// </summary>
    private sealed record WindowsAclPrincipal(
        string Sid,
        AclIdentityType Type,
        AclIdentity? Identity = null);

    /// <summary>
    /// IsPartial is set when any member along the nesting could not be resolved; Warnings carry the
    /// reasons up to ReadAcl.
    /// </summary>
    private sealed record ExpandedUsersResult(
        IReadOnlyList<AclIdentity> UserIdentities,
        bool IsAvailableToEveryone,
        bool IsPartial,
        IReadOnlyList<string> Warnings);

    /// <summary>
    /// A non-null EveryoneAccessResult ends ReadAcl at once and is returned as the whole answer.
    /// </summary>
    private sealed record FolderRuleEvaluationResult(
        AclResult? EveryoneAccessResult,
        IReadOnlyList<string> Warnings);
    #endregion NestedRecords

    /// <summary>
    /// Deny beats allow regardless of rule order, because denied SIDs are only filtered out after
    /// all rules ran; for example, Allow group G (users A, B) and then Deny user B yields just A.
    /// An Allow rule that reaches everyone returns immediately and discards users gathered so far.
    /// </summary>
    public AclResult ReadAcl(string path, CancellationToken cancellationToken = default)
    {
        var result = new AclResult();

        try
        {
            var rules = DirectoryHelper.GetRules(path, true, true);

            // An empty rule set is reported as an error, not as an empty allowed list.
            if (rules.Length == 0)
            {
                result.AddError("Access to this folder is not available because no permissions are configured.");
                return result;
            }

            // Allowed users by SID with merged permission names, denied SIDs, and de-duplicated
            // warnings from group expansion.
            var directGrantedUsers = new Dictionary<string, AclIdentity>(StringComparer.OrdinalIgnoreCase);
            var deniedUserSids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var directWarnings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var rule in rules)
            {
                // Checked before each rule; the cancellation exception is rethrown unchanged by
                // the first catch instead of becoming an error in the result.
                cancellationToken.ThrowIfCancellationRequested();
                var evaluation = EvaluateRule(path, rule, directGrantedUsers, deniedUserSids, cancellationToken);

                if (evaluation.EveryoneAccessResult is not null)
                {
                    return evaluation.EveryoneAccessResult;
                }

                directWarnings.UnionWith(evaluation.Warnings);
            }

            // Filtering happens after the loop so a Deny rule placed after an Allow rule still
            // removes that user.
            result.AddRange(directGrantedUsers.Values.Where(identity => !deniedUserSids.Contains(identity.Id)));
            result.AddWarnings(directWarnings);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            // Inaccessible paths are logged and turned into an error on the result, so callers get
            // a result rather than an exception.
            _logger.Error(
                exception,
                $"Cannot read ACL because the file system entry is not accessible. Path: \"{path}\"",
                nameof(ReadAcl));
            result.AddError($"Cannot read permissions because the file system entry is not accessible. {exception.Message}");
        }
        catch (Exception exception)
        {
            // Any other failure, including an invalid cast in EvaluateRule, is also turned into an
            // error result.
            _logger.Error(
                exception,
                $"Failed to read ACL because of an unexpected error. Path: \"{path}\"",
                nameof(ReadAcl));
            result.AddError($"Cannot read permissions because an unexpected error occurred while reading ACL. Details: {exception.Message}");
        }

        return result;
    }

    private FolderRuleEvaluationResult EvaluateRule(
        string path,
        FileSystemAccessRule rule,
        Dictionary<string, AclIdentity> allowedUsers,
        HashSet<string> deniedUserSids,
        CancellationToken cancellationToken)
    {
        // The cast expects SID-based rules; any other identity reference throws here and ends up
        // in ReadAcl's general catch.
        var sid = (SecurityIdentifier)rule.IdentityReference;
        var identity = ResolveIdentity(sid);
        // Deny rules carry no permission names because only the user's SID is recorded for them.
        var permissionLevels = rule.AccessControlType == AccessControlType.Allow
            ? rule.ToDisplayNames()
            : Array.Empty<string>();

        // Only Allow is checked here; a Deny rule for an everyone SID falls to the default case
        // below and changes nothing.
        if (rule.AccessControlType == AccessControlType.Allow && identity.Type == AclIdentityType.Everyone)
        {
            return new FolderRuleEvaluationResult(
                CreateAvailableToEveryoneResult(),
                Array.Empty<string>());
        }

        switch (identity.Type)
        {
            case AclIdentityType.User:
                AddOrMergeUserByAccessType(rule.AccessControlType, GetAclIdentity(identity), permissionLevels, allowedUsers, deniedUserSids);
                return EmptyFolderRuleEvaluationResult;

            case AclIdentityType.Group:
            {
                // A fresh cycle set per rule, while the group cache is shared across rules and
                // calls.
                var expanded = ExpandGroupUsers(path, sid, new HashSet<string>(StringComparer.OrdinalIgnoreCase), cancellationToken);

                // With a Deny rule, a group that reaches everyone expands to no users, so nothing
                // is denied for it.
                if (expanded.IsAvailableToEveryone && rule.AccessControlType == AccessControlType.Allow)
                {
                    return new FolderRuleEvaluationResult(
                        CreateAvailableToEveryoneResult(expanded.Warnings),
                        expanded.Warnings);
                }

                foreach (var userIdentity in expanded.UserIdentities)
                {
                    AddOrMergeUserByAccessType(rule.AccessControlType, userIdentity, permissionLevels, allowedUsers, deniedUserSids);
                }

                // Warnings travel up even when users were added, so partial expansions show in the
                // final result.
                return new FolderRuleEvaluationResult(null, expanded.Warnings);
            }

            case AclIdentityType.Unknown:
            default:
                return EmptyFolderRuleEvaluationResult;
        }
    }

    /// <summary>
    /// The cache is checked before the cycle set, so a group finished on another branch is reused
    /// without re-entering it. Example: G1 contains G2, which contains G1. Expanding G2 finds G1
    /// already on the path and gets an uncached partial result. G2 is then cached as partial,
    /// followed by G1.
    /// </summary>
    private ExpandedUsersResult ExpandGroupUsers(
        string path,
        SecurityIdentifier groupSid,
        HashSet<string> recursionPathGroupSids,
        CancellationToken cancellationToken)
    {
        var groupSidValue = groupSid.Value;

        if (_groupUsersCache.TryGetValue(groupSidValue, out var cached))
        {
            return cached;
        }

        if (!recursionPathGroupSids.Add(groupSidValue))
        {
            // Not cached, so only the enclosing expansions record the partial outcome.
            return PartialResult($"Cyclic group nesting detected while expanding group SID \"{groupSidValue}\".");
        }

        try
        {
            // Disposed at the end of this method, together with the members search result below.
            using var groupPrincipal = FindPrincipalBySid<GroupPrincipal>(groupSidValue);

            if (groupPrincipal is null)
            {
                return CacheGroupUsersResult(groupSidValue, PartialResult($"Failed to resolve group SID \"{groupSidValue}\"."));
            }

            var groupName = GetPrincipalName(groupPrincipal);
            using var members = TryGetGroupMembers(path, groupPrincipal, groupSidValue, groupName);

            if (members is null)
            {
                return CacheGroupUsersResult(groupSidValue, PartialResult($"Failed to enumerate members of group SID \"{groupSidValue}\"."));
            }

            return CacheGroupUsersResult(
                groupSidValue,
                ExpandGroupMembers(members, path, groupSidValue, groupName, recursionPathGroupSids, cancellationToken));
        }
        catch (Exception exception) when (
            exception is System.Runtime.InteropServices.COMException or PrincipalOperationException)
        {
            _logger.Error(
                exception,
                $"Failed to expand group members. Path: \"{path}\", GroupSid: \"{groupSidValue}\". ACL processing will continue with partial permissions.",
                nameof(ExpandGroupUsers));
            return CacheGroupUsersResult(groupSidValue, PartialResult($"Failed to expand group SID \"{groupSidValue}\"."));
        }
        finally
        {
            // Removing the group when leaving keeps the set holding only the current nesting path,
            // so the same group under a sibling branch is not mistaken for a cycle.
            recursionPathGroupSids.Remove(groupSidValue);
        }
    }

    /// <summary>
    /// The enumerator is driven by hand so a failure partway through keeps the members already
    /// collected and marks the result partial instead of losing them.
    /// </summary>
    private ExpandedUsersResult ExpandGroupMembers(
        PrincipalSearchResult<Principal> members,
        string path,
        string groupSidValue,
        string? groupName,
        HashSet<string> recursionPathGroupSids,
        CancellationToken cancellationToken)
    {
        var userIdentities = new Dictionary<string, AclIdentity>(StringComparer.OrdinalIgnoreCase);
        var warnings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var isPartial = false;

        using var memberEnumerator = members.GetEnumerator();

        // Cancellation throws instead of returning collected members, so an incomplete list is
        // never cached as complete.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            Principal member;

            try
            {
                // MoveNext sits inside the try because fetching the next member from the directory
                // can throw.
                if (!memberEnumerator.MoveNext())
                {
                    break;
                }

                member = memberEnumerator.Current;
            }
            catch (Exception exception) when (exception is
                System.Runtime.InteropServices.COMException or PrincipalOperationException)
            {
                _logger.Error(
                    exception,
                    $"Failed to enumerate all members of group. Path: \"{path}\", GroupSid: \"{groupSidValue}\", GroupName: \"{groupName}\". ACL processing will continue with partial permissions.",
                    nameof(ExpandGroupMembers));
                isPartial = true;
                warnings.Add($"Failed to enumerate all members of group SID \"{groupSidValue}\".");
                break;
            }

            var memberResult = ResolveGroupMemberUsers(path, member, recursionPathGroupSids, cancellationToken);
            isPartial |= memberResult.IsPartial;
            warnings.UnionWith(memberResult.Warnings);

            // Reaching everyone through any member makes the collected users irrelevant, so they
            // are dropped and an empty list is returned.
            if (memberResult.IsAvailableToEveryone)
            {
                return new ExpandedUsersResult(
                    [],
                    true,
                    isPartial,
                    warnings.ToArray());
            }

            foreach (var userIdentity in memberResult.UserIdentities)
            {
                // A user reached through several nested groups is kept once, as first seen.
                userIdentities.TryAdd(userIdentity.Id, userIdentity);
            }
        }

        return new ExpandedUsersResult(
            userIdentities.Values.ToArray(),
            false,
            isPartial,
            warnings.ToArray());
    }

    /// <summary>
    /// Members are read non-recursively so nested groups go through ExpandGroupUsers with its cycle
    /// check and cache. Any exception is logged and reported as null.
    /// </summary>
    private PrincipalSearchResult<Principal>? TryGetGroupMembers(
        string path,
        GroupPrincipal groupPrincipal,
        string groupSidValue,
        string? groupName)
    {
        try
        {
            return groupPrincipal.GetMembers(recursive: false);
        }
        catch (Exception exception)
        {
            _logger.Error(
                exception,
                $"Failed to enumerate members of group. Path: \"{path}\", GroupSid: \"{groupSidValue}\", GroupName: \"{groupName}\".",
                nameof(TryGetGroupMembers));

            return null;
        }
    }

    /// <summary>
    /// Maps a single group member to users. A member without a SID is partial. An everyone SID is
    /// checked before the type switch. Users yield one identity, and groups recurse. Any other
    /// principal type, such as a computer, yields a partial result.
    /// </summary>
    private ExpandedUsersResult ResolveGroupMemberUsers(
        string path,
        Principal principal,
        HashSet<string> recursionPathGroupSids,
        CancellationToken cancellationToken)
    {
        if (principal.Sid is null)
        {
            return PartialResult("Failed to resolve group member because it has no SID.");
        }

        var memberSid = principal.Sid;
        var sidValue = memberSid.Value;

        if (IsEveryoneAccessSidTypes(memberSid))
        {
            return new ExpandedUsersResult(
                [],
                IsAvailableToEveryone: true,
                IsPartial: false,
                Warnings: Array.Empty<string>());
        }

        return principal switch
        {
            UserPrincipal userPrincipal =>
                new ExpandedUsersResult(
                    [CreateAclIdentity(memberSid, userPrincipal)],
                    IsAvailableToEveryone: false,
                    IsPartial: false,
                    Warnings: Array.Empty<string>()),

            GroupPrincipal => ExpandGroupUsers(path, memberSid, recursionPathGroupSids, cancellationToken),

            _ => PartialResult($"Failed to resolve unsupported group member type with SID \"{sidValue}\"."),
        };
    }

    /// <summary>
    /// Results for every outcome are cached by SID string. Only user principals get an identity
    /// built here, using the SID from the rule. A SID that is found in neither context, or is some
    /// other principal type, becomes Unknown and is later ignored by EvaluateRule.
    /// </summary>
    private WindowsAclPrincipal ResolveIdentity(SecurityIdentifier sid)
    {
        var sidValue = sid.Value;

        if (_identityCache.TryGetValue(sidValue, out var cached))
        {
            return cached;
        }

        // The everyone test runs on a new SecurityIdentifier built from the string value.
        var canonicalSid = new SecurityIdentifier(sidValue);

        WindowsAclPrincipal resolved;

        if (IsEveryoneAccessSidTypes(canonicalSid))
        {
            resolved = new WindowsAclPrincipal(
                Sid: sidValue,
                Type: AclIdentityType.Everyone);
        }
        else
        {
            var principal = FindPrincipalBySid<Principal>(sidValue);

            switch (principal)
            {
                case UserPrincipal user:
                    resolved = new WindowsAclPrincipal(
                        Sid: sidValue,
                        Type: AclIdentityType.User,
                        Identity: CreateAclIdentity(sid, user));
                    break;

                case GroupPrincipal:
                    resolved = new WindowsAclPrincipal(
                        Sid: sidValue,
                        Type: AclIdentityType.Group);
                    break;

                default:
                    resolved = new WindowsAclPrincipal(
                        Sid: sidValue,
                        Type: AclIdentityType.Unknown);
                    break;
            }
        }

        // TryAdd leaves an existing entry in place and still returns the value just resolved.
        _identityCache.TryAdd(sidValue, resolved);
        return resolved;
    }

    /// <summary>
    /// One warning, no users, and the partial flag set.
    /// </summary>
    private ExpandedUsersResult PartialResult(string warning)
    {
        return new ExpandedUsersResult(
            Array.Empty<AclIdentity>(),
            IsAvailableToEveryone: false,
            IsPartial: true,
            Warnings: [warning]);
    }

    /// <summary>
    /// Stores only the first result per group SID but always returns the given one.
    /// </summary>
    private ExpandedUsersResult CacheGroupUsersResult(string groupSid, ExpandedUsersResult result)
    {
        _groupUsersCache.TryAdd(groupSid, result);
        return result;
    }

    private AclIdentity GetAclIdentity(WindowsAclPrincipal principal) =>
        principal.Identity ?? new AclIdentity(principal.Sid);

    /// <summary>
    /// Used for log messages only; tries SamAccountName, then Name, then DisplayName, skipping
    /// blank values, and returns null if the directory throws.
    /// </summary>
    private string? GetPrincipalName(Principal principal)
    {
        try
        {
            return Normalize(principal.SamAccountName)
                   ?? Normalize(principal.Name)
                   ?? Normalize(principal.DisplayName);
        }
        catch (Exception exception) when (exception is
            System.Runtime.InteropServices.COMException or PrincipalOperationException)
        {
            _logger.Error(
                exception,
                "Failed to resolve principal name for ACL diagnostics.",
                nameof(GetPrincipalName));

            return null;
        }
    }

    /// <summary>
    /// Email is taken only from user principals. When SidResolver succeeds, its account name alone
    /// is used after normalising. DisplayName, Name and SamAccountName are tried only when
    /// SidResolver fails.
    /// </summary>
    private AclIdentity CreateAclIdentity(
        SecurityIdentifier sid,
        Principal principal)
    {
        string? email = principal is UserPrincipal user
            ? Normalize(user.EmailAddress)
            : null;

        string? name = SidResolver.TryResolveAccountNameFromSid(sid, out var accountName)
            ? Normalize(accountName)
            : Normalize(principal.DisplayName)
              ?? Normalize(principal.Name)
              ?? Normalize(principal.SamAccountName);

        return new AclIdentity(sid.Value, name, email);
    }

    /// <summary>
    /// The fixed everyone message comes first, followed by any warnings gathered during group
    /// expansion.
    /// </summary>
    private AclResult CreateAvailableToEveryoneResult(
        IEnumerable<string>? warnings = null)
    {
        var result = new AclResult();
        result.MarkAsAvailableToEveryone();
        result.AddWarning(EveryoneUsersMessage);

        if (warnings is not null)
        {
            result.AddWarnings(warnings);
        }

        return result;
    }

    /// <summary>
    /// Blank values become null so the ?? chains above move on to the next candidate.
    /// </summary>
    private string? Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Allow rules add the user or merge permission names into the existing entry. Deny rules only
    /// record the SID, which ReadAcl removes at the end. For example, Allow Read and then Allow
    /// Write for the same user gives one entry with Read and Write.
    /// </summary>
    private void AddOrMergeUserByAccessType(
        AccessControlType accessType,
        AclIdentity userIdentity,
        IReadOnlyList<string> permissionLevels,
        Dictionary<string, AclIdentity> allowedUsers,
        HashSet<string> deniedUserSids)
    {
        if (accessType == AccessControlType.Allow)
        {
            var incomingIdentity = CreateIdentityWithPermissionLevels(userIdentity, permissionLevels);

            if (allowedUsers.TryGetValue(userIdentity.Id, out var existingIdentity))
            {
                allowedUsers[userIdentity.Id] = MergeIdentity(existingIdentity, incomingIdentity);
            }
            else
            {
                allowedUsers[userIdentity.Id] = incomingIdentity;
            }
        }
        else
        {
            deniedUserSids.Add(userIdentity.Id);
        }
    }

    /// <summary>
    /// Combines any names the identity already carries with the names from the current rule.
    /// </summary>
    private AclIdentity CreateIdentityWithPermissionLevels(AclIdentity identity, IReadOnlyList<string> permissionLevels)
    {
        var mergedPermissionLevels = MergePermissionLevels(identity.PermissionLevels, permissionLevels);
        return new AclIdentity(identity.Id, identity.Name, identity.Email, mergedPermissionLevels);
    }

    /// <summary>
    /// Name and email set earlier win; the incoming values fill only gaps.
    /// </summary>
    private AclIdentity MergeIdentity(AclIdentity existingIdentity, AclIdentity incomingIdentity)
    {
        var mergedPermissionLevels = MergePermissionLevels(existingIdentity.PermissionLevels, incomingIdentity.PermissionLevels);
        return new AclIdentity(
            existingIdentity.Id,
            existingIdentity.Name ?? incomingIdentity.Name,
            existingIdentity.Email ?? incomingIdentity.Email,
            mergedPermissionLevels);
    }

    /// <summary>
    /// Keeps first-seen order with existing names first, drops blanks, and ignores case for
    /// duplicates. For example, [Read, Write] plus [read, Modify, " "] gives [Read, Write, Modify].
    /// </summary>
    private IReadOnlyList<string> MergePermissionLevels(
        IReadOnlyList<string> existingPermissionLevels,
        IReadOnlyList<string> incomingPermissionLevels)
    {
        if (existingPermissionLevels.Count == 0 && incomingPermissionLevels.Count == 0)
        {
            return Array.Empty<string>();
        }

        var result = new List<string>(existingPermissionLevels.Count + incomingPermissionLevels.Count);
        var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        AddPermissionLevels(existingPermissionLevels, result, added);
        AddPermissionLevels(incomingPermissionLevels, result, added);

        return result;
    }

    private void AddPermissionLevels(
        IEnumerable<string> permissionLevels,
        ICollection<string> result,
        ISet<string> added)
    {
        foreach (var permissionLevel in permissionLevels)
        {
            if (string.IsNullOrWhiteSpace(permissionLevel) || !added.Add(permissionLevel))
            {
                continue;
            }

            result.Add(permissionLevel);
        }
    }

    /// <summary>
    /// The machine context is searched first. The domain is queried only when nothing of the
    /// requested type is found there or the machine lookup failed.
    /// </summary>
    private TPrincipal? FindPrincipalBySid<TPrincipal>(string sid)
        where TPrincipal : Principal
    {
        var principal = TryFindPrincipalBySid<TPrincipal>(ContextType.Machine, sid);

        principal ??= TryFindPrincipalBySid<TPrincipal>(ContextType.Domain, sid);

        return principal;
    }

    /// <summary>
    /// Null when the SID is not found in the context or the context cannot be reached (e.g. no
    /// domain).
    /// </summary>
    private TPrincipal? TryFindPrincipalBySid<TPrincipal>(ContextType contextType, string sid)
        where TPrincipal : Principal
    {
        try
        {
            // The as cast turns a principal of another type into null, so asking for a
            // GroupPrincipal by a user SID gives null and the domain context is then tried.
            return _windowsAccountManagement.FindPrincipalBySid(contextType, sid) as TPrincipal;
        }
        catch (Exception exception) when (exception is
            PrincipalServerDownException or PrincipalOperationException or System.Runtime.InteropServices.COMException)
        {
            _logger.Error(
                exception,
                $"Failed to find principal. ContextType: \"{contextType}\", Sid: \"{sid}\"",
                nameof(TryFindPrincipalBySid));

            return null;
        }
    }

    private bool IsEveryoneAccessSidTypes(SecurityIdentifier sid)
    {
        return EveryoneAccessSidTypes.Any(sidType => sid.IsWellKnown(sidType));
    }
}
