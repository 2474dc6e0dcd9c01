/*
 * Builds an HTML header block and inserts it at the top of an email body taken from an Outlook
 * .msg or a MIME message. The block has an optional blank input area, logo and bold subject title,
 * each followed by an optional divider, then From, Sent, To, Cc and Subject lines. Both public
 * methods follow the same path: extract a SignatureBody, render the block with BuildSignature,
 * then splice it into the body with WrapFinalContent. When a message has both bodies, the HTML one
 * is used.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ixvoTra.Sync.Application.HttpClients.Models.Graph;
using ixvoTra.Sync.Application.Helpers;
using ixvoTra.Sync.Application.Properties;
using MimeKit;
using MimeKit.Text;
using MsgReader.Outlook;

namespace ixvoTra.Sync.Application.Signatures;

internal partial class SignatureService : ISignatureService
{
    public string WrapSignatureToBodyMsg(Storage.Message msg, List<ToRecipientDto> toRecipients, SignatureBuilderOptions options)
    {
        var signatureBody = CreateSignatureBodyMsg(msg, toRecipients);
        var signature = BuildSignature(signatureBody, options);

        return WrapFinalContent(
            signatureBody.Content,
            signatureBody.TextFormat,
            signature);
    }
    
    public string WrapSignatureToBodyEml(MimeMessage mimeMessage, List<ToRecipientDto> toRecipients, SignatureBuilderOptions options)
    {
        var signatureBody = CreateSignatureBodyMime(mimeMessage, toRecipients);
        var signature = BuildSignature(signatureBody, options);

        return WrapFinalContent(
            signatureBody.Content,
            signatureBody.TextFormat,
            signature);
    }

    /// <summary>
    /// Picks where the block goes. Empty content gives the block alone in a minimal document. Plain
    /// text is converted to HTML and placed after the block. HTML with a body tag gets the block
    /// right after that tag. HTML without a body tag is wrapped, or given a body after
    /// "&lt;html&gt;".
    /// </summary>
    private string WrapFinalContent(string? content, TextFormat textFormat, string signature)
    {
        if (string.IsNullOrEmpty(content))
        {
            return $"<html><body>{signature}</body></html>";
        }

        if (textFormat == TextFormat.Text)
        {
            var bodyHtml = HtmlHelper.TextToHtml(content);
            return $"<html><body>{signature}{bodyHtml}</body></html>";
        }

        var match = BodyTagRegex().Match(content);

        if (match.Success)
        {
            // The count of 1 limits insertion to the first opening body tag, so "<body
            // class='x'>…" becomes "<body class='x'>" + signature + "…".
            return BodyTagRegex().Replace(content,
                m => $"{m.Value}{signature}",
                1);
        }

        // This check is exact and case-sensitive, so "<HTML>" or "<html lang='en'>" content takes
        // the wrapping branch.
        if (!content.Contains("<html>"))
        {
            return $"<html><body>{signature}{content}</body></html>";
        }

        // Replace affects every exact "<html>" occurrence, inserting a body that holds only the
        // block in front of the existing content.
        return content.Replace("<html>", $"<html><body>{signature}</body>");
    }

    private SignatureBody CreateSignatureBodyMsg(Storage.Message msg, List<ToRecipientDto> toRecipients)
    {
        var body = new SignatureBody
        {
            ToRecipients = toRecipients,
        };

        if (!string.IsNullOrWhiteSpace(msg.BodyText))
        {
            body.Content = msg.BodyText;
            body.TextFormat = TextFormat.Text;
        }

        // Checked after the text body on purpose, so a non-blank HTML body overwrites the text
        // body and its format.
        if (!string.IsNullOrWhiteSpace(msg.BodyHtml))
        {
            body.Content = msg.BodyHtml;
            body.TextFormat = TextFormat.Html;
        }

        body.From = new EmailAddressDto(msg.Sender.DisplayName, msg.Sender.Email);

        // The "f" format gives a long date with short time; a null SentOn stays null and
        // BuildSignature then leaves out the Sent line.
        body.SentOn = msg.SentOn?.ToString("f", new CultureInfo("en-EN"));

        body.Subject = msg.Subject;

        return body;
    }
    
    private SignatureBody CreateSignatureBodyMime(MimeMessage mimeMessage, List<ToRecipientDto> toRecipients)
    {
        var body = new SignatureBody
        {
            ToRecipients = toRecipients,
        };

        var textBody = mimeMessage.GetTextBody(TextFormat.Text);
        var htmlBody = mimeMessage.GetTextBody(TextFormat.Html);
        
        if (!string.IsNullOrWhiteSpace(textBody))
        {
            body.Content = textBody;
            body.TextFormat = TextFormat.Text;
        }

        if (!string.IsNullOrWhiteSpace(htmlBody))
        {
            body.Content = htmlBody;
            body.TextFormat = TextFormat.Html;
        }

        // A missing From mailbox yields empty strings, not null, so the From line is still
        // rendered, with empty values.
        var senderName = mimeMessage.From.Mailboxes.FirstOrDefault()?.Name ?? string.Empty;
        var senderAdress = mimeMessage.From.Mailboxes.FirstOrDefault()?.Address ?? string.Empty;
        body.From = new EmailAddressDto(senderName, senderAdress);

        // The MIME date is shown in local time, as the .msg path shows SentOn.
        body.SentOn = mimeMessage.Date.LocalDateTime.ToString("f", new CultureInfo("en-EN"));
        body.Subject = mimeMessage.Subject;

        return body;
    }
    
    /// <summary>
    /// The subject appears either as the bold title at the top (InsertSubjectTitle) or as the last
    /// header line, never both. The subject, Cc and names go through encoding, but SentOn is
    /// inserted as is.
    /// </summary>
    private string BuildSignature(SignatureBody signatureBody, SignatureBuilderOptions options)
    {
        var divider = string.Empty;
        if (options.InsertDividingLine)
        {
            // When InsertDividingLine is false, divider stays empty, so every optional block below
            // renders without a rule.
            divider = "<hr style='display: inline-block; width: 98%;'>";
        }

        var insertedContentBeforeDivider = string.Empty;
        if (options.InsertInput)
        {
            insertedContentBeforeDivider = $"""
                                            <div style='direction: ltr; font-family: Aptos, Aptos_EmbeddedFont, Aptos_MSFontService, Calibri, Helvetica, sans-serif; font-size: 12pt; color: rgb(0, 0, 0);'>
                                                <br>
                                            </div>
                                            <div style='direction: ltr; font-family: Aptos, Aptos_EmbeddedFont, Aptos_MSFontService, Calibri, Helvetica, sans-serif; font-size: 12pt; color: rgb(0, 0, 0);'>
                                                <br>
                                            </div>
                                            {divider}
                                            """;
        }

        var insertedLogoBeforeDivider = string.Empty;
        if (options.InsertLogo)
        {
            insertedLogoBeforeDivider = $"""
                                         <img style='margin: 10px 0 10px 0;' width="80" alt="" src="{Resources.LogoDataImage}">
                                         {divider}
                                         """;
        }

        var insertedSubjectTitle = string.Empty;
        if (options.InsertSubjectTitle)
        {
            var subjectTitle = signatureBody.Subject;
            // Null or empty subjects show "(No subject)" in the title, whereas the Subject line
            // would show nothing.
            if (string.IsNullOrEmpty(subjectTitle))
            {
                subjectTitle = "(No subject)";
            }

            insertedSubjectTitle = $"""
                                    <div style='margin-bottom: 4px; font-family: Calibri, sans-serif; font-size: 12pt; color: rgb(0, 0, 0);'>
                                        <b>{System.Web.HttpUtility.HtmlEncode(subjectTitle)}</b>&nbsp;
                                    </div>
                                    {divider}
                                    """;
        }

        var fromBlock = string.Empty;
        if (signatureBody.From is not null)
        {
            fromBlock =
                $"<b>From:</b>&nbsp;{HtmlHelper.FormatEmail(signatureBody.From.Name, signatureBody.From.Address)}" +
                $"<br>";
        }

        var sendBlock = string.Empty;
        if (signatureBody.SentOn is not null)
        {
            sendBlock = $"<b>Sent:</b>&nbsp;{signatureBody.SentOn}" +
                        $"<br>";
        }
        

        // The To line is always emitted; with an empty recipient list it reads just "To:".
        var joinRecipientNames = string.Join(", ",
            signatureBody.ToRecipients.Select(x => 
                HtmlHelper.FormatEmail(x.EmailAddress.Name, x.EmailAddress.Address)));
        var toRecipientBlock = $"<b>To:</b>&nbsp;{joinRecipientNames}" +
                               $"<br>";

        var ccRecipientBlock = string.Empty;
        // The Cc line comes only from a header named X-Cc, matched case-insensitively; the first
        // such header wins.
        var ccHeader = signatureBody.Headers.FirstOrDefault(x => x.Name.Equals("X-Cc", StringComparison.OrdinalIgnoreCase));
        if (ccHeader is not null)
        {
            ccRecipientBlock = $"<b>Cc:</b>&nbsp;{System.Web.HttpUtility.HtmlEncode(ccHeader.Value)}" +
                 $"<br>";
        }

        var subjectBlock = string.Empty;
        if (!options.InsertSubjectTitle)
        {
            subjectBlock = $"<b>Subject:</b>&nbsp;{System.Web.HttpUtility.HtmlEncode(signatureBody.Subject)}";
        }

        var result = $"""
                      {insertedContentBeforeDivider}
                      {insertedLogoBeforeDivider}
                      {insertedSubjectTitle}
                      <div dir='ltr' id='divRplyFwdMsg'>
                          <span style='font-family: Calibri, sans-serif; font-size: 11pt; color: rgb(0, 0, 0);'>
                              {fromBlock}
                              {sendBlock}
                              {toRecipientBlock}
                              {ccRecipientBlock}
                              {subjectBlock}
                          </span>
                      </div>
                      <br>
                      """;
                      
        return result;
    }

    /// <summary>
    /// Matches an opening body tag with any attributes, ignoring case. The \b stops matches such as
    /// "&lt;bodyx&gt;".
    /// </summary>
    [GeneratedRegex(@"<body\b[^>]*>", RegexOptions.IgnoreCase, "en-EN")]
    private static partial Regex BodyTagRegex();
}
