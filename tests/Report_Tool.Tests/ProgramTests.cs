/*
 * Drives the built Report_Tool.exe end to end against the fixture's local game server. Each test
 * writes, or leaves out, info.json and settings.json in a fresh folder and pipes in the answers a
 * user would type. It then checks the printed text against the program's resource strings, and the
 * JSON and spreadsheet files under reports against the server's own Data. Parallel test runs are
 * switched off for the whole assembly, so ParsingTests' swap of Console.Out and these program runs
 * never overlap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Report_Tool.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Report_Tool.Tests
{
    /// <summary>
    /// Starts Report_Tool.exe in a new folder and answers its prompts, as its users do.
    /// </summary>
    public class ProgramTests : IClassFixture<GameServerFixture>
    {
        /// <summary>
        /// xUnit starts one server per test class and disposes it after the class's last test;
        /// these tests only read its URL and Data.
        /// </summary>
        private readonly GameServerFixture _fixture;

        public ProgramTests(GameServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Writes both files the program loads on start, so it asks none of its first-start
        /// questions. concurrentTasks and delay go into MaximumConcurrentTasks and
        /// RandomDelayUpperBound, while TaskTimeout stays 10. Values are interpolated as they are,
        /// so url and password must hold no double quote or backslash for the JSON to stay valid.
        /// </summary>
        private static string NewAccountFolder(string url, string password, int concurrentTasks, int delay = 0)
        {
            string folder = GameServerFixture.NewFolder();
            File.WriteAllText(Path.Combine(folder, "info.json"), $"{{\"ServerURL\": \"{url}\", \"UserName\": \"Aldric\", \"Password\": \"{password}\"}}");
            File.WriteAllText(Path.Combine(folder, "settings.json"), $"{{\"Language\": \"English\", \"MaximumConcurrentTasks\": {concurrentTasks}, \"TaskTimeout\": 10, \"RandomDelayUpperBound\": {delay}}}");
            return folder;
        }

        private static T ReadJson<T>(string folder, string file)
        {
            // Reads the files with the program's own s_jsonOptions, the same options it uses for
            // the files it writes.
            return JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(folder, file)), Program.s_jsonOptions);
        }

        [Fact]
        public void FirstStartRefusesBadAnswersSavesAccountAndSettingsAndEndsOn7()
        {
            string folder = GameServerFixture.NewFolder();
            // Only the second URL, the fourth and fifth answers, and 2, 10 and 3 end up stored. Of
            // the earlier answers, two are refused with the format error and a timeout of 4 is
            // refused with the timeout error.
            string output = GameServerFixture.RunProgram(folder, "http://127.0.0.1:8080\nhttps://ts5.x3.europe.travian.com\nAl\nAldric\nsecret\n2\n4\n10\n3\n1\n7\n");

            Assert.Contains(Resources.ExampleURL, output);
            // Splitting on the message gives one more piece than it has occurrences, so Length - 1
            // counts them; exactly two are required.
            Assert.Equal(2, output.Split(new[] { Resources.ErrorFormat }, StringSplitOptions.None).Length - 1);
            Assert.Contains(Resources.ErrorTimeout, output);
            // Ending on the operations menu shows that 7 closed the program with nothing printed
            // after the menu.
            Assert.EndsWith(Resources.operations, output);
            var account = ReadJson<TrProfileArgs>(folder, "info.json");
            Assert.Equal(("https://ts5.x3.europe.travian.com", "Aldric", "secret"), (account.ServerURL, account.UserName, account.Password));
            var setting = ReadJson<ToolSetting>(folder, "settings.json");
            Assert.Equal((2, 10, 3, UILanguage.English), (setting.MaximumConcurrentTasks, setting.TaskTimeout, setting.RandomDelayUpperBound, setting.Language));
        }

        [Fact]
        public void SecondStartLoadsBothFilesWithoutAsking()
        {
            string folder = NewAccountFolder(_fixture.Server.URL, "secret", 1);
            string output = GameServerFixture.RunProgram(folder, "7\n");

            Assert.DoesNotContain(Resources.NewURL, output);
            Assert.DoesNotContain(Resources.NewConcurrent, output);
            // The whole output is just the start text and one menu, so no question came before 7
            // ended the run.
            Assert.Equal(Resources.start + Resources.operations, output);
        }

        [Fact]
        public void ChangeAccountSavesOnlyOnSave()
        {
            string folder = NewAccountFolder(_fixture.Server.URL, "secret", 1);
            // 3 opens the account menu, where 2 and 3 change the name and password, and 4 saves
            // and returns. The second visit changes the name again, but 5 with Y leaves without
            // saving, so the file keeps the first change.
            GameServerFixture.RunProgram(folder, "3\n2\nBrina\n3\nnew pw\n4\n3\n2\nCorvin\n5\nY\n7\n");

            var account = ReadJson<TrProfileArgs>(folder, "info.json");
            Assert.Equal((_fixture.Server.URL, "Brina", "new pw"), (account.ServerURL, account.UserName, account.Password));
        }

        [Fact]
        public void ChangeSettingsSavesOnSaveDiscardsOn6AndReachesTheNextFetch()
        {
            string folder = NewAccountFolder(_fixture.Server.URL, "secret", 1);
            // 4 opens the settings, 1 then 4 sets four concurrent tasks, and 5 saves. The second
            // visit sets a timeout of 30, but 6 with Y drops it, so the file keeps 10.
            string output = GameServerFixture.RunProgram(folder, "4\n1\n4\n5\n4\n2\n30\n6\nY\n1\n7\n");

            var setting = ReadJson<ToolSetting>(folder, "settings.json");
            Assert.Equal((4, 10, 0), (setting.MaximumConcurrentTasks, setting.TaskTimeout, setting.RandomDelayUpperBound));
            // Four concurrent requests: the fetch does not go one at a time with a progress count.
            Assert.Contains(CountResponse(7), output);
            Assert.DoesNotContain(string.Format(Resources.CountFetched, 1, 7), output);
        }

        [Fact]
        public void WrongPasswordPrintsTheLoginPagesErrorAndEndsWithoutExport()
        {
            string folder = NewAccountFolder(_fixture.Server.URL, "wrong", 1);
            // RunProgram asserts this exit code of 255 for a run ending in a failed login.
            string output = GameServerFixture.RunProgram(folder, "1\n7\n", 255);

            Assert.Contains(Resources.ErrorLogin, output);
            Assert.Contains(Resources.LoginPageError + " The password is wrong.", output);
            Assert.Contains(Resources.CurrentName + " Aldric", output);
            // Each help line ends in a bare \n, and nothing may follow the exit prompt.
            Assert.EndsWith(Resources.CheckPw + "\n" + Resources.ContactDev + "\n" + Resources.ExitAnyKey + "\n", output);
            // No reports folder means nothing was exported.
            Assert.False(Directory.Exists(Path.Combine(folder, "reports")));
        }

        /// <summary>
        /// The test runs with one task and again with four, so both fetch modes must give the same
        /// sorted result.
        /// </summary>
        [Theory]
        [InlineData(1)]
        [InlineData(4)]
        public void TransferReportsAreFetchedParsedSortedAndSaved(int concurrentTasks)
        {
            string folder = NewAccountFolder(_fixture.Server.URL, "secret", concurrentTasks);
            string output = GameServerFixture.RunProgram(folder, "1\n1\n7\n");

            Assert.Contains(CountResponse(7), output);
            Assert.Equal(2, output.Split(new[] { string.Format(Resources.CountExported, 7) }, StringSplitOptions.None).Length - 1);
            var reports = ReadJson<List<TransferReport>>(folder, LastFile(folder, "Aldric transfer_reports *.json"));
            // The expected order is not id order, so a fetch that kept request or completion order
            // fails here.
            Assert.Equal(new[] { "?id=103", "?id=101", "?id=105", "?id=104", "?id=102", "?id=107", "?id=106" }, reports.Select(r => r.URL));
            foreach (TransferReport report in reports)
            {
                // Single ties each parsed report to exactly one server record through its URL key,
                // so a duplicate or unknown URL fails.
                GameServer.ReportData data = _fixture.Server.Data.Transfers.Single(d => "?id=" + d.Id == report.URL);
                AssertReport(data, report);
                AssertSide(data.Sender, report.Sender);
                AssertSide(data.Receiver, report.Receiver);
            }
            AssertExcelRows(folder, "Aldric transfer_reports *.xlsx", "URL\tTime\tSender\t", reports);
        }

        [Fact]
        public void ScoutReportsAreFetchedParsedSortedAndSavedInBothModes()
        {
            // Each mode gets a fresh folder, so LastFile sees only that run's files.
            foreach (int concurrentTasks in new[] { 0, 3 })
            {
                string folder = NewAccountFolder(_fixture.Server.URL, "secret", concurrentTasks);
                string output = GameServerFixture.RunProgram(folder, "2\n7\n");

                Assert.Contains(CountResponse(6), output);
                var reports = ReadJson<List<TroopReport>>(folder, LastFile(folder, "Aldric scout_reports *.json"));
                Assert.Equal(new[] { "?id=206", "?id=204", "?id=202", "?id=201", "?id=203", "?id=205" }, reports.Select(r => r.URL));
                foreach (TroopReport report in reports)
                {
                    GameServer.ReportData data = _fixture.Server.Data.Scouts.Single(d => "?id=" + d.Id == report.URL);
                    AssertReport(data, report);
                    AssertSide(data.Attacker, report.Attacker);
                    AssertSide(data.Defender, report.Defender);
                    Assert.Equal(data.Attacker.Troops, report.AttackerTroops);
                    Assert.Equal(data.Defender.Troops, report.DefenderTroops);
                }
                AssertExcelRows(folder, "Aldric scout_reports *.xlsx", "URL\tTime\tAttacker\t", reports);
            }
        }

        /// <summary>
        /// Escape during a one-at-a-time fetch: the report under way is finished, no other is
        /// requested, and the list of those not fetched holds the rest at their scout page.
        /// </summary>
        [Fact]
        public void EscapeStopsAScoutFetchAndListsTheReportsNotFetched()
        {
            string folder = NewAccountFolder(_fixture.Server.URL, "secret", 1, 3);
            // The last line of the menu text is the prompt for an operation and serves as the
            // marker to wait for.
            string choose = Resources.operations.Split('\n').Last();
            // On the terminal, \r acts as Enter. 2 starts the scout fetch, Escape is sent once the
            // progress line for report 1 of 6 appears, and 7 ends the run when the prompt shows
            // again.
            string output = GameServerFixture.RunInTerminal(folder, (choose, "2\r"), (string.Format(Resources.CountFetched, 1, 6), "\u001b"), (choose, "7\r"));

            string notFetched = output.Substring(output.IndexOf(Resources.NotFetched));
            // Each URL line is stripped of its label and the server's scouting address, leaving
            // the key. Five remain because only ?id=201 was fetched.
            Assert.Equal(new[] { "?id=202", "?id=203", "?id=204", "?id=205", "?id=206" },
                notFetched.Split('\n').Where(l => l.StartsWith(Resources.URL)).Select(l => l.Trim().Replace(Resources.URL + " " + _fixture.Server.URL + "/report/scouting", "")));
            // Formatting with an empty argument leaves the message's fixed text, so no abort error
            // of any kind may appear.
            Assert.DoesNotContain(string.Format(Resources.ErrorOperationAborted, ""), output);
            // The saved file may list more reports, but exactly one has parsed sides.
            Assert.Single(ReadJson<List<TroopReport>>(folder, LastFile(folder, "Aldric scout_reports *.json")), r => r.Attacker != null);
        }

        private static string LastFile(string folder, string pattern)
        {
            // Returns the greatest matching name after sorting; Last throws when nothing matches,
            // which fails the test.
            return Directory.GetFiles(Path.Combine(folder, "reports"), pattern).OrderBy(f => f).Last();
        }

        /// <summary>
        /// CountResponse up to the time it took.
        /// </summary>
        private static string CountResponse(int count)
        {
            // Keeps only the format text before {1}, the time, and fills {0} with count, so the
            // check does not depend on timing. IndexOf returns -1 without {1}, and Substring then
            // throws.
            return string.Format(Resources.CountResponse.Substring(0, Resources.CountResponse.IndexOf("{1}")), count);
        }

        private static void AssertReport(GameServer.ReportData data, Report report)
        {
            // The server stores times as invariant yyyy-MM-dd HH:mm:ss strings, so CreatedOn must
            // match to the second.
            Assert.Equal(DateTime.ParseExact(data.Time, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), report.CreatedOn);
            ResourcesArgs resources = report.ResourcesInvolved;
            // Resources are compared as an array in lumber, clay, iron, crop order.
            Assert.Equal(data.Resources, new[] { resources.Lumber, resources.Clay, resources.Iron, resources.Crop });
        }

        private static void AssertSide(GameServer.Side data, PlayerInfoArgs side)
        {
            Assert.Equal((data.Player, data.Alliance, data.Village), (side.PlayerName, side.Alliance, side.Village));
        }

        /// <summary>
        /// The Excel stand-in's file: the header, then one row a report in the JSON file's order.
        /// </summary>
        private static void AssertExcelRows(string folder, string pattern, string header, IEnumerable<Report> reports)
        {
            string[] rows = File.ReadAllLines(LastFile(folder, pattern));
            Assert.StartsWith(header, rows[0]);
            // Only the first tab-separated column is compared: rows must follow the JSON order,
            // with no row missing or extra.
            Assert.Equal(reports.Select(r => r.URL), rows.Skip(1).Select(row => row.Split('\t')[0]));
        }
    }
}
