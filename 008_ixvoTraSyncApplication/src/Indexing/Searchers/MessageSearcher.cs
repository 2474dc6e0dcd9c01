/*
 * Answers message searches and lookups against a Lucene index. SearchByQuery builds one main query
 * from the storage scope, the optional criteria from CreateSearchQuery and an optional ACL clause.
 * It picks a sort and may add a sent_on range filter, then Search runs the query, maps each hit
 * through GetIndexFromDocument and rates it with BuildStarsByQuintiles. Most criteria match a
 * field in three variants: analyzed, whitespace-exact and ngram, weighted by the boost constants
 * so that a literal word outranks a stemmed one and a partial match ranks lowest. Every hit that
 * is read back loads only the stored fields in UserQueryFieldsToLoad.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ixvoTra.Sync.Application.Helpers;
using ixvoTra.Sync.Application.Indexing.Analyzers;
using ixvoTra.Sync.Application.Indexing.Directories;
using ixvoTra.Sync.Application.Indexing.FileParsers;
using ixvoTra.Sync.Application.Storages;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Domain.Indexing;
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Util;
using Microsoft.Extensions.Logging;
using MimeKit.Utils;
using Sort = Lucene.Net.Search.Sort;

namespace ixvoTra.Sync.Application.Indexing.Searchers;

/// <summary>
/// Calls GetSearcher, SearchTopDocs, CreateAclAccessQuery and the three-argument
/// SearchAllByPathPrefix without defining them. This class supplies the query building and the
/// mapping from stored documents to MessageIndex and response items.
/// </summary>
internal class MessageSearcher : SearcherBase<MessageIndex, MessageSearchResponseItem, MessageSearchQueryInput>, IMessageSearcher
{
    /// <summary>
    /// Its Analyzer parses the analyzed-field clauses of a request, both in CreateQueryFromArray
    /// and in the MultiFieldQueryParser of CreateTextQuery.
    /// </summary>
    private readonly ISearchAnalyzerContainer<MessageIndex> analyzerContainer;
    /// <summary>
    /// Lists the known storages. CreateMainQuery uses the list to scope a search when no storages
    /// were selected, and GetMessage uses it to resolve a storage's type.
    /// </summary>
    private readonly IStoragesService storagesService;
    /// <summary>
    /// GetMessage picks a parser by the message path to inline attachments into the HTML body.
    /// </summary>
    private readonly IFileParserFactory<MessageIndex> fileParserFactory;

    public MessageSearcher(
        ILogger<MessageSearcher> logger,
        IMessageIndexDirectoryContainer indexDirectoryContainer,
        ISearchAnalyzerContainer<MessageIndex> analyzerContainer,
        IStoragesService storagesService,
        IFileParserFactory<MessageIndex> fileParserFactory) : base(indexDirectoryContainer, logger)
    {
        this.analyzerContainer = analyzerContainer;
        this.storagesService = storagesService;
        this.fileParserFactory = fileParserFactory;
    }

    /// <summary>
    /// The three boosts only matter relative to each other: an exact whitespace hit (16) counts
    /// four times an analyzed hit (4) and 160 times an ngram hit (0.1).
    /// </summary>
    private const float ExactWordBoost = 16.0f;
    private const float AnalyzedWordBoost = 4.0f;
    private const float PartialWordBoost = 0.1f;

    public override async Task<SearchResponse<MessageSearchResponseItem>> SearchByQuery(MessageSearchQueryInput query, IReadOnlyList<string>? acl = null)
    {
        // The same analyzer is passed to every parser built for this request.
        var analyzer = analyzerContainer.Analyzer;
        // hasFilters decides both whether criteria are added to the main query and how MessageSort
        // orders the results.
        var hasFilters = query.HasFilters();

        // Only promote `sent_on` instead of relevance when the user is purely
        // browsing a storage/folder — i.e. location filters were supplied without any
        // free-text criteria. Once the user types something, relevance leads.
        var isBrowseQuery = query.HasLocationFilters() && !HasTextCriteria(query);
        var sort = MessageSort.CreateSort(query.SortField, query.SortOrder, hasFilters, isBrowseQuery);

        // Awaited because CreateMainQuery may have to fetch the storage list when the query names
        // no storage scopes.
        var luceneQuery = await CreateMainQuery(hasFilters, acl, query, analyzer);

        // Either bound may be null, which leaves that side open. Both bounds are inclusive.
        if (query.FromDate != null || query.ToDate != null)
        {
            // The bounds are converted to Ticks so they compare against the long values stored in
            // sent_on. For example, only FromDate set gives (from.Ticks, null), so every later
            // message passes.
            var filter = NumericRangeFilter.NewInt64Range(
                "sent_on",
                query.FromDate?.Ticks, query.ToDate?.Ticks,
                true, true);
            return Search(luceneQuery, query.TopCount, filter, sort, query.NextCursor);
        }

        return Search(luceneQuery, query.TopCount, sort: sort, nextCursor: query.NextCursor);
    }

    /// <summary>
    /// Both terms go through TermQuery, so storage id and path must equal the indexed values
    /// exactly, with no analysis or case folding.
    /// </summary>
    public override MessageIndex? SearchByStorageIdAndPath(Guid storageId, string path)
    {
        var boolQuery = new BooleanQuery
        {
            { new TermQuery(new Term("storage_id", storageId.ToString())), Occur.MUST },
            { new TermQuery(new Term("path", path)), Occur.MUST }
        };

        return SearchSingle(boolQuery);
    }

    /// <summary>
    /// Callers pass the item id Base64-encoded, as GetIndexFromDocument emits it. It is decoded
    /// back to the stored plain text before matching.
    /// </summary>
    public MessageIndex? SearchByStorageIdAndItemId(Guid storageId, string itemId)
    {
        var boolQuery = new BooleanQuery
        {
            { new TermQuery(new Term("storage_id", storageId.ToString())), Occur.MUST },
            { new TermQuery(new Term("item_id_as_json", Base64Converter.Decode(itemId))), Occur.MUST }
        };

        return SearchSingle(boolQuery);
    }

    /// <summary>
    /// Only the single highest-scoring hit is fetched, so if several entries share the key just one
    /// is returned. The result is also null when the hit exists but GetIndexFromDocument rejects
    /// it.
    /// </summary>
    private MessageIndex? SearchSingle(Query query)
    {
        var indexSearcher = GetSearcher();
        var topDoc = indexSearcher.Search(query, 1).ScoreDocs.FirstOrDefault();
        if (topDoc == null)
        {
            return null;
        }
        // Loading only the listed stored fields keeps the fetch small. Any field
        // GetIndexFromDocument needs must be in that set.
        var document = indexSearcher.Doc(topDoc.Doc, UserQueryFieldsToLoad);
        return GetIndexFromDocument(document);
    }

    public override IEnumerable<MessageIndex> SearchAllByPathPrefix(Guid storageId, string path)
    {
        // OfType<MessageIndex>() drops the nulls returned for documents missing a required field,
        // so the result contains only complete entries.
        return SearchAllByPathPrefix(storageId, path, UserQueryFieldsToLoad)
            .Select(GetIndexFromDocument)
            .OfType<MessageIndex>();
    }

    /// <summary>
    /// Rebuilds a MessageIndex from stored fields. path, storage_id, body, html_body, subject,
    /// sender, sent_on, recipients, attachments and created_at are required, and a missing one
    /// returns null so callers skip the document. The remaining fields are optional and get
    /// defaults.
    /// </summary>
    protected override MessageIndex? GetIndexFromDocument(Document document)
    {
        var path = document.GetField("path")?.GetStringValue();
        if (path == null) return null;

        var storageId = document.GetField("storage_id")?.GetStringValue();
        if (storageId == null)
            return null;

        var body = document.GetField("body")?.GetStringValue();
        if (body == null) return null;

        var htmlBody = document.GetField("html_body")?.GetStringValue();
        if (htmlBody == null) return null;

        var subject = document.GetField("subject")?.GetStringValue();
        if (subject == null) return null;

        var senderEmail = document.GetField("sender")?.GetStringValue();
        if (senderEmail == null) return null;

        var senderName = document.GetField("sender_name")?.GetStringValue();

        var sentOn = document.GetField("sent_on")?.GetInt64Value();
        if (sentOn == null) return null;

        var recipients = document.GetField("recipients")?.GetStringValue();
        if (recipients == null) return null;

        var recipientsNames = document.GetField("recipients_names")?.GetStringValue();

        var attachments = document.GetField("attachments")?.GetStringValue();
        if (attachments == null) return null;

        var attachmentsCount = document.GetField("attachments_count")?.GetInt32Value();
        var createdAt = document.GetField("created_at")?.GetInt64Value();
        if (createdAt == null) return null;

        // A missing item id becomes an empty string, which is still Base64-encoded below.
        var itemIdPlainText = document.GetField("item_id_as_json")?.GetStringValue() ?? string.Empty;

        var accessibleForUsers = document.GetField("accessible_for_users")?.GetStringValue();
        // The ACL is stored as one '|'-joined string, so "u1|u2" becomes ["u1", "u2"]. A missing
        // or empty field gives an empty list.
        var acl = accessibleForUsers is { Length: > 0 }
            ? accessibleForUsers.Split('|').ToList()
            : [];

        // Re-encodes to the form SearchByStorageIdAndItemId expects, so ids from results can be
        // fed straight back into lookups.
        var itemId = Base64Converter.Encode(itemIdPlainText);

        // Entries without a stored message id get a synthetic one of the form "path:itemId".
        var messageId = document.GetField("message_id")?.GetStringValue()
                        ?? $"{path}:{itemId}";
        var conversationId = document.GetField("conversation_id")?.GetStringValue();

        // Guid.Parse throws on a storage_id that is not a GUID. ScanTime is fixed to 0 here rather
        // than read. List fields are stored ", "-joined with empty pieces dropped, so "a.pdf,
        // b.png" yields two attachments. When attachments_count is absent, that same non-empty
        // count (2) is used.
        return new MessageIndex(path, Guid.Parse(storageId), itemId, acl)
        {
            MessageId = messageId,
            ScanTime = 0,
            MessageBody = body,
            MessageHtmlBody = htmlBody,
            MessageSender = senderEmail,
            MessageSenderName = senderName ?? string.Empty,
            MessageSubject = subject,
            MessageSentOn = sentOn.Value,
            MessageCreatedAt = createdAt.Value,
            MessageAttachments = attachments.Split(", ").Where(x => !string.IsNullOrEmpty(x)).ToList(),
            MessageAttachmentsCount = attachmentsCount ?? Enumerable.Count(attachments.Split(", "), x => !string.IsNullOrEmpty(x)),
            MessageRecipients = recipients.Split(", ").Where(x => !string.IsNullOrEmpty(x)).ToList(),
            MessageRecipientsNames = recipientsNames?.Split(", ").Where(x => !string.IsNullOrEmpty(x)).ToList() ?? [],
            ToRecipients = ReadRecipientList(document, "to_recipients"),
            CcRecipients = ReadRecipientList(document, "cc_recipients"),
            BccRecipients = ReadRecipientList(document, "bcc_recipients"),
            ConversationId = conversationId,
            // A partial scan writes the read entry back, so what the writer took from these is
            // read back too.
            MessageConversationId = conversationId ?? string.Empty,
            InReplyToIds = document.GetValues("in_reply_to_id").ToList(),
            ReferenceIds = document.GetValues("reference_id").ToList()
        };
    }

    /// <summary>
    /// Returns null when the field is absent, which Search later turns into an empty list for Cc
    /// and Bcc. Malformed JSON makes JsonSerializer throw.
    /// </summary>
    private static List<EmailAddress>? ReadRecipientList(Document document, string fieldName)
    {
        var raw = document.GetField(fieldName)?.GetStringValue();
        return raw == null ? null : JsonSerializer.Deserialize<List<EmailAddress>>(raw);
    }

    /// <summary>
    /// An unknown storage id yields an empty MessageDto instead of an error, as do all failures in
    /// the private overload.
    /// </summary>
    public async Task<MessageDto> GetMessage(Guid storageId, string path, string? integrationToken = null)
    {
        var storages = await storagesService.GetStorages();
        var storage = storages?.FirstOrDefault(x => x.Id == storageId);
        if (storage == null)
        {
            return new MessageDto();
        }

        BooleanQuery boolQuery;
        // File-system messages are looked up by path alone, without the storage_id clause used for
        // other storage types.
        if (storage.Type == Shared.Storages.StorageType.FileSystem)
        {
            boolQuery = new BooleanQuery
            {
                { new TermQuery(new Term("path", path)), Occur.MUST },
            };
        }
        else
        {
            boolQuery = new BooleanQuery
            {
                { new TermQuery(new Term("storage_id", storageId.ToString())), Occur.MUST },
                { new TermQuery(new Term("path", path)), Occur.MUST }
            };
        }

        // The storage is passed on because its type decides how attachments are embedded.
        return await GetMessage(boolQuery, storage, path, integrationToken);
    }

    /// <summary>
    /// Finds the folder of a related message. Every clause is SHOULD, so a match on any one id is
    /// enough, and a document matching several of them tends to score higher.
    /// </summary>
    public string? SearchFolderByMessage(string? conversationId, string? inReplyTo, string? references)
    {
        var query = new BooleanQuery();

        if (!string.IsNullOrWhiteSpace(conversationId))
            query.Add(new TermQuery(new Term("conversation_id", conversationId)), Occur.SHOULD);

        if (!string.IsNullOrWhiteSpace(inReplyTo))
        {
            // MimeUtils.ParseMessageId reduces the header value to the bare id form used for the
            // message_id terms.
            var inReplyToId = MimeUtils.ParseMessageId(inReplyTo);
            query.Add(new TermQuery(new Term("message_id", inReplyToId)), Occur.SHOULD);
        }

        if (!string.IsNullOrWhiteSpace(references))
        {
            // References can hold many ids; each non-empty one adds its own alternative clause.
            foreach (var refId in MimeUtils.EnumerateReferences(references))
            {
                if (!string.IsNullOrEmpty(refId))
                    query.Add(new TermQuery(new Term("message_id", refId)), Occur.SHOULD);
            }
        }

        // With no usable id there is nothing to match, so the method returns null without
        // searching.
        if (query.Clauses.Count == 0)
            return null;

        var searcher = GetSearcher();
        // Only the first, best-scoring hit is used. Its parent_folder is the answer.
        var topDoc = SearchTopDocs(searcher, query, int.MaxValue).ScoreDocs.FirstOrDefault();
        if (topDoc == null) return null;

        // Only parent_folder is loaded, since it is the single value returned.
        var document = searcher.Doc(topDoc.Doc, new HashSet<string> { "parent_folder" });
        return document.GetField("parent_folder").GetStringValue();
    }

    /// <summary>
    /// Any exception during lookup, parsing or embedding collapses to an empty MessageDto.
    /// </summary>
    private async Task<MessageDto> GetMessage(BooleanQuery query, StorageDto storage, string path, string? integrationToken = null)
    {
        try
        {
            var indexSearcher = GetSearcher();
            var topDoc = indexSearcher.Search(query,1).ScoreDocs.FirstOrDefault();
            if (topDoc == null)
            {
                return new MessageDto();
            }

            var document = indexSearcher.Doc(topDoc.Doc, UserQueryFieldsToLoad);

            var htmlBody = document.GetField("html_body").GetStringValue();
            // An empty or whitespace HTML body falls back to the plain-text body, returned without
            // attachment embedding.
            if (htmlBody == null || string.IsNullOrWhiteSpace(htmlBody))
            {
                var fallbackHtmlBody =  document.GetField("body").GetStringValue();
                return new MessageDto(fallbackHtmlBody);
            }

            var fileParser = fileParserFactory.GetParser(path);
            string htmlBodyWithEmbeddedAttachments;
            // Non-file-system storages need the storage record and the optional integration token
            // to fetch attachments; file-system messages are resolved from the path alone.
            if (storage.Type != Shared.Storages.StorageType.FileSystem)
            {
                htmlBodyWithEmbeddedAttachments = await fileParser.GetHtmlBodyWithEmbeddedAttachments(storage, path, htmlBody, integrationToken);
            }
            else
            {
                htmlBodyWithEmbeddedAttachments =
                    await fileParser.GetHtmlBodyWithEmbeddedAttachments(path, htmlBody);
            }

            return new MessageDto(htmlBodyWithEmbeddedAttachments);
        }
        catch
        {
            return new MessageDto();
        }
    }

    /// <summary>
    /// Runs the query with optional filter, sort and cursor, then maps each hit to a response item.
    /// NextCursor comes from the paged search so the caller can request the next window.
    /// </summary>
    private SearchResponse<MessageSearchResponseItem> Search(
        Query query,
        int topCount,
        Filter? filter = null,
        Sort? sort = null,
        string? nextCursor = null)
    {
        var indexSearcher = GetSearcher();

        var hits = SearchTopDocs(indexSearcher, query, topCount, filter, sort, nextCursor);

        var response = new SearchResponse<MessageSearchResponseItem>
        {
            NextCursor = hits.NextCursor
        };

        // Stars are computed over every returned hit, including any that are skipped below. This
        // keeps stars[i] aligned with ScoreDocs[i].
        var stars = BuildStarsByQuintiles(hits.Docs);

        for (var i = 0; i < hits.ScoreDocs.Length; i++)
        {
            var scoreDoc = hits.ScoreDocs[i];
            var document = indexSearcher.Doc(scoreDoc.Doc, UserQueryFieldsToLoad);
            var index = GetIndexFromDocument(document);
            // Documents missing required fields are left out of the response, so Items can be
            // shorter than the hit count.
            if (index == null)
                continue;

            var sender = new EmailAddress(index.MessageSender, index.MessageSenderName);
            var recipients = PrepareRecipients(index);
            var sentOn = DateTime.FromBinary(index.MessageSentOn);
            var star = stars[i];
            // ToRecipients passes through as stored, possibly null, while Cc and Bcc default to
            // empty lists.
            var item = new MessageSearchResponseItem(
                index.StorageId,
                index.Path,
                index.MessageId,
                index.MessageSubject,
                sender,
                sentOn,
                recipients,
                index.MessageAttachments,
                index.MessageAttachmentsCount,
                index.ItemId,
                star,
                index.Acl)
            {
                ConversationId = index.ConversationId,
                ToRecipients = index.ToRecipients,
                CcRecipients = index.CcRecipients ?? [],
                BccRecipients = index.BccRecipients ?? []
            };

            response.Items.Add(item);
        }

        return response;
    }

    /// <summary>
    /// Assigns a 1-5 star score per doc (index-aligned with <paramref name="hits"/>.ScoreDocs) by
    /// where the doc's score falls relative to the other docs <em>in this response window</em>.
    /// Bucket boundaries are the 40/65/85/95 score-percentiles of the returned hits.
    /// </summary>
    private static int[] BuildStarsByQuintiles(TopDocs hits)
    {
        var scored = hits.ScoreDocs;
        // An empty window gives an empty array; the caller's loop then has no hits to index into
        // it.
        if (scored == null || scored.Length == 0)
            return [];

        var sorted = scored.Select(d => d.Score).OrderBy(x => x).ToArray();

        // Linear interpolation between neighbouring sorted scores. With scores [1, 2, 3, 4, 5], r
        // = 0.40 gives idx 1.6 and 2 + 0.6 × 1 = 2.6.
        float Quantile(float[] sorted, float r)
        {
            if (sorted.Length == 1) return sorted[0];
            var idx = (sorted.Length - 1) * r;
            var lower = (int)idx;
            var frac = idx - lower;
            if (lower + 1 >= sorted.Length) return sorted[lower];
            return sorted[lower] + (sorted[lower + 1] - sorted[lower]) * frac;
        }

        // Percentile boundaries are derived from the returned hits themselves,
        // not from any global score distribution.
        var p40 = Quantile(sorted, 0.40f);
        // For [1, 2, 3, 4, 5] the bounds are p40 = 2.6, p65 = 3.6, p85 = 4.4 and p95 = 4.8, so the
        // scores get stars 1, 1, 2, 3 and 5.
        var p65 = Quantile(sorted, 0.65f);
        var p85 = Quantile(sorted, 0.85f);
        var p95 = Quantile(sorted, 0.95f);

        var stars = new int[scored.Length];
        for (var i = 0; i < scored.Length; i++)
        {
            var score = scored[i].Score;
            // When all scores are equal every bound equals that score, and every hit, including a
            // lone hit, gets 5 stars.
            stars[i] = score >= p95 ? 5
                     : score >= p85 ? 4
                     : score >= p65 ? 3
                     : score >= p40 ? 2
                     : 1;
        }
        return stars;
    }

    /// <summary>
    /// Each criterion that is present becomes a MUST clause. Sender and recipients clauses accept a
    /// match on either the address field or the name field.
    /// </summary>
    private static BooleanQuery CreateSearchQuery(MessageSearchQueryInput input, Analyzer analyzer)
    {
        var queries = new BooleanQuery();
        if (!input.HasFilters()) return queries;

        // Every present criterion is required; each one is an OR over the
        // analyzed, whitespace and ngram variants of its fields.
        if (!string.IsNullOrWhiteSpace(input.Text))
            queries.Add(CreateTextQuery(input, analyzer), Occur.MUST);

        // The folder path is matched by prefix, so messages in subfolders match as well.
        if (!string.IsNullOrWhiteSpace(input.Path))
            queries.Add(CreatePathQuery(input.Path), Occur.MUST);

        if (input.Content.Length != 0)
            queries.Add(CreateWeightedFieldQuery("body", "body_ngram", "body_whitespace",
                input.Content, analyzer), Occur.MUST);

        if (input.Sender.Length != 0)
        {
            var senderClause = new BooleanQuery();
            senderClause.Add(CreateWeightedFieldQuery("sender", "sender_ngram", "sender_whitespace",
                input.Sender, analyzer), Occur.SHOULD);
            senderClause.Add(CreateWeightedFieldQuery("sender_name", "sender_name_ngram", "sender_name_whitespace",
                input.Sender, analyzer), Occur.SHOULD);
            queries.Add(senderClause, Occur.MUST);
        }

        if (input.Subject.Length != 0)
        {
            var subjectClause = new BooleanQuery();
            subjectClause.Add(CreateWeightedFieldQuery("subject", "subject_ngram", "subject_whitespace",
                input.Subject, analyzer), Occur.SHOULD);
            queries.Add(subjectClause, Occur.MUST);
        }

        if (input.Recipients.Length != 0)
        {
            var recipientsClause = new BooleanQuery();
            recipientsClause.Add(CreateWeightedFieldQuery("recipients", "recipients_ngram", "recipients_whitespace",
                input.Recipients, analyzer), Occur.SHOULD);
            recipientsClause.Add(CreateWeightedFieldQuery("recipients_names", "recipients_names_ngram", "recipients_names_whitespace",
                input.Recipients, analyzer), Occur.SHOULD);
            queries.Add(recipientsClause, Occur.MUST);
        }

        if (input.Attachments.Length != 0)
        {
            var attachmentsClause = new BooleanQuery();
            attachmentsClause.Add(CreateWeightedFieldQuery("attachments", "attachments_ngram", "attachments_whitespace",
                input.Attachments, analyzer), Occur.SHOULD);
            queries.Add(attachmentsClause, Occur.MUST);
        }

        // Inclusive lower bound of 1 and no upper bound: only messages with at least one
        // attachment match.
        if (input.OnlyWithAttachments)
            queries.Add(NumericRangeQuery.NewInt32Range("attachments_count", 1, null, true, false), Occur.MUST);

        // The ids are compared exactly against the message's own id, its In-Reply-To ids and its
        // References ids. The result covers the listed messages and those replying to or
        // referencing them.
        if (input.RelatedMessageIds.Length != 0)
        {
            var relatedClause = new BooleanQuery();
            relatedClause.Add(CreateTermsQueryFromArray("message_id", input.RelatedMessageIds), Occur.SHOULD);
            relatedClause.Add(CreateTermsQueryFromArray("in_reply_to_id", input.RelatedMessageIds), Occur.SHOULD);
            relatedClause.Add(CreateTermsQueryFromArray("reference_id", input.RelatedMessageIds), Occur.SHOULD);
            queries.Add(relatedClause, Occur.MUST);
        }

        return queries;
    }

    /// <summary>
    /// "Inbox/Sub/" becomes "inbox/sub", giving the prefixes "inbox\sub\", "inbox/sub\" and
    /// "inbox/sub/". The trailing separator keeps "inbox\subfolder\" from matching.
    /// </summary>
    private static Query CreatePathQuery(string path)
    {
        // `parent_folder` is matched as a lowercased prefix ending in a backslash, so the path is
        // normalized the same way. A '/'-rooted (file-system) path keeps its own separators in
        // the index, with the backslash only at the end.
        var trimmedPath = path.ToLowerInvariant().TrimEnd('\\', '/');
        var normalizedPath = trimmedPath.Replace("/", "\\") + "\\";
        return new BooleanQuery
        {
            { new PrefixQuery(new Term("parent_folder", normalizedPath)), Occur.SHOULD },
            { new PrefixQuery(new Term("parent_folder", trimmedPath + "\\")), Occur.SHOULD },
            { new PrefixQuery(new Term("parent_folder", trimmedPath + "/")), Occur.SHOULD }
        };
    }

    /// <summary>
    /// One SHOULD term per storage. An empty id list gives an empty BooleanQuery, and as a MUST
    /// clause that matches nothing, so the search returns no hits.
    /// </summary>
    private static BooleanQuery CreateQueryStorages(IEnumerable<Guid> storagesIds)
    {
        var storagesIdQuery = new BooleanQuery();

        foreach (var storageId in storagesIds)
        {
            storagesIdQuery.Add(new TermQuery(new Term("storage_id", storageId.ToString())), Occur.SHOULD);
        }

        return storagesIdQuery;
    }

    /// <summary>
    /// Each input item is escaped, so query syntax in user text is taken literally. Every item is a
    /// MUST clause, so all items must match.
    /// </summary>
    private static BooleanQuery CreateQueryFromArray(string fieldName, string[] input, Analyzer analyzer)
    {
        var query = new BooleanQuery();

        // DefaultOperator AND so each query token must co-occur in the same document,
        // instead of a single rare token being enough for a match.
        var queryParser = new QueryParser(LuceneVersion.LUCENE_48, fieldName, analyzer)
        {
            DefaultOperator = Operator.AND,
        };

        foreach (var item in input)
        {
            // With AND as the default operator, "quarterly report" requires both analyzed tokens
            // in the field.
            query.Add(queryParser.Parse(QueryParser.Escape(item)), Occur.MUST);
        }

        return query;
    }

    /// <summary>
    /// Combines three alternatives over one logical field. Since all three are SHOULD, at least one
    /// must match, and the boosts set how much each contributes.
    /// </summary>
    private static BooleanQuery CreateWeightedFieldQuery(
        string englishField,
        string ngramField,
        string whitespaceField,
        string[] input,
        Analyzer analyzer)
    {
        var weighted = new BooleanQuery();

        var analyzedQuery = CreateQueryFromArray(englishField, input, analyzer);
        analyzedQuery.Boost = AnalyzedWordBoost;
        weighted.Add(analyzedQuery, Occur.SHOULD);

        // Each whole item, lowercased, is a single term here and is not split into words.
        var exactWhitespaceQuery = CreateQueryFromArray(whitespaceField, input);
        exactWhitespaceQuery.Boost = ExactWordBoost;
        weighted.Add(exactWhitespaceQuery, Occur.SHOULD);

        var partialNgramQuery = CreateQueryFromArray(ngramField, input);
        partialNgramQuery.Boost = PartialWordBoost;
        weighted.Add(partialNgramQuery, Occur.SHOULD);

        return weighted;
    }

    /// <summary>
    /// Exact-match (no tokenization) term query. Used for reference-style
    /// searches where the user pastes a full value like a Message-ID.
    /// </summary>
    private static BooleanQuery CreateTermsQueryFromArray(string fieldName, string[] input)
    {
        var query = new BooleanQuery();

        // Blank entries are skipped. Values are not lowercased, so an id must match the stored
        // text exactly, including case.
        foreach (var item in input.Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            query.Add(new TermQuery(new Term(fieldName, item)), Occur.SHOULD);
        }

        return query;
    }

    /// <summary>
    /// Exact-match (no tokenization) lowercased term query. Used for the
    /// whitespace and ngram mirror fields, whose index terms are already normalized.
    /// </summary>
    private static BooleanQuery CreateQueryFromArray(string fieldName, string[] input)
    {
        var query = new BooleanQuery();

        foreach (var item in input)
        {
            // Lowercasing here mirrors the lowercased terms in the whitespace and ngram fields;
            // items are not trimmed.
            query.Add(new TermQuery(new Term(fieldName, item.ToLowerInvariant())), Occur.MUST);
        }

        return query;
    }

    /// <summary>
    /// Defines which stored fields are read for each hit. A field that GetIndexFromDocument treats
    /// as required but that is left out here would read as absent, and every hit would be dropped.
    /// </summary>
    private static readonly HashSet<string> UserQueryFieldsToLoad = new()
    {
        "path",
        "storage_id",
        "scan_time",
        "item_id_as_json",
        "accessible_for_users",
        "body",
        "html_body",
        "subject",
        "sent_on",
        "sender",
        "sender_name",
        "recipients",
        "recipients_names",
        "to_recipients",
        "cc_recipients",
        "bcc_recipients",
        "attachments",
        "attachments_count",
        "created_at",
        "message_id",
        "conversation_id",
        "in_reply_to_id",
        "reference_id",
    };

    /// <summary>
    /// Each searchable field paired with its two Lucene-side mirrors used by
    /// `CreateWeightedFieldQuery`.
    /// </summary>
    private static readonly (string Analyzed, string Ngram, string Whitespace)[] SearchableFields =
    {
        ("subject", "subject_ngram", "subject_whitespace"),
        ("sender", "sender_ngram", "sender_whitespace"),
        ("sender_name", "sender_name_ngram", "sender_name_whitespace"),
        ("recipients", "recipients_ngram", "recipients_whitespace"),
        ("recipients_names", "recipients_names_ngram", "recipients_names_whitespace"),
        ("body", "body_ngram", "body_whitespace"),
        ("attachments", "attachments_ngram", "attachments_whitespace"),
    };

    /// <summary>
    /// Splits the free text into tokens and matches each one against all seven searchable fields. A
    /// token can match exactly (whitespace field), partially (ngram field) or through the analyzer
    /// across every analyzed field. For "Invoice march", each token becomes one such clause, and
    /// the token clauses are joined with the occurrence chosen by WideNarrow.
    /// </summary>
    private static BooleanQuery CreateTextQuery(MessageSearchQueryInput input, Analyzer analyzer)
    {
        var mixedQuery = new BooleanQuery();
        var queryParser = new MultiFieldQueryParser(LuceneVersion.LUCENE_48, SearchableFields.Select(field => field.Analyzed).ToArray(), analyzer);

        // Default OR: a document matches if ANY token matches.
        // Strong exact-field hits stack high via per-term boosts; weaker partial
        // hits still surface below. `WideNarrow=true` requires ALL tokens to match.
        var wordOccur = input.WideNarrow ? Occur.MUST : Occur.SHOULD;

        // Splits on spaces only, so tabs or other whitespace stay inside a token.
        var perToken = (input.Text ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);

        foreach (var token in perToken)
        {
            var escaped = QueryParser.Escape(token);
            // The whitespace and ngram terms use the lowercased raw token, while the analyzer sees
            // the escaped original.
            var lower = token.ToLowerInvariant();

            var weightedQuery = new BooleanQuery();
            foreach (var (analyzedField, ngramField, whitespaceField) in SearchableFields)
            {
                weightedQuery.Add(new TermQuery(new Term(whitespaceField, lower)) { Boost = ExactWordBoost }, Occur.SHOULD);
                weightedQuery.Add(new TermQuery(new Term(ngramField, lower)) { Boost = PartialWordBoost }, Occur.SHOULD);
            }

            var analyzedQuery = queryParser.Parse(escaped);
            // The analyzed clause is added only when the parser returns a non-empty BooleanQuery,
            // such as when the token is not removed entirely by analysis.
            if (analyzedQuery is BooleanQuery bq && bq.Clauses.Count > 0)
            {
                analyzedQuery.Boost = AnalyzedWordBoost;
                weightedQuery.Add(analyzedQuery, Occur.SHOULD);
            }
            // If analysis yields nothing, the doc can still match via exact/partial terms.
            mixedQuery.Add(weightedQuery, wordOccur);
        }

        return mixedQuery;
    }

    /// <summary>
    /// Path, OnlyWithAttachments and RelatedMessageIds are not counted, so queries with only those
    /// criteria can still be treated as browsing.
    /// </summary>
    private static bool HasTextCriteria(MessageSearchQueryInput input)
        => !string.IsNullOrWhiteSpace(input.Text) ||
           input.Content.Length != 0 || input.Sender.Length != 0 ||
           input.Subject.Length != 0 || input.Recipients.Length != 0 ||
           input.Attachments.Length != 0;

    /// <summary>
    /// Assembles the required parts in order: storage scope, then the optional criteria, then the
    /// optional ACL clause.
    /// </summary>
    private async Task<Query> CreateMainQuery(
        bool hasFilters,
        IReadOnlyList<string>? acl,
        MessageSearchQueryInput input,
        Analyzer analyzer)
    {
        var mainQuery = new BooleanQuery();

        // Scope to the storages selected in this query, or to all known storages
        // when none were selected; the ACL below narrows the result further.
        if (input.StorageSearchScopes.Count != 0)
            mainQuery.Add(CreateQueryStorages(input.StorageSearchScopes.Select(x => x.StorageId)), Occur.MUST);
        else
        {
            var storages = await this.storagesService.GetStorages();
            mainQuery.Add(CreateQueryStorages(storages?.Select(x => x.Id) ?? Enumerable.Empty<Guid>()), Occur.MUST);
        }

        if (hasFilters)
            mainQuery.Add(CreateSearchQuery(input, analyzer), Occur.MUST);

        // A null ACL means no access restriction. Any non-null list, even an empty one, adds the
        // access clause built with the selected storage scopes.
        if (acl == null) return mainQuery;

        var accessQuery = CreateAclAccessQuery(acl, input.StorageSearchScopes);
        mainQuery.Add(accessQuery, Occur.MUST);
        return mainQuery;
    }

    /// <summary>
    /// Pairs recipients and names by position. When there are fewer names than addresses, the
    /// remaining recipients keep a null name.
    /// </summary>
    private static List<EmailAddress> PrepareRecipients(MessageIndex index)
    {
        var result = new List<EmailAddress>();

        for (var i = 0; i < index.MessageRecipients.Count; i++)
        {
            var item = new EmailAddress(index.MessageRecipients[i], null);

            if (i >= 0 && i < index.MessageRecipientsNames.Count)
            {
                item.UserName = index.MessageRecipientsNames[i];
            }

            result.Add(item);
        }

        return result;
    }
}
