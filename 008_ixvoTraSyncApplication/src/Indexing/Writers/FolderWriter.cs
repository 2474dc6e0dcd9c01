/*
 * Turns a folder entry into the Lucene document that the base writer adds, deletes and replaces.
 * Insert, update, remove, commit and merge all live in the base class. This type only supplies the
 * fields and binds the folder-specific directory, analyzer and logger.
 */
using ixvoTra.Sync.Application.Helpers;
using ixvoTra.Sync.Application.Indexing.Analyzers;
using ixvoTra.Sync.Application.Indexing.Directories;
using ixvoTra.Sync.Domain.Indexing;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.Application.Indexing.Writers;

internal class FolderWriter : BaseWriter<FolderIndex>
{
    /// <summary>
    /// Taking the folder directory container puts folder entries in their own index directory,
    /// apart from other index kinds.
    /// </summary>
    public FolderWriter(
        IFolderIndexDirectoryContainer directoryContainer,
        IWriterAnalyzerContainer<FolderIndex> analyzer,
        ILogger<FolderWriter> logger
    )
        : base(directoryContainer, analyzer, logger)
    {
    }

    /// <summary>
    /// Path and storage id are StringFields, indexed as one untokenized term, so the base writer's
    /// exact TermQuery key finds the earlier copy on rewrite. A null ACL, web URL or reference
    /// number becomes empty text, and an ACL of a and b is stored as "a|b".
    /// </summary>
    protected override IEnumerable<IIndexableField> ExtractDocument(FolderIndex index)
    {
        // The fields FolderSearcher reads back are stored; the name and path variants are only
        // searched, each through the analyzer FolderWriterAnalyzerContainer maps to its name.
        return new List<IIndexableField>
        {
            new StringField(BaseIndex.PathFieldName, index.Path, Field.Store.YES),
            new StringField(BaseIndex.StorageIdFieldName, index.StorageId.ToString(), Field.Store.YES),
            new Int64Field(BaseIndex.ScanTimeFieldName, index.ScanTime, Field.Store.YES),
            new StringField(BaseIndex.ItemIdAsJsonFieldName, Base64Converter.Decode(index.ItemId), Field.Store.YES),
            new TextField(BaseIndex.AclName, string.Join('|', index.Acl ?? []), Field.Store.YES),
            new StringField(FolderIndex.WebUrlFieldName, index.WebUrl ?? string.Empty, Field.Store.YES),
            new Int32Field(FolderIndex.IsReadOnlyFieldName, index.IsReadOnly ? 1 : 0, Field.Store.YES),
            new TextField(FolderIndex.ReferenceNumberFieldName, index.ReferenceNumber ?? string.Empty, Field.Store.YES),
            new TextField(FolderIndex.NameExactFieldName, index.Name, Field.Store.NO),
            new TextField(FolderIndex.NamePartialFieldName, index.Name, Field.Store.NO),
            new TextField(FolderIndex.NameReversedFieldName, PathTransformer.Reverse(index.Name), Field.Store.NO),
            new TextField(FolderIndex.PathNGramFieldName, index.Path, Field.Store.NO),
            new TextField(FolderIndex.PathEnglishFieldName, index.Path, Field.Store.NO),
        };
    }
}
