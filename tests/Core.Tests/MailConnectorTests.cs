using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Core.Connectors;
using Core.Connectors.Data;
using Xunit;

namespace Core.Tests;

/// <summary>
/// Sends through the stub SMTP server of stubs/, started here on the ports of this assembly's
/// App.config. MailConnector's settings are static, so these tests run one after another.
/// </summary>
public class MailConnectorTests : IDisposable
{
    private static readonly string folder = Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string mail = Path.Combine(folder, "mail");
    private Process stub;

    public void Dispose()
    {
        if (stub != null && !stub.HasExited)
        {
            stub.Kill();
            stub.WaitForExit();
        }

        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
        }

        MailConnector.SentSuccess = null;
        MailConnector.SentError = null;
        MailConnector.SentWarning = null;
        MailConnector.RequestBackupPassword = null;
    }

    private void StartStub(string port)
    {
        var start = new ProcessStartInfo("/usr/bin/python3", $"stubs/smtp_server.py {port} {mail}")
        {
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        stub = Process.Start(start);
        Assert.Equal("ready", stub.StandardOutput.ReadLine());
    }

    private static MailParams Params(params string[] recipients)
    {
        return new MailParams
        {
            Recipients = recipients,
            HiddenRecipients = new[] { "archive@lab.test" },
            Subject = "Анализ Петрова",
            Body = "<p>Результаты готовы</p>",
            Attachments = new[] { new MailAttachment { Binary = new byte[] { 1, 2, 250 }, Name = "result.pdf", ContentType = "application/pdf" } }
        };
    }

    [Fact]
    public void SendMailDeliversThroughConfiguredServer()
    {
        StartStub("52525");
        var successes = 0;
        MailConnector.SentSuccess = () => successes++;

        Assert.True(MailConnector.SendMail(Params("doctor@clinic.test", "patient@mail.test")));

        Assert.Equal(1, successes);
        var text = File.ReadAllText(Assert.Single(Directory.GetFiles(mail)));
        Assert.Contains("X-Envelope-From: results@lab.test\r\n", text);
        Assert.Contains("X-Envelope-To: doctor@clinic.test, patient@mail.test, archive@lab.test\r\n", text);
        Assert.DoesNotContain("Bcc:", text, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("filename=result.pdf", text);
        Assert.Contains("\r\n" + Convert.ToBase64String(new byte[] { 1, 2, 250 }) + "\r\n", text);
        var subject = Regex.Match(text, @"Subject: =\?koi8-r\?Q\?(.*)\?=").Groups[1].Value;
        var bytes = Regex.Matches(subject, "=(..)|.").Cast<Match>()
            .Select(x => x.Groups[1].Success ? Convert.ToByte(x.Groups[1].Value, 16) : (byte)x.Value[0]);
        Assert.Equal("Анализ Петрова", Encoding.GetEncoding("koi8-r").GetString(bytes.ToArray()));
    }

    [Fact]
    public void SendMailReportsInvalidRecipient()
    {
        StartStub("52525");
        var errors = new System.Collections.Generic.List<string>();
        MailConnector.SentError = errors.Add;

        Assert.False(MailConnector.SendMail(Params("not an address")));

        Assert.StartsWith("Результаты анализов 'Анализ Петрова' не отправлены по следующей причине: ", Assert.Single(errors));
        Assert.Empty(Directory.GetFiles(mail));
    }
}
