/*
 * Checks that Logger's Info, Warn and Error calls each write one entry of the matching type to the
 * WORKFLOW TESTS event log, under the WorkflowTests source.
 */
using System;
using System.Diagnostics;
using System.Linq;
using BLL.Workflows;
using Xunit;

namespace Workflows.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void EntriesOfEachKindLandInTheConfiguredLog()
        {
            string id = Guid.NewGuid().ToString();
            Logger.Info("info " + id);
            Logger.Warn("warn " + id);
            Logger.Error("error " + id);

            // Filtering on this run's guid suffix keeps out earlier entries, and the entries must
            // appear in call order.
            EventLogEntry[] entries = new EventLog("WORKFLOW TESTS").Entries.Cast<EventLogEntry>().Where(e => e.Message.EndsWith(id)).ToArray();
            Assert.Equal(new[] { "Information info " + id, "Warning warn " + id, "Error error " + id }, entries.Select(e => e.EntryType + " " + e.Message));
            Assert.All(entries, e => Assert.Equal("WorkflowTests", e.Source));
        }
    }
}
