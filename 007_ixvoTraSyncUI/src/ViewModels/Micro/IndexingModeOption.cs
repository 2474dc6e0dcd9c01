/*
 * Pairs an IndexingMode value with a display name string.
 */
using ixvoTra.Sync.Application.Indexing.Scanning;

namespace ixvoTra.Sync.UI.ViewModels.Micro;

public sealed record IndexingModeOption(
    string DisplayName,
    IndexingMode Value);
