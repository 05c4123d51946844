/*
 * Sends a mail through the SMTP server configured for SmtpClient. When the primary server is down
 * or refuses service, it resends the mail through a backup server, using a password kept in
 * BackupSmtpPasswordStore or asked from the user. Callers get only a bool from SendMail, and
 * errors, success and warnings are reported through the static callback properties. Failover works
 * only when RequestBackupPassword is set. In that case a probe of the primary server runs before
 * sending, and an unreachable or unready server becomes an exception that CanUseBackup accepts.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Threading;
using NLog;
using Core.Connectors.Data;

namespace Core.Connectors;

public static class MailConnector
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    public const string BackupUserName = "backup@sender.example";

    /// <summary>
    /// Runs send and turns its outcome into true or false. OperationCanceledException, raised when
    /// the user gives no backup password, returns false with no logging and no SentError call. Any
    /// other exception is reported through SentError and logged.
    /// </summary>
    private static bool SendMail(MailParams mailParams, Action send)
    {
        try
        {
            send();
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            if (SentError != null)
            {
                Notify(() => SentError(CreateMessage(mailParams.Subject, ex)));
            }

            logger.Error(ex);
            return false;
        }

        Notify(SentSuccess);
        return true;
    }

    /// <summary>
    /// Runs a callback and only logs what it throws, so a failing handler cannot change whether a
    /// send counts as successful.
    /// </summary>
    private static void Notify(Action notification)
    {
        if (notification == null)
        {
            return;
        }

        try
        {
            notification();
        }
        catch (Exception ex)
        {
            logger.WarnException("Mail notification failed.", ex);
        }
    }

    private static void SendWithFailover(MailParams mailParams)
    {
        try
        {
            // The parameterless SmtpClient takes its host, port and credentials from the
            // application's mail settings.
            using (var primary = new SmtpClient())
            {
                // The probe is run only when a backup can be used; without RequestBackupPassword,
                // errors go straight to the caller.
                if (RequestBackupPassword != null)
                {
                    CheckAvailability(primary);
                }

                Send(primary, mailParams);
            }
        }
        catch (SmtpException ex) when (CanUseBackup(ex) && RequestBackupPassword != null)
        {
            // This runs only for errors that CanUseBackup accepts; any other SmtpException, or any
            // error when no password callback is set, propagates to SendMail.
            logger.Warn("Primary SMTP unavailable; sending through backup SMTP.");
            SendBackup(mailParams);
        }
    }

    /// <summary>
    /// Marks failures found by the probe; because it derives from SmtpException, the failover
    /// filter in SendWithFailover can catch it.
    /// </summary>
    private sealed class PrimaryUnavailableException : SmtpException
    {
        public PrimaryUnavailableException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Connects with a 5 second limit, reads the first four bytes of the server's greeting,
    /// requires them to start with reply code 220, and then sends QUIT. A timeout, an early close
    /// or a non-220 reply raises IOException, and connection or name errors raise SocketException;
    /// both are rethrown as PrimaryUnavailableException.
    /// </summary>
    private static void CheckAvailability(SmtpClient client)
    {
        try
        {
            using (var tcp = new TcpClient())
            {
                var connect = tcp.BeginConnect(client.Host, client.Port, null, null);
                using (var waitHandle = connect.AsyncWaitHandle)
                {
                    if (!waitHandle.WaitOne(5000))
                    {
                        throw new IOException("Primary SMTP connection timed out.");
                    }

                    tcp.EndConnect(connect);
                }

                // These limits stop ReadByte from blocking forever on a server that connects but
                // never greets; a read timeout raises IOException.
                tcp.ReceiveTimeout = 5000;
                tcp.SendTimeout = 5000;

                using (var stream = tcp.GetStream())
                {
                    var greeting = new byte[4];
                    for (var i = 0; i < greeting.Length; i++)
                    {
                        var value = stream.ReadByte();
                        if (value < 0)
                        {
                            throw new IOException("Primary SMTP closed before greeting.");
                        }

                        greeting[i] = (byte)value;
                    }

                    if (System.Text.Encoding.ASCII.GetString(greeting, 0, 3) != "220")
                    {
                        throw new IOException("Primary SMTP is not ready to accept mail.");
                    }

                    var quit = System.Text.Encoding.ASCII.GetBytes("QUIT\r\n");
                    stream.Write(quit, 0, quit.Length);
                }
            }
        }
        catch (SocketException ex)
        {
            throw new PrimaryUnavailableException("Primary SMTP is unreachable.", ex);
        }
        catch (IOException ex)
        {
            throw new PrimaryUnavailableException("Primary SMTP is not responding.", ex);
        }
    }

    /// <summary>
    /// Decides whether an error from the primary server allows the backup to be used. Recipient
    /// rejections never do, while codes 421, 450, 451 and 452 always do. Otherwise the first
    /// SocketException in the inner chain decides, and only refused connections, unresolved hosts,
    /// and unreachable networks or hosts qualify. For example, a 550 status with no socket error
    /// returns false.
    /// </summary>
    private static bool CanUseBackup(SmtpException ex)
    {
        if (ex is PrimaryUnavailableException)
        {
            return true;
        }

        if (ex is SmtpFailedRecipientException)
        {
            return false;
        }

        if (ex.StatusCode == SmtpStatusCode.ServiceNotAvailable ||
            ex.StatusCode == SmtpStatusCode.MailboxBusy ||
            ex.StatusCode == SmtpStatusCode.LocalErrorInProcessing ||
            ex.StatusCode == SmtpStatusCode.InsufficientStorage)
        {
            return true;
        }

        for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
        {
            if (inner is SocketException socket)
            {
                return socket.SocketErrorCode == SocketError.ConnectionRefused ||
                       socket.SocketErrorCode == SocketError.HostNotFound ||
                       socket.SocketErrorCode == SocketError.NoData ||
                       socket.SocketErrorCode == SocketError.NetworkUnreachable ||
                       socket.SocketErrorCode == SocketError.HostUnreachable;
            }
        }

        return false;
    }

    public static Action<string> SentError { get; set; }
    public static Action SentSuccess { get; set; }
    /// <summary>
    /// Asked for the backup password. Its argument is true when an earlier password was rejected,
    /// and a null or blank answer cancels the backup send.
    /// </summary>
    public static Func<bool, string> RequestBackupPassword { get; set; }
    public static Action<string> SentWarning { get; set; }

    public static bool SendMail(MailParams mailParams)
    {
        return SendMail(mailParams, () => SendWithFailover(mailParams));
    }

    private static void Send(SmtpClient client, MailParams mailParams)
    {
        // 15 seconds, given in milliseconds.
        client.Timeout = 15000;
        // The credential's user name becomes the From address, so the client's credentials must
        // implement ICredentialsByHost.
        var credentials = ((ICredentialsByHost)client.Credentials).GetCredential(client.Host, client.Port, "Basic");
        using (var message = mailParams.ToMailMessage(credentials.UserName))
        {
            client.Send(message);
        }
    }

    private static void SendBackup(MailParams mailParams)
    {
        SendBackup(mailParams, new BackupSmtpPasswordStore(), RequestBackupPassword, SendBackupMessage);
    }

    private static void SendBackupMessage(MailParams mailParams, string password)
    {
        // The appSettings BackupSmtpHost and BackupSmtpPort name the backup server, smtp.mail.ru
        // and 587 when absent.
        var host = ConfigurationManager.AppSettings["BackupSmtpHost"] ?? "smtp.mail.ru";
        // A non-numeric port setting throws FormatException, which SendMail reports like any other
        // send failure.
        var port = int.Parse(ConfigurationManager.AppSettings["BackupSmtpPort"] ?? "587");
        using (var client = new SmtpClient(host, port))
        {
            // The backup server is reached with STARTTLS, always as BackupUserName.
            client.EnableSsl = true;
            client.UseDefaultCredentials = false;
            client.Credentials = new NetworkCredential(BackupUserName, password);
            Send(client, mailParams);
        }
    }

    /// <summary>
    /// Tries the saved password first and then asks the user, making at most two sends. For
    /// example, with a stale saved password the first send fails authentication, the file is
    /// cleared, and the second attempt calls requestPassword(true); if that send also fails
    /// authentication, the exception is rethrown. Errors other than authentication failures
    /// propagate at once without touching the store. A password is saved only after a successful
    /// send.
    /// </summary>
    private static void SendBackup(
        MailParams mailParams,
        BackupSmtpPasswordStore store,
        Func<bool, string> requestPassword,
        Action<MailParams, string> send)
    {
        string password = null;
        try
        {
            password = store.Load();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.Cryptography.CryptographicException)
        {
            // A file that cannot be read is treated like a missing one, so the user is asked for
            // the password instead.
            logger.Warn("Could not read saved backup SMTP password; requesting it again.");
        }

        for (var attempt = 0; attempt < 2; attempt++)
        {
            if (string.IsNullOrWhiteSpace(password))
            {
                password = requestPassword(attempt > 0);
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                // SendMail catches this and returns false without reporting an error.
                throw new OperationCanceledException("Отправка через резервную почту отменена пользователем.");
            }

            try
            {
                send(mailParams, password);
            }
            catch (SmtpException ex) when (IsAuthenticationFailure(ex))
            {
                try
                {
                    // Clearing the rejected password keeps it from being tried again on a later
                    // send.
                    store.Clear();
                }
                catch (Exception innerError) when (innerError is IOException || innerError is UnauthorizedAccessException)
                {
                    logger.Warn("Could not remove rejected backup SMTP password.");
                }

                password = null;
                if (attempt == 1)
                {
                    throw;
                }

                continue;
            }

            // A failed save does not undo the send: it only warns, and the user will be asked for
            // the password on the next backup send.
            try
            {
                store.Save(password);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.Cryptography.CryptographicException)
            {
                logger.Warn("Backup mail sent, but its password could not be saved.");
                if (SentWarning != null)
                {
                    Notify(() => SentWarning("Письмо отправлено, но пароль резервной почты не удалось сохранить. При следующей отправке его потребуется ввести повторно."));
                }
            }

            return;
        }
    }

    /// <summary>
    /// Treats reply 535, which SMTP uses for rejected credentials, or MustIssueStartTlsFirst, or an
    /// InvalidCredentialException anywhere in the inner chain as a password problem. Recipient
    /// failures are excluded first: they derive from SmtpException but say nothing about the
    /// password.
    /// </summary>
    private static bool IsAuthenticationFailure(SmtpException error)
    {
        if (error is SmtpFailedRecipientException)
        {
            return false;
        }

        for (Exception current = error; current != null; current = current.InnerException)
        {
            if (current is SmtpException smtp &&
                (smtp.StatusCode == (SmtpStatusCode)535 || smtp.StatusCode == SmtpStatusCode.MustIssueStartTlsFirst))
            {
                return true;
            }

            if (current is System.Security.Authentication.InvalidCredentialException)
            {
                return true;
            }
        }

        return false;
    }

    private static string CreateMessage(string subject, Exception ex)
    {
        return $"Результаты анализов '{subject}' не отправлены по следующей причине: {ex.Message}";
    }
}
