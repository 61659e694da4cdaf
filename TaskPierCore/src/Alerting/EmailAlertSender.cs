using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using TaskPier.Core.Settings;
using TaskPier.Shared;

namespace TaskPier.Core.Alerting;

/// <summary>Sends alerts by email with MailKit, to the configured mail server.</summary>
public sealed class EmailAlertSender : IAlertSender
{
    private readonly SecretProtector _protector;

    public EmailAlertSender(SecretProtector protector) => _protector = protector;

    public AlertChannel Channel => AlertChannel.Email;

    public async Task SendAsync(AlertMessage message, AlertSettings settings, CancellationToken ct)
    {
        var email = settings.Email;
        var mail = new MimeMessage();
        mail.From.Add(MailboxAddress.Parse(email.From.Trim()));
        foreach (var to in email.To) mail.To.Add(MailboxAddress.Parse(to.Trim()));
        mail.Subject = message.Subject;
        mail.Body = new TextPart("plain") { Text = message.Text };

        // Timeout is in milliseconds, so a mail server that stops answering fails this send after
        // 30 seconds.
        using var smtp = new SmtpClient { Timeout = 30_000 };
        // Any security value other than None or SslOnConnect, including one added later, connects
        // with STARTTLS.
        var security = email.Security switch
        {
            EmailSecurity.None => SecureSocketOptions.None,
            EmailSecurity.SslOnConnect => SecureSocketOptions.SslOnConnect,
            _ => SecureSocketOptions.StartTls,
        };
        await smtp.ConnectAsync(email.Host.Trim(), email.Port, security, ct);
        // With no user name the client never signs in, and the saved password is not even read.
        if (!string.IsNullOrWhiteSpace(email.UserName))
        {
            // A password that cannot be read on this machine is refused here, not sent as blank.
            var password = _protector.Reveal(email.Password)
                ?? throw new AlertSendException(Channel, "the saved mail password cannot be read on this computer; enter it again.", false);
            await smtp.AuthenticateAsync(email.UserName.Trim(), password, ct);
        }
        await smtp.SendAsync(mail, ct);
        // Disconnect with true sends QUIT first. It runs only after the server has accepted the
        // message.
        await smtp.DisconnectAsync(true, ct);
    }

    /// <summary>Why the saved sign-in details cannot work, or null when they can.</summary>
    public static string? SignInRefusal(EmailChannelSettings email)
    {
        bool user = !string.IsNullOrWhiteSpace(email.UserName);
        // Only whether a protected value is saved is checked here. Whether it can be revealed on
        // this machine is found out at send time.
        bool password = !string.IsNullOrEmpty(email.Password?.Protected);
        if (user && !password)
            return $"The mail user name {email.UserName.Trim()} is set but no password is saved. Enter the password, or clear the user name to send without signing in.";
        if (!user && password)
            return "A mail password is saved but no user name is set. Enter the user name, or clear the password to send without signing in.";
        return null;
    }
}
