/*
 * Builds a body string that includes a signature, with one method per message format. One method
 * takes a MsgReader Outlook Message (.msg) and the other a MimeKit MimeMessage (.eml). Both take
 * the recipients and signature options.
 */
using MimeKit;
using static MsgReader.Outlook.Storage;

using ixvoTra.Sync.Application.HttpClients.Models.Graph;

namespace ixvoTra.Sync.Application.Signatures;

public interface ISignatureService
{
    string WrapSignatureToBodyMsg(Message msg, List<ToRecipientDto> toRecipients, SignatureBuilderOptions options);

    string WrapSignatureToBodyEml(MimeMessage mimeMessage, List<ToRecipientDto> toRecipients, SignatureBuilderOptions options);
}
