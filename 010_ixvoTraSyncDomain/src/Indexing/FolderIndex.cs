/*
 * Index document for a folder that adds a name, a web URL, a read-only flag and an optional
 * reference number to the base fields, and defines their stored field names, including n-gram,
 * English, partial, exact and reversed forms of path and name. All added values are fixed at
 * construction; isReadOnly defaults to false and referenceNumber to null.
 */
using System;
using System.Collections.Generic;

namespace ixvoTra.Sync.Domain.Indexing;

public class FolderIndex : BaseIndex
{
    public const string PathNGramFieldName = "path_ngram";
    public const string PathEnglishFieldName = "path_english";
    public const string NamePartialFieldName = "name_partial";
    public const string NameExactFieldName = "name_exact";
    public const string NameReversedFieldName = "name_reversed";
    public const string WebUrlFieldName = "web_url";
    public const string IsReadOnlyFieldName = "read_only";
    public const string ReferenceNumberFieldName = "reference_number";

    public FolderIndex(string path, Guid storageId, string name, string itemId, string webUrl, IReadOnlyList<string> acl, bool isReadOnly = false, string? referenceNumber = null)
        : base(path, storageId, itemId, acl)
    {
        Name = name;
        WebUrl = webUrl;
        IsReadOnly = isReadOnly;
        ReferenceNumber = referenceNumber;
    }

    public string Name { get; private set; }
    public string WebUrl { get; private set; }
    public bool IsReadOnly { get; private set; }
    public string? ReferenceNumber { get; private set; }
}
