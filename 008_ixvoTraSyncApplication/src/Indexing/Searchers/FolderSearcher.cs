/*
 * Runs read-only Lucene queries against the folder index and turns each hit back into a
 * FolderIndex. Every public search builds a BooleanQuery from term, phrase, prefix or parsed
 * clauses, gets a searcher from the base class and fetches a bounded number of top hits. For each
 * hit it loads only the fields in UserQueryFieldsToLoad, and GetIndexFromDocument rebuilds the
 * object from them. SearchByName and SearchByReferenceNumber OR together one clause per option,
 * and each clause is pinned to that option's storage. SearchByQuery requires all of a storage
 * scope, a path or name text match, optional backslash-marked name filters and an optional ACL
 * restriction.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ixvoTra.Sync.Application.Helpers;
using ixvoTra.Sync.Application.Indexing.Analyzers;
using ixvoTra.Sync.Application.Indexing.Directories;
using ixvoTra.Sync.Application.Storages;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Shared.Helpers;
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Util;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.Application.Indexing.Searchers;

internal class FolderSearcher : SearcherBase<FolderIndex, FolderSearchResponseItem, FolderSearchQueryInput>, IFolderSearcher
{
    /// <summary>
    /// GetIndexFromDocument reads only these stored fields, so any field it needs must be listed
    /// here or it comes back missing and falls to its default.
    /// </summary>
    private static readonly HashSet<string> UserQueryFieldsToLoad =
    [
        "path", "storage_id", "item_id_as_json", "accessible_for_users", "scan_time", "web_url", "read_only", "reference_number"
    ];
    
    private readonly IStoragesService _storagesService;
    private readonly ISearchAnalyzerContainer<FolderIndex> _searchAnalyzerContainer;

    public FolderSearcher(IFolderIndexDirectoryContainer indexDirectoryContainer,
        ISearchAnalyzerContainer<FolderIndex> analyzerContainer, 
        IStoragesService storagesService,
        ILogger<FolderSearcher> logger)
        : base(indexDirectoryContainer, logger)
    {
        _searchAnalyzerContainer = analyzerContainer;
        _storagesService = storagesService;
    }

    public IEnumerable<FolderIndex> SearchByName(FilterRequestOptions options, bool isExact)
        => SearchByName([options], isExact);

    /// <summary>
    /// Each option becomes an inner clause that requires both the name and that option's storage
    /// id. Inner clauses are SHOULD, so a folder that matches any one option is returned. As an
    /// iterator, nothing runs until the result is enumerated.
    /// </summary>
    public IEnumerable<FolderIndex> SearchByName(IEnumerable<FilterRequestOptions> options, bool isExact)
    {
        var optionGroups = options.ToList();

        // With no options the method returns an empty sequence without opening a searcher.
        if (optionGroups.Count == 0)
        {
            yield break;
        }

        var mainQuery = new BooleanQuery();

        foreach (var option in optionGroups)
        {
            var innerClause = new BooleanQuery();

            if (isExact)
            {
                // Exact mode matches the lowercased text as one unanalyzed term, so it hits only
                // when the indexed name_exact term equals that whole string.
                innerClause.Add(new TermQuery(new Term("name_exact", option.Text.ToLowerInvariant())),
                    Occur.MUST);
            }
            else
            {
                // Partial mode passes the text through the search analyzer and builds a phrase, so
                // the analyzed tokens must appear in order in name_partial.
                var parser = new QueryParser(LuceneVersion.LUCENE_48, "name_partial",
                    _searchAnalyzerContainer.Analyzer);

                var nameQuery = parser.CreatePhraseQuery("name_partial", option.Text);
                innerClause.Add(nameQuery, Occur.MUST);
            }

            innerClause.Add(new TermQuery(new Term("storage_id", option.StorageId.ToString())),
                Occur.MUST);
            mainQuery.Add(innerClause, Occur.SHOULD);
        }

        var searcher = GetSearcher();

        // The hit cap is the sum of the per-option TopCount values. For example, options with
        // TopCount 10 and 5 give at most 15 hits in total, not 10 and 5 per option.
        var docs = SearchTopDocs(searcher, mainQuery, optionGroups.Sum(x => x.TopCount));

        foreach (var result in docs.ScoreDocs)
        {
            var doc = searcher.Doc(result.Doc, UserQueryFieldsToLoad);
            var index = GetIndexFromDocument(doc);

            if (index is not null)
            {
                yield return index;
            }
        }
    }

    /// <summary>
    /// Same shape as SearchByName, but the reference number must equal the lowercased text exactly,
    /// within the option's storage.
    /// </summary>
    public IEnumerable<FolderIndex> SearchByReferenceNumber(IEnumerable<FilterRequestOptions> options)
    {
        var optionGroups = options.ToList();

        if (optionGroups.Count == 0)
        {
            yield break;
        }

        var mainQuery = new BooleanQuery();

        foreach (var option in optionGroups)
        {
            var innerClause = new BooleanQuery
            {
                { new TermQuery(new Term("reference_number", option.Text.ToLowerInvariant())), Occur.MUST },
                { new TermQuery(new Term("storage_id", option.StorageId.ToString())), Occur.MUST }
            };

            mainQuery.Add(innerClause, Occur.SHOULD);
        }

        var searcher = GetSearcher();

        var docs = SearchTopDocs(searcher, mainQuery, optionGroups.Sum(x => x.TopCount));

        foreach (var result in docs.ScoreDocs)
        {
            var doc = searcher.Doc(result.Doc, UserQueryFieldsToLoad);
            var index = GetIndexFromDocument(doc);

            if (index is not null)
            {
                yield return index;
            }
        }
    }

    public IEnumerable<FolderIndex> SearchByPath(string path)
    {
        // Trailing slashes and backslashes are trimmed, so "a\b\" and "a\b" look up the same term.
        // The path is not lowercased, so the match is case-sensitive.
        var query = new BooleanQuery
        {
            { new TermQuery(new Term("path", path.TrimEnd(['\\', '/']))), Occur.MUST }
        };

        var searcher = GetSearcher();

        // There is no case where we need more than 1 document for SearchByPath method.
        var docs = SearchTopDocs(searcher, query, 1);

        foreach (var result in docs.ScoreDocs)
        {
            var doc = searcher.Doc(result.Doc, UserQueryFieldsToLoad);
            var index = GetIndexFromDocument(doc);

            if (index is not null)
            {
                yield return index;
            }
        }
    }

    /// <summary>
    /// Builds one query in which every top-level clause is MUST. Only the first 50 hits are mapped
    /// into response items.
    /// </summary>
    public override async Task<SearchResponse<FolderSearchResponseItem>> SearchByQuery(FolderSearchQueryInput input, IReadOnlyList<string> acl = null)
    {
        var analyzer = _searchAnalyzerContainer.Analyzer;
        var mainQuery = new BooleanQuery();

        // With no scopes given, the search covers every storage the service returns. A null result
        // is treated as an empty list of ids.
        if (input.StorageSearchScopes.Count == 0)
        {
            var storages = await _storagesService.GetStorages(false);
            mainQuery.Add(CreateQueryStorages(storages?.Select(x => x.Id) ?? []), Occur.MUST);
        }
        else
        {
            var storageIds = input.StorageSearchScopes.Select(x => x.StorageId);
            mainQuery.Add(CreateQueryStorages(storageIds), Occur.MUST);
        }

        // Path refine
        var qpPathNgram = new QueryParser(LuceneVersion.LUCENE_48, "path_ngram", analyzer);
        // Escaping makes query-syntax characters such as ':' or '*' in the user's text count as
        // plain text.
        var qPathNgram = qpPathNgram.Parse(QueryParserBase.Escape(input.Query));

        // Any one of these path and name clauses is enough, and at least one must match because
        // the whole group is required.
        var pathQuery = new BooleanQuery
        {
            { qPathNgram, Occur.SHOULD }
        };

        var qpPathEnglish = new QueryParser(LuceneVersion.LUCENE_48, "path_english", analyzer);
        var qPathEnglish = qpPathEnglish.Parse(QueryParserBase.Escape(input.Query));

        pathQuery.Add(qPathEnglish, Occur.SHOULD);
        // These raw term lookups use the text as typed, without analysis, so they only hit when the
        // whole input equals one indexed token.
        pathQuery.Add(new TermQuery(new Term("path_english", input.Query)), Occur.SHOULD);
        pathQuery.Add(new TermQuery(new Term("path_ngram", input.Query)), Occur.SHOULD);
        pathQuery.Add(new TermQuery(new Term("name_exact", input.Query)), Occur.SHOULD);
        pathQuery.Add(new TermQuery(new Term("name_partial", input.Query)), Occur.SHOULD);

        mainQuery.Add(pathQuery, Occur.MUST);

        // Additional refine
        // Additional filters are applied to the name_exact, name_reversed and name_partial fields.
        if (input.AdditionalFilters is { Length: > 0 })
        {
            var additionalQuery = new BooleanQuery();

            foreach (var constraint in input.AdditionalFilters)
            {
                // A leading and trailing backslash choose the filter kind. "\report\" matches
                // name_exact "report" exactly. "\rep" is a prefix of name_exact. "port\" is
                // reversed with PathTransformer.Reverse and matched as a prefix of name_reversed.
                // Plain "rep" is a term in name_partial. The filters are SHOULD inside a required
                // group, so at least one must match.
                var isPrefix = constraint.StartsWith('\\');
                var isSuffix = constraint.EndsWith('\\');
                var term = constraint.Trim('\\').ToLowerInvariant();

                switch (isPrefix)
                {
                    case true when isSuffix:
                        // Exact match with appended and prepended backslashes: "\<text>\"
                        additionalQuery.Add(new TermQuery(new Term("name_exact", term)), Occur.SHOULD);
                        break;
                    case true:
                        // Match the literal beginning of the folder name with text
                        additionalQuery.Add(new PrefixQuery(new Term("name_exact", term)), Occur.SHOULD);
                        break;
                    default:
                    {
                        if (isSuffix)
                        {
                            var reversedTerm = PathTransformer.Reverse(term);
                            additionalQuery.Add(new PrefixQuery(new Term("name_reversed", reversedTerm)),
                                Occur.SHOULD);
                        }
                        else
                        {
                            additionalQuery.Add(new TermQuery(new Term("name_partial", term)), Occur.SHOULD);
                        }

                        break;
                    }
                }
            }

            mainQuery.Add(additionalQuery, Occur.MUST);
        }

        // A null ACL adds no access restriction. Any non-null list adds a required access clause.
        if (acl != null)
        {
            var accessQuery = CreateAclAccessQuery(acl, input.StorageSearchScopes);
            mainQuery.Add(accessQuery, Occur.MUST);
        }
        
        var searcher = GetSearcher();
        
        // The result count is fixed at 50 whatever the input holds.
        var topCount = 50;

        var searchResult = SearchTopDocs(searcher, mainQuery, topCount);

        var searchResponseData = new SearchResponse<FolderSearchResponseItem>();

        foreach (var result in searchResult.ScoreDocs)
        {
            var doc = searcher.Doc(result.Doc, UserQueryFieldsToLoad);
            
            var index = GetIndexFromDocument(doc);

            if (index != null)
            {
                searchResponseData.Items.Add(new FolderSearchResponseItem(
                    index.StorageId,
                    index.Path,
                    index.ItemId,
                    index.WebUrl,
                    DateTime.FromBinary(index.ScanTime),
                    index.Acl,
                    index.IsReadOnly));
            }
        }

        return searchResponseData;
    }

    /// <summary>
    /// Unlike SearchByPath, the path is used as given, without trimming. It returns null when
    /// nothing matches.
    /// </summary>
    public override FolderIndex SearchByStorageIdAndPath(Guid storageId, string path)
    {
        var query = new BooleanQuery
        {
            { new TermQuery(new Term("storage_id", storageId.ToString())), Occur.MUST },
            { new TermQuery(new Term("path", path)), Occur.MUST }
        };

        var searcher = GetSearcher();
            
        var search = searcher.Search(query, 1);
        var firstOrDefault = search.ScoreDocs.FirstOrDefault();
            
        if (firstOrDefault is null)
        {
            return null;
        }
            
        var doc = searcher.Doc(firstOrDefault.Doc, UserQueryFieldsToLoad);
        
        return GetIndexFromDocument(doc);
    }
    
    public override IEnumerable<FolderIndex> SearchAllByPathPrefix(Guid storageId, string path)
    {
        // Documents that GetIndexFromDocument rejects come back as null, and OfType drops them.
        return SearchAllByPathPrefix(storageId, path, UserQueryFieldsToLoad)
            .Select(GetIndexFromDocument)
            .OfType<FolderIndex>();
    }

    /// <summary>
    /// It returns null when path or storage_id is missing. Other fields fall back to defaults:
    /// empty item id and web URL, scan time 0, and an empty ACL list. Guid.Parse throws if
    /// storage_id is not a valid Guid.
    /// </summary>
    protected override FolderIndex GetIndexFromDocument(Document document)
    {
        var path = document.GetField("path")?.GetStringValue();
        
        if (path == null)
        {
            return null;
        }
        
        var storageId = document.GetField("storage_id")?.GetStringValue();
        
        if (storageId == null)
        {
            return null;
        }

        var itemId = document.GetField("item_id_as_json")?.GetStringValue() ?? string.Empty;
        var webUrl = document.GetField("web_url")?.GetStringValue() ?? string.Empty;
        var accessControlList = document.GetField("accessible_for_users")?.GetStringValue();
        
        // The ACL is stored as one '|'-joined string. For example, "u1|u2" becomes ["u1", "u2"],
        // and a missing or empty value gives an empty list.
        List<string> acl = accessControlList is { Length: > 0 } ? accessControlList.Split('|').ToList() : [];
        var scanTime = document.GetField("scan_time")?.GetInt64Value() ?? 0;
        // The folder is read-only only when the stored int is exactly 1. A missing field counts as
        // false.
        var isReadOnly = document.GetField("read_only")?.GetInt32Value() == 1;
        var referenceNumber = document.GetField("reference_number")?.GetStringValue() ?? string.Empty;
        var folderName = PathHelper.GetFileName(path);
        // The stored item id is Base64-encoded before it is placed on the returned index.
        var itemIdEncoded = Base64Converter.Encode(itemId);

        var index = new FolderIndex(path, Guid.Parse(storageId), folderName, itemIdEncoded, webUrl,
            acl, isReadOnly, referenceNumber) { ScanTime = scanTime };

        return index;
    }
    
    /// <summary>
    /// Any one listed storage id satisfies this clause. An empty input gives a clause with no
    /// subclauses.
    /// </summary>
    private BooleanQuery CreateQueryStorages(IEnumerable<Guid> storagesIds)
    {
        var query = new BooleanQuery();

        foreach (var id in storagesIds)
        {
            query.Add(new TermQuery(new Term("storage_id", id.ToString())), Occur.SHOULD);
        }

        return query;
    }
}
