/*
 * Drives MailConnector end to end against a Python SMTP stub that writes each received message as
 * a file into a temporary mail folder. The tests then inspect those files and what the connector's
 * static callbacks collected. Each test starts one stub process, sets the callbacks it needs,
 * calls SendMail and checks its return value. Dispose kills the stub, deletes the temporary tree
 * and clears every callback, so no test leaks state into the next. The backup tests script the
 * password prompt through RequestBackupPassword and record each prompt's flag.
 */
using System;
using System.Collections.Generic;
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
/// App.config; the backup tests leave the configured server down. MailConnector's settings are
/// static, so these tests run one after another.
/// </summary>
public class MailConnectorTests : IDisposable
{
    /// <summary>
    /// Static, so every test instance uses one root for the whole run; Dispose deletes it after
    /// each test, so files written by one test are never seen by the next.
    /// </summary>
    private static readonly string folder = Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string mail = Path.Combine(folder, "mail");
    /// <summary>
    /// One entry per password prompt, holding the flag the connector passed: false on the first
    /// prompt and true when it asks again after a rejected password.
    /// </summary>
    private readonly List<bool> asked = new();
    private readonly List<string> errors = new();
    private Process stub;

    public MailConnectorTests()
    {
        // The saved backup password lives under LocalApplicationData, which Mono takes from here.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "data"));
        // Errors are collected in every test; the success and warning handlers are set only by the
        // tests that check them.
        MailConnector.SentError = errors.Add;
    }

    public void Dispose()
    {
        if (stub != null && !stub.HasExited)
        {
            stub.Kill();
            // Waiting for the exit frees the port before the next test starts its own stub on it.
            stub.WaitForExit();
        }

        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
        }

        // These handlers are static on MailConnector, so leaving them set would make later tests
        // call into this disposed instance's lists.
        MailConnector.SentSuccess = null;
        MailConnector.SentError = null;
        MailConnector.SentWarning = null;
        MailConnector.RequestBackupPassword = null;
    }

    private void StartStub(string port, string backupOptions = "")
    {
        // The stub gets the port, the folder to write messages into and any backup options; it
        // runs from the test output folder so that the relative stubs/ paths resolve.
        var start = new ProcessStartInfo("/usr/bin/python3", $"stubs/smtp_server.py {port} {mail} {backupOptions}")
        {
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        stub = Process.Start(start);
        // Blocks until the stub prints ready, so SendMail never races the server's startup; any
        // other first line fails the test.
        Assert.Equal("ready", stub.StandardOutput.ReadLine());
    }

    private void StartBackupStub(params string[] answers)
    {
        // Only this port gets a server, started with the password the tests treat as correct plus
        // a certificate and key, so a send reaches it only by failing over.
        StartStub("52587", "secret stubs/localhost.pem stubs/localhost.key");
        MailConnector.RequestBackupPassword = again =>
        {
            asked.Add(again);
            // Answers are handed out in prompt order; a prompt beyond the supplied answers would
            // index past the array.
            return answers[asked.Count - 1];
        };
    }

    /// <summary>
    /// Two visible recipients and a fixed hidden archive address, a Cyrillic subject and a
    /// three-byte attachment with a byte above 127, so headers, hidden recipients and binary
    /// encoding are all exercised.
    /// </summary>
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
        // Hidden recipients travel only in the envelope, after the visible ones, and no Bcc header
        // reaches the message text.
        Assert.Contains("X-Envelope-To: doctor@clinic.test, patient@mail.test, archive@lab.test\r\n", text);
        Assert.DoesNotContain("Bcc:", text, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("filename=result.pdf", text);
        Assert.Contains("\r\n" + Convert.ToBase64String(new byte[] { 1, 2, 250 }) + "\r\n", text);
        // The Q-encoded subject is decoded by hand: each =XX becomes that byte, every other
        // character becomes its own byte, and the bytes are then read as koi8-r.
        var subject = Regex.Match(text, @"Subject: =\?koi8-r\?Q\?(.*)\?=").Groups[1].Value;
        var bytes = Regex.Matches(subject, "=(..)|.").Cast<Match>()
            .Select(x => x.Groups[1].Success ? Convert.ToByte(x.Groups[1].Value, 16) : (byte)x.Value[0]);
        Assert.Equal("Анализ Петрова", Encoding.GetEncoding("koi8-r").GetString(bytes.ToArray()));
    }

    [Fact]
    public void SendMailReportsInvalidRecipient()
    {
        StartStub("52525");
        Assert.False(MailConnector.SendMail(Params("not an address")));

        // Exactly one error is reported, made of a fixed prefix followed by the reason, and no
        // message is written.
        Assert.StartsWith("Результаты анализов 'Анализ Петрова' не отправлены по следующей причине: ", Assert.Single(errors));
        Assert.Empty(Directory.GetFiles(mail));
    }

    [Fact]
    public void SendMailFailsOverToBackupAndKeepsItsPassword()
    {
        StartBackupStub("secret");

        Assert.True(MailConnector.SendMail(Params("doctor@clinic.test")));
        // The second send reuses the password saved by the first, so only one prompt is recorded.
        Assert.True(MailConnector.SendMail(Params("doctor@clinic.test")));

        Assert.Equal(new[] { false }, asked);
        Assert.Equal(2, Directory.GetFiles(mail).Length);
        var text = File.ReadAllText(Directory.GetFiles(mail)[0]);
        // Through the backup, the envelope sender changes to the backup account, while the
        // recipients still include the hidden archive.
        Assert.Contains("X-Envelope-From: backup@sender.example\r\nX-Envelope-To: doctor@clinic.test, archive@lab.test\r\n", text);
    }

    [Theory]
    [InlineData("secret", true)]
    [InlineData("wrong", false)]
    public void RejectedBackupPasswordIsAskedForOnce(string second, bool sent)
    {
        // The first answer is always rejected; the second prompt comes with the flag set to true,
        // and no third prompt follows even when the second answer fails too.
        StartBackupStub("wrong", second);

        Assert.Equal(sent, MailConnector.SendMail(Params("doctor@clinic.test")));

        Assert.Equal(new[] { false, true }, asked);
        Assert.Equal(sent ? 1 : 0, Directory.GetFiles(mail).Length);
        Assert.Equal(sent ? 0 : 1, errors.Count);
    }

    [Fact]
    public void BlankBackupPasswordCancelsSilently()
    {
        // A whitespace-only answer cancels the send: SendMail returns false and no error is
        // reported.
        StartBackupStub(" ");

        Assert.False(MailConnector.SendMail(Params("doctor@clinic.test")));

        Assert.Empty(errors);
        Assert.Empty(Directory.GetFiles(mail));
    }

    [Fact]
    public void WithoutPasswordRequestThereIsNoFailover()
    {
        StartBackupStub("secret");
        Assert.True(MailConnector.SendMail(Params("doctor@clinic.test")));
        MailConnector.RequestBackupPassword = null;

        // Even with the backup password saved, the mail is not sent through the backup.
        Assert.False(MailConnector.SendMail(Params("doctor@clinic.test")));

        // The refused send is reported as one error and leaves only the first send's message.
        Assert.Single(errors);
        Assert.Single(Directory.GetFiles(mail));
    }

    [Fact]
    public void UnsavedBackupPasswordOnlyWarns()
    {
        StartBackupStub("secret");
        // A folder where the password file belongs makes saving it fail.
        Directory.CreateDirectory(Path.Combine(folder, "data", "FenvaNor", "BackupSmtp", "password.dat"));
        var warnings = new List<string>();
        MailConnector.SentWarning = warnings.Add;

        Assert.True(MailConnector.SendMail(Params("doctor@clinic.test")));

        // Failing to save the password raises only a warning; the mail still goes out through the
        // backup.
        Assert.Single(warnings);
        Assert.Single(Directory.GetFiles(mail));
    }
}
