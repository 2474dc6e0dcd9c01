/*
 * Collects the identities allowed to see an item, merged by ID, along with deduplicated error and
 * warning messages. Callers feed identities through Add or AddRange, and a repeated ID, matched
 * ignoring case, folds into the stored entry instead of being added twice.
 * MarkAsAvailableToEveryone switches the result into an open state that empties the identity map
 * and turns every later Add into a no-op. Messages are kept in sets and exposed either as
 * collections or joined into one space-separated string.
 */
namespace ixvoTra.Sync.Domain.Acl;

public sealed class AclResult
{
    private readonly Dictionary<string, AclIdentity> _identitiesById;
    private readonly HashSet<string> _errorMessages;
    private readonly HashSet<string> _warningMessages;

    /// <summary>
    /// Optional extra check on identity IDs; when it is null, every non-blank ID is accepted.
    /// </summary>
    private Func<string, bool>? _identityIdValidator;
    public AclResult(Func<string, bool>? identityIdValidator = null)
    {
        _identityIdValidator = identityIdValidator;
        // Case-insensitive keys put "ABC" and "abc" on one entry, and ContainsIdentity matches the
        // same way.
        _identitiesById = new Dictionary<string, AclIdentity>(StringComparer.OrdinalIgnoreCase);
        _errorMessages = [];
        _warningMessages = [];
    }

    public bool IsAvailableToEveryone { get; private set; }

    public string? ErrorMessage => JoinOrNull(_errorMessages);
    public string? WarningMessage => JoinOrNull(_warningMessages);
    public bool HasErrors => _errorMessages.Count > 0;

    /// <summary>
    /// These are live views over the dictionary, so later Add calls show through them.
    /// </summary>
    public IReadOnlyCollection<AclIdentity> Identities => _identitiesById.Values;
    public IReadOnlyCollection<string> IdentityIds => _identitiesById.Keys;

    public IReadOnlyCollection<string> Errors => _errorMessages;
    public IReadOnlyCollection<string> Warnings => _warningMessages;

    public void Add(AclIdentity identity)
    {
        // Once the item is open to everyone, specific identities are ignored, so the map stays
        // empty.
        if (IsAvailableToEveryone)
        {
            return;
        }

        // Blank IDs and IDs the validator rejects are dropped silently.
        if (!IsValidIdentityId(identity.Id))
        {
            return;
        }

        if (_identitiesById.TryGetValue(identity.Id, out var existing))
        {
            // An existing non-blank name or email wins, and the newcomer only fills gaps: existing
            // (Name null, Email E1) plus new (Name "Ann", Email E2) gives Name "Ann", Email E1.
            var mergedName = string.IsNullOrWhiteSpace(existing.Name) ? identity.Name : existing.Name;
            var mergedEmail = string.IsNullOrWhiteSpace(existing.Email) ? identity.Email : existing.Email;

            // Levels are unioned ignoring case, keeping the first spelling and order: [Read] plus
            // [read, Edit] gives [Read, Edit].
            var mergedLevels = existing.PermissionLevels
                .Concat(identity.PermissionLevels)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // AclIdentity cannot be changed, so a merged copy replaces the entry, and its Id keeps
            // the casing seen first.
            _identitiesById[identity.Id] = new AclIdentity(
                existing.Id,
                mergedName,
                mergedEmail,
                mergedLevels);

            return;
        }

        _identitiesById.Add(identity.Id, identity);
    }

    public void AddRange(IEnumerable<AclIdentity> identities)
    {
        foreach (var identity in identities)
        {
            Add(identity);
        }
    }

    public void MarkAsAvailableToEveryone()
    {
        IsAvailableToEveryone = true;
        // Clearing here, together with the guard in Add, keeps the open state and a specific
        // identity list from coexisting.
        _identitiesById.Clear();
    }

    public void AddError(string? message)
    {
        // Blank messages are skipped, and the set drops exact duplicates, compared
        // case-sensitively.
        if (!string.IsNullOrWhiteSpace(message))
        {
            _errorMessages.Add(message);
        }
    }

    public void AddErrors(IEnumerable<string?> messages)
    {
        foreach (var message in messages)
        {
            AddError(message);
        }
    }

    public void AddWarning(string? message)
    {
        if (!string.IsNullOrWhiteSpace(message))
        {
            _warningMessages.Add(message);
        }
    }

    public void AddWarnings(IEnumerable<string?> messages)
    {
        foreach (var message in messages)
        {
            AddWarning(message);
        }
    }

    private bool IsValidIdentityId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        // With no validator the null-conditional yields null, and null != false, so the ID passes;
        // only an explicit false rejects it.
        return _identityIdValidator?.Invoke(id) != false;
    }

    public bool ContainsIdentity(string? id)
    {
        // The lookup goes through the key collection, which uses the dictionary's case-insensitive
        // comparer.
        return !string.IsNullOrWhiteSpace(id)
               && IdentityIds.Contains(id);
    }

    private string? JoinOrNull(IEnumerable<string?> messages)
    {
        var values = messages
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToArray();

        // Null rather than an empty string when nothing remains, so callers can test the property
        // for null; "A." and "B." join as "A. B.".
        if (values.Length == 0)
        {
            return null;
        }

        return string.Join(" ", values!);
    }
}
