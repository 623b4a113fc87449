/*
 * Logs in once through a RequestHandler on the fixture's server, then checks that ReportUtility's
 * page fetchers give null rather than throwing for an unknown report or after cancellation, while
 * a direct GETRequest after cancellation throws.
 */
using System;
using System.Threading.Tasks;
using Xunit;

namespace Report_Tool.Tests
{
    public class RequestTests : IClassFixture<GameServerFixture>
    {
        private readonly GameServerFixture _fixture;

        public RequestTests(GameServerFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task FailedAndStoppedRequestsGiveNoPage()
        {
            var handler = new RequestHandler(_fixture.Server.URL, new ToolSetting { MaximumConcurrentTasks = 4, TaskTimeout = 10 });
            handler.POSTRequest("/login.php", RequestUtility.GetLoginFormData("Aldric", "secret"), RequestHandler.RequestOptions.KEEP_ALIVE);

            Assert.NotNull(await ReportUtility.GetReportPagesAsync(handler, "?id=101", 0));
            // ?id=999 is not among the server's reports, so the fetch fails and yields null.
            Assert.Null(await ReportUtility.GetReportPagesAsync(handler, "?id=999", 0));

            // Cancelling the handler's TokenSource stops every later request made through it.
            handler.TokenSource.Cancel();
            Assert.Null(await ReportUtility.GetScoutReportPagesAsync(handler, "?id=201", 0));
            Assert.ThrowsAny<OperationCanceledException>(() => handler.GETRequest("/report/other?id=101", RequestHandler.RequestOptions.KEEP_ALIVE));
        }
    }
}
