/*
 * Two scheduling calls; both return void, so callers cannot await completion.
 */
namespace ixvoTra.Sync.Application.Mail;

public interface IMailSaverService
{
    void ScheduleSaveEmailsAsync();

    void ScheduleSaveAttachmentsAsync();
}
