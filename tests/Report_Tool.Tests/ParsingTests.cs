/*
 * Feeds ReportUtility's parsers hand-made HTML that holds only one side of a report, then checks
 * both what they filled in and the error lines they printed. Capture swaps the process-wide
 * Console.Out for a StringWriter around each parse. The expected output is therefore the joined
 * resource error messages, each ending in a newline, with {0} replaced by the page's URL key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Report_Tool.Properties;
using Xunit;

namespace Report_Tool.Tests
{
    public class ParsingTests
    {
        /// <summary>
        /// Runs parse with the console captured and returns what it printed.
        /// </summary>
        private static string Capture(Action parse)
        {
            // Keeps the current writer so the finally block can restore it even when a parser
            // throws; otherwise later output would go on landing in this test's StringWriter.
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                parse();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void MissingPartsOfATransferPageArePrintedAndLeftEmpty()
        {
            // The key is the URL the error messages quote. The HTML holds only a sender role with
            // player and village links, so the receiver, every alliance, the time and the
            // resources are all missing.
            var res = new KeyValuePair<string, string>("?id=7", "<div class=\"role sender\"><a class=\"player\" href=\"/p\">Dagny</a> <a class=\"village\" href=\"/k\">Frost Hollow</a>\n</div>");
            var from = new PlayerInfoArgs();
            var to = new PlayerInfoArgs();
            var report = new TransferReport();

            // The calls run in this order because the expected output lists their error lines in
            // the same order: players, villages, alliances, time, resources.
            string output = Capture(() =>
            {
                ReportUtility.SetReportPlayers(res, from, to);
                ReportUtility.SetReportVillages(res, from, to);
                ReportUtility.SetReportAlliances(res, from, to);
                report.CreatedOn = ReportUtility.GetReportTime(res);
                report.ResourcesInvolved = ReportUtility.GetResourcesInvolved(res);
            });

            Assert.Equal(("Dagny", null, "Frost Hollow"), (from.PlayerName, from.Alliance, from.Village));
            Assert.Equal((null, null, null), (to.PlayerName, to.Alliance, to.Village));
            Assert.Equal(default(DateTime), report.CreatedOn);
            Assert.Null(report.ResourcesInvolved);
            // The trailing empty string makes Join end with a newline, matching the terminator
            // after the last printed error.
            Assert.Equal(string.Join(Environment.NewLine, new[]
            {
                Resources.ErrorTransferReportPlayers, Resources.ErrorTransferReportVillages, Resources.ErrorTransferReportAlliances,
                Resources.ErrorReportTime, Resources.ErrorReportResources, "",
            }).Replace("{0}", "?id=7"), output);
        }

        [Fact]
        public void MissingSidesAndTroopsOfAScoutPageArePrintedAndLeftEmpty()
        {
            // Only the attacker role is present, this time with an alliance link, so the defender
            // side and both troop counts cannot be found.
            var res = new KeyValuePair<string, string>("?id=8", "<div class=\"role attacker\"><a class=\"player\" href=\"/p\">Fenn</a> <a class=\"alliance\" href=\"/a\">Sea Kings</a> <a class=\"village\" href=\"/k\">Saltmarsh</a>\n</div>");
            TroopReport report = null;

            // The Set calls are nested, so each gets the report returned by the one inside it;
            // SetPlayersInvolved, the innermost, runs first.
            string output = Capture(() => report = ReportUtility.SetTroopsInvolved(ReportUtility.SetAllVillagesInvolved(
                ReportUtility.SetAlliancesInvolved(ReportUtility.SetPlayersInvolved(new TroopReport(), res), res), res), res));

            Assert.Equal(("Fenn", "Sea Kings", "Saltmarsh"), (report.Attacker.PlayerName, report.Attacker.Alliance, report.Attacker.Village));
            Assert.Equal((null, null, null), (report.Defender.PlayerName, report.Defender.Alliance, report.Defender.Village));
            Assert.Null(report.AttackerTroops);
            // The troop-count message is expected twice because SetTroopsInvolved prints it twice
            // for this page.
            Assert.Equal(string.Join(Environment.NewLine, new[]
            {
                Resources.ErrorTroopReportAttackersDefenders, Resources.ErrorTroopReportAlliances, Resources.ErrorTroopReportVillages,
                Resources.ErrorTroopReportTroopCount, Resources.ErrorTroopReportTroopCount, "",
            }).Replace("{0}", "?id=8"), output);
        }
    }
}
