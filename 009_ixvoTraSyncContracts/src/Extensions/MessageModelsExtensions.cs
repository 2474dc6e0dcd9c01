/*
 * Converts message search traffic between domain and protobuf forms: the query, the result list
 * with its items, and a single message body. Result lists map item by item through the per-item
 * converters. Sender and recipients travel as small mail messages that hold an address and a user
 * name. Several query and item fields are not carried, so they are fixed on the way in or dropped
 * on the way out.
 */
using ixvoTra.Sync.Domain.Indexing;

namespace ixvoTra.Sync.Contracts.Extensions;

public static class MessageModelsExtensions
{
    public static MessageSearchQueryInput ToDomain(this MessageSearchQueryRequestProto self)
    {
        // FromDate, ToDate, Path and OnlyWithAttachments get fixed defaults instead of being read.
        // Each storage id string becomes a scope that holds only that Guid, and a malformed id
        // makes Guid.Parse throw.
        return new MessageSearchQueryInput
        {
            Attachments = self.Attachments.ToArray(),
            Content = self.Content.ToArray(),
            FromDate = null,
            OnlyWithAttachments = false,
            Path = null,
            Recipients = self.Recipients.ToArray(),
            Sender = self.Sender.ToArray(),
            StorageSearchScopes = self.StorageIdList.Select(storageId => new StorageSearchScopeInput
            {
                StorageId = Guid.Parse(storageId)
            }).ToList(),
            Subject = self.Subject.ToArray(),
            Text = self.Text,
            ToDate = null,
            WideNarrow = self.WideNarrow
        };
    }
    
    public static MessageSearchQueryRequestProto ToProto(this MessageSearchQueryInput self)
    {
        var proto = new MessageSearchQueryRequestProto();
        proto.Attachments.AddRange(self.Attachments.ToArray());
        proto.Content.AddRange(self.Content.ToArray());
        proto.Recipients.AddRange(self.Recipients.ToArray());
        proto.Sender.AddRange(self.Sender.ToArray());
        proto.StorageIdList.AddRange(self.StorageSearchScopes.Select(s => s.StorageId.ToString()));
        proto.Subject.AddRange(self.Subject.ToArray());
        proto.Text = self.Text;
        proto.WideNarrow = self.WideNarrow;
        return proto;
    }

    public static SearchResponse<MessageSearchResponseItem> ToDomain(this MessageSearchResponseProto self)
    {
        return new SearchResponse<MessageSearchResponseItem>
        {
            Items = self.Items.Select(i => i.ToDomain()).ToList()
        };
    }
    
    public static MessageSearchResponseItem ToDomain(this MessageSearchResponseItemProto self)
    {
        // Recipients and sender are rebuilt with Value as the address and with UserName. The
        // SentOn ticks pass through DateTime.FromBinary, so the time comes back with Kind
        // Unspecified.
        var recipientList = self.Recipients.Select(x => 
            new EmailAddress(x.Value, x.UserName)).ToList();
        
        return new MessageSearchResponseItem(
            Guid.Parse(self.StorageId),
            self.Path,
            self.MessageId,
            self.MessageSubject,
            new EmailAddress(self.Sender.Value, self.Sender.UserName),
            DateTime.FromBinary(self.SentOn),
            recipientList,
            self.Attachments.ToList(),
            self.AttachmentsCount,
            self.ItemId,
            self.Score,
            self.Acl
        );
    }
    
    public static MessageSearchResponseProto ToMessageProto(this SearchResponse<MessageSearchResponseItem> self)
    {
        var proto = new MessageSearchResponseProto();
        proto.Items.AddRange(self.Items.Select(i => i.ToMessageProto()));
        
        return proto;
    }
    
    public static MessageSearchResponseItemProto ToMessageProto(this MessageSearchResponseItem self)
    {
        // A null user name is sent as an empty string because protobuf string fields cannot hold
        // null, while the email Value is copied as it is.
        var m  = new MessageSearchResponseItemProto
        {
            Recipients = 
            {
                self.Recipients.Select(x => new MessageMailProto
                {
                    UserName = x.UserName ?? string.Empty,
                    Value = x.Email,
                })
            }
        };
        m.Attachments.AddRange(self.Attachments);
        m.AttachmentsCount = self.AttachmentsCount;
        m.CreatedAt = 0;
        m.MessageId = self.MessageId;
        m.MessageSubject = self.MessageSubject;
        m.Path = self.Path;
        m.Sender = new MessageMailProto
        {
            UserName = self.Sender.UserName ?? string.Empty,
            Value = self.Sender.Email,
        };
        m.SentOn = self.SentOn.Ticks;
        m.StorageId = self.StorageId.ToString();
        m.ItemId = self.ItemId;
        m.Score = self.Score;
        m.Acl.AddRange(self.Acl);
        return m;
    }
    
    public static GetMessageResponseProto ToProto(this MessageDto self)
    {
        return new GetMessageResponseProto
        {
            Body = self.Body ?? string.Empty,
        };
    }
    
    public static MessageDto ToDomain(this GetMessageResponseProto self)
    {
        return new MessageDto(self.Body);
    }
}
