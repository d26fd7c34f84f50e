using System;
using System.Text.Json;
using Bridetia.Ralvovik.DeviceConnector.SQL;
using SqlServerStandIn;
using Xunit;

namespace Bridetia.Ralvovik.Tests
{
    /// <summary>
    /// Executer.RunQuery against the SQL Server stand-in, started on a free loopback port.
    /// </summary>
    public class SqlTests : IDisposable
    {
        /// <summary>
        /// Port 0 makes the server take a free port, which Port reports once Start has run.
        /// </summary>
        private readonly TdsServer _server = new TdsServer(0, "pos", "s3cret");
        private readonly string _address;

        public SqlTests()
        {
            _server.Start();
            // "host,port" is the SQL Server address form with an explicit port.
            _address = "127.0.0.1," + _server.Port;
        }

        public void Dispose() => _server.Dispose();

        private static (bool Success, string[] Messages) Run(Executer executer, string address, string password, string query)
        {
            JsonElement result = JsonDocument.Parse(executer.RunQuery(address, "pos", "pos", password, query)).RootElement;
            return (result.GetProperty("Success").GetBoolean(), result.GetProperty("Messages").Deserialize<string[]>());
        }

        [Fact]
        public void PrintMessagesComeBack()
        {
            // The doubled quote is T-SQL's escape, so the second message reads "it's second".
            // SELECT 1 between the PRINTs checks that a result set does not cut off later
            // messages.
            var result = Run(new Executer(), _address, "s3cret", "PRINT 'first'; SELECT 1; PRINT 'it''s second'");

            Assert.True(result.Success);
            // Only the " - text" ending is checked, so whatever comes before it in each message is
            // free.
            Assert.Contains(result.Messages, m => m.EndsWith(" - first"));
            Assert.Contains(result.Messages, m => m.EndsWith(" - it's second"));
        }

        [Fact]
        public void WrongPasswordFails()
        {
            var result = Run(new Executer(), _address, "wrong", "PRINT 'never'");

            Assert.False(result.Success);
            Assert.Contains(result.Messages, m => m.Contains("Login failed for user 'pos'."));
        }

        [Fact]
        public void EachRunHoldsOnlyItsOwnMessages()
        {
            var executer = new Executer();
            // The result of the first run is discarded, because it only leaves messages behind for
            // the next run to exclude.
            Run(executer, _address, "s3cret", "PRINT 'earlier'");

            var result = Run(executer, _address, "s3cret", "PRINT 'later'");

            Assert.True(result.Success);
            Assert.DoesNotContain(result.Messages, m => m.Contains("earlier"));
            Assert.Contains(result.Messages, m => m.EndsWith(" - later"));
        }
    }
}
