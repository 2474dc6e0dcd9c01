/*
 * Carries the subject, body, format, sender, send time and recipients taken from a message, which
 * SignatureService uses to build and insert its header block.
 */
using ixvoTra.Sync.Application.HttpClients.Models.Graph;
using MimeKit.Text;

namespace ixvoTra.Sync.Application.Signatures;

public class SignatureBody
{
    public string? Subject { get; set; }
    
    public string? Content { get; set; }
    
    public TextFormat TextFormat { get; set; } = TextFormat.Text;

    public string? SentOn { get; set; }

    public EmailAddressDto? From { get; set; }

    public List<ToRecipientDto> ToRecipients { get; set; } = [];

    public List<InternetMessageHeadersDto> Headers { get; set; } = [];
}
