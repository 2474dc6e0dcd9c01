/*
 * Checks entries and reports a level and a searched value; contravariant in the entry.
 */
namespace ixvoTra.Sync.Application.Indexing.Enumerators.Validators;

public interface IEntryValidator<in TEntry>
{
    bool Validate(TEntry entry);
    int GetLevel();
    string GetSearchedValue();
}
