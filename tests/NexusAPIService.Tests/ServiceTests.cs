/*
 * ServiceTests use the shared running service to test the health route, an unauthorized route and
 * error logging to the Log table. StartTests launch the executable directly or call
 * Program.GetLoggingLevel by reflection. SqlTests call the Sql helpers against the database
 * directly.
 */
using System.Data;
using System.Net;
using System.Reflection;
using Microsoft.Data.SqlClient;
using Serilog.Core;
using Serilog.Events;

namespace NexusAPIService.Tests
{
    [Collection("service")]
    public sealed class ServiceTests
    {
        private readonly ServiceFixture service;

        public ServiceTests(ServiceFixture service) { this.service = service; }

        [Fact]
        public async Task HealthRouteAnswersOkByGetAndPostOverHttpAndHttps()
        {
            // Each URL is checked by GET and by a POST with no body, once over plain HTTP and once
            // over HTTPS.
            foreach (string url in new[] { $"http://127.0.0.1:{service.PortHttp}/api", $"https://localhost:{service.PortHttps}/api" })
            {
                Assert.Equal("OK", await service.Client.GetStringAsync(url));
                using HttpResponseMessage posted = await service.Client.PostAsync(url, null);
                Assert.Equal(HttpStatusCode.OK, posted.StatusCode);
                Assert.Equal("OK", await posted.Content.ReadAsStringAsync());
            }
        }

        [Fact]
        public async Task AuthorizedRouteWithoutCredentialsAnswers401()
        {
            using HttpResponseMessage response = await service.Client.GetAsync($"http://127.0.0.1:{service.PortHttp}/api/v1/ping");
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        }

        [Fact]
        public async Task LoggedErrorLandsInTheLogTable()
        {
            const string query = "SELECT COUNT(*) FROM [dbo].[Log] WHERE [Level] = 'Error' AND [Message] = @message";
            using var connection = new SqlConnection(ServiceFixture.ConnectionString);
            await connection.OpenAsync();
            async Task<int> CountAsync()
            {
                using var command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("message", "nou gasit");
                return Convert.ToInt32(await command.ExecuteScalarAsync());
            }
            // Counting before the request means earlier rows with the same message do not affect
            // the result.
            int before = await CountAsync();

            using HttpResponseMessage response = await service.Client.GetAsync($"http://127.0.0.1:{service.PortHttp}/api/v3/areq/{Guid.NewGuid()}");
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);

            var deadline = DateTime.UtcNow.AddSeconds(20);
            // The row may land after the response, so the count is polled every 200 ms for up to
            // 20 s. The final assert then demands exactly one new row.
            while (await CountAsync() == before && DateTime.UtcNow < deadline)
            {
                await Task.Delay(200);
            }
            Assert.Equal(before + 1, await CountAsync());
        }
    }

    public sealed class StartTests
    {
        [Fact]
        public void ExitsWithMinusOneWhenTheDatabaseCannotBeReached()
        {
            using var process = ServiceFixture.Start("--server=nosuchhost");
            Assert.True(process.WaitForExit(120_000));
            // The exit code -1 is seen here as 255, its low eight bits, as on Unix-like systems.
            Assert.Equal(255, process.ExitCode);
        }

        [Fact]
        public void FirstArgumentOfADashAndALetterSetsTheLogLevel()
        {
            MethodInfo getLoggingLevel = typeof(Program).GetMethod("GetLoggingLevel", BindingFlags.NonPublic | BindingFlags.Static);
            // The string array is wrapped in an object array so that Invoke passes it as the
            // method's single parameter.
            LogEventLevel Level(params string[] args) => ((LoggingLevelSwitch)getLoggingLevel.Invoke(null, new object[] { args })).MinimumLevel;

            // The traced cases: -w gives Warning, -о gives Error and -debug gives Debug, while
            // --server=localhost alone or a bare dash falls back to Information.
            Assert.Equal(LogEventLevel.Warning, Level("-w", "--server=localhost"));
            Assert.Equal(LogEventLevel.Error, Level("-о"));
            Assert.Equal(LogEventLevel.Debug, Level("-debug"));
            Assert.Equal(LogEventLevel.Information, Level("--server=localhost"));
            Assert.Equal(LogEventLevel.Information, Level("-"));
        }
    }

    public sealed class SqlTests
    {
        [Fact]
        public async Task TheSameParametersServeAgainAfterACallHasEndedOrFailed()
        {
            using var connection = new SqlConnection(ServiceFixture.ConnectionString);
            await connection.OpenAsync();
            // One parameter array is reused across all four calls. A SqlParameter can belong to
            // only one command's collection at a time, so each call must release it, even after
            // the failed query.
            SqlParameter[] parameters = { new SqlParameter("id", "none") };

            await Assert.ThrowsAsync<SqlException>(() => Sql.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM [dbo].[nosuch] WHERE [id]=@id", parameters, CommandType.Text, connection, 30));
            Assert.Equal(0, await Sql.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM [dbo].[areq] WHERE [id]=@id", parameters, CommandType.Text, connection, 30));
            Assert.Equal(0, (await Sql.ExecuteQueryAsync("SELECT [id] FROM [dbo].[areq] WHERE [id]=@id", parameters, CommandType.Text, connection, 30)).Rows.Count);
            await Sql.ExecuteNonQueryAsync("DELETE FROM [dbo].[areq] WHERE [id]=@id", parameters, CommandType.Text, connection, 30);
        }
    }
}
