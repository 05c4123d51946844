using System;
using System.IO;
using System.Linq;
using Core.Connectors;
using Core.Connectors.Data;

namespace Example;

/// <summary>
/// Sends one result mail: Example.exe RECIPIENTS SUBJECT BODY [FILE...], with RECIPIENTS separated
/// by commas. Exits 0 when the mail is sent, 1 otherwise.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        MailConnector.SentSuccess = () => Console.WriteLine("Письмо отправлено.");
        MailConnector.SentError = Console.WriteLine;
        MailConnector.SentWarning = Console.WriteLine;
        MailConnector.RequestBackupPassword = again =>
        {
            // An empty line cancels the send.
            Console.Write(again ? "Пароль не подошёл. Пароль резервной почты: " : "Основной сервер недоступен. Пароль резервной почты: ");
            return Console.ReadLine();
        };

        var mailParams = new MailParams
        {
            Recipients = args[0].Split(','),
            HiddenRecipients = new string[0],
            Subject = args[1],
            Body = args[2],
            Attachments = args.Skip(3)
                .Select(x => new MailAttachment { Binary = File.ReadAllBytes(x), Name = Path.GetFileName(x), ContentType = "application/octet-stream" })
                .ToArray()
        };

        return MailConnector.SendMail(mailParams) ? 0 : 1;
    }
}
