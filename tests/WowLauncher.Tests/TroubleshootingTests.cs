/*
 * Drives the troubleshooting part of the options page that the OptionsPage helper creates: sending
 * a problem report, writing a support package, opening the log folder and copying the start
 * report. Backend is the HTTP handler under HttpProblemReportSender. It checks that each request
 * goes to the reports path under the given base, keeps each parsed JSON body, and answers with the
 * status and text it was given. The helper also records the home folder, the folders opened and
 * the clipboard text the page produces.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json.Nodes;
using WowLauncher.Models;
using WowLauncher.Services;
using WowLauncher.Startup;
using WowLauncher.ViewModels;
using Xunit;

namespace WowLauncher.Tests;

[Collection("Loc")]
public sealed class TroubleshootingTests : IDisposable
{
    private readonly OptionsPage _page = new();

    public void Dispose() => _page.Dispose();

    /// <summary>The backend's /reports: records what came, answers as told.</summary>
    private sealed class Backend(HttpStatusCode status, string answer) : HttpMessageHandler
    {
        public readonly List<JsonNode> Received = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The sender joins "reports" onto the base the delegate returns, which ends in a
            // slash.
            Assert.Equal("http://127.0.0.1:1/reports", request.RequestUri!.ToString());
            Received.Add(JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct))!);
            return new HttpResponseMessage(status) { Content = new StringContent(answer) };
        }
    }

    private (Backend, ProblemReportViewModel) OpenReport(HttpStatusCode status, string answer)
    {
        var backend = new Backend(status, answer);
        var page = _page.Create(new LauncherConfig { LastAccountName = "Hildegard" }, null,
            new HttpProblemReportSender(new HttpClient(backend), () => "http://127.0.0.1:1/"));
        page.ReportProblemCommand.Execute(null);
        return (backend, _page.Report!);
    }

    [Fact]
    public async Task Report_SendsTheScrubbedMessage_AndShowsTheTicket()
    {
        var (backend, report) = OpenReport(HttpStatusCode.OK, """{"ticketId":"R-20250602-1A2B3C"}""");
        // The message holds the home folder, the configured last account name and an IP address;
        // the sent copy replaces them with ~, <account> and <ip>.
        report.Message = $"Crash in {_page.Home}/Games for Hildegard from 192.168.1.20";
        report.Email = "h@example.org";

        await report.SendCommand.ExecuteAsync(null);

        Assert.True(report.IsSent);
        Assert.Equal("R-20250602-1A2B3C", report.TicketId);
        var sent = Assert.Single(backend.Received);
        Assert.Equal("Crash in ~/Games for <account> from <ip>", (string?)sent["message"]);
        Assert.Equal("h@example.org", (string?)sent["email"]);
        // The body that is sent is exactly the preview shown before sending.
        Assert.Equal(report.BodyPreview, (string?)sent["body"]);
    }

    [Fact]
    public async Task Report_AnEmptyMessageIsRefusedBeforeSending()
    {
        var (backend, report) = OpenReport(HttpStatusCode.OK, """{"ticketId":"R-1"}""");
        report.Message = "  ";

        // A message of only whitespace is refused before any request is made, so Received stays
        // empty.
        await report.SendCommand.ExecuteAsync(null);

        Assert.Empty(backend.Received);
        Assert.Equal("Please describe the problem first.", report.ErrorMessage);
    }

    [Fact]
    public async Task Report_AFailedSendSaysSo()
    {
        var (_, report) = OpenReport(HttpStatusCode.BadRequest, """{"error":"The message is empty."}""");
        report.Message = "It broke";

        await report.SendCommand.ExecuteAsync(null);

        Assert.False(report.IsSent);
        // A 400 answer keeps IsSent false and shows the backend's error after the launcher's
        // prefix.
        Assert.Equal("The report could not be sent: The message is empty.", report.ErrorMessage);
    }

    [Fact]
    public void SupportPackage_HoldsLogsAndConfig_WithoutTheHomePathOrUserName()
    {
        Directory.CreateDirectory(_page.Paths.LogDir);
        File.WriteAllText(Path.Combine(_page.Paths.LogDir, "launcher.log"), $"Opened {_page.Home}/Games as {Environment.UserName}\n");
        new ConfigService(_page.Paths).Save(new LauncherConfig { WowExecutablePath = _page.Home + "/wow/Wow.exe" });
        var page = _page.Create(new LauncherConfig());

        page.CreateSupportPackageCommand.Execute(null);

        // Exactly one zip is written into the home folder, and its path is shown in the status.
        var zip = Assert.Single(Directory.GetFiles(_page.Home, "*.zip"));
        Assert.Contains(zip, page.TroubleshootingStatus);
        using var archive = ZipFile.OpenRead(zip);
        Assert.Equal(new[] { "launcher_config.json", "logs/launcher.log", "start-report.txt" }, archive.Entries.Select(e => e.FullName).Order());
        foreach (var entry in archive.Entries)
        {
            var text = new StreamReader(entry.Open()).ReadToEnd();
            Assert.DoesNotContain(_page.Home, text);
            // The "<user>" placeholder is removed first, so a user name that is part of that word,
            // such as user, does not fail the check.
            Assert.DoesNotContain(Environment.UserName, text.Replace("<user>", ""));
        }
    }

    [Fact]
    public void OpenLogFolder_OpensTheLogFolder()
    {
        _page.Create(new LauncherConfig()).OpenLogFolderCommand.Execute(null);

        Assert.Equal(new[] { _page.Paths.LogDir }, _page.Opened);
    }

    [Fact]
    public async Task StartReport_ListsTheSteps_AndCopyPutsItOnTheClipboard()
    {
        var page = _page.Create(new LauncherConfig(), startReport: [
            new InitStepReport("folders", InitStepState.Done, "Preparing folders…", "/cfg"),
            new InitStepReport("config", InitStepState.Failed, "Reading settings…", "timed out")]);

        await page.CopyStartReportCommand.ExecuteAsync(null);

        // State names are padded to the width of Failed, so Done is followed by three spaces;
        // lines are joined with a bare newline.
        Assert.Equal("Done   folders: /cfg\nFailed config: timed out", _page.Clipboard);
        Assert.Equal("Copied to the clipboard.", page.StartReportCopyStatus);
    }
}
