/*
 * Checks that LogEntry.ToString puts the entry's own Timestamp, in day.month.year 24-hour form,
 * and a bracketed severity label in front of the message.
 */
using Xunit;

namespace GeniusUpdate.Tests
{
    public class LogEntryTests
    {
        [Fact]
        public void ToStringPrependsTimestampAndSeverityLabel()
        {
            LogEntry Info = new LogEntry(SEVERITY.INFO, "Program started.");
            LogEntry Warning = new LogEntry(SEVERITY.WARNING, "Failed to unassign ANT channel.");
            LogEntry Error = new LogEntry(SEVERITY.ERROR, "UPD_ERROR");

            // The expected text is built from each entry's Timestamp, so the check does not depend
            // on the clock. Each label is padded to nine characters, for example "  INFO   ".
            Assert.Equal(Info.Timestamp.ToString("dd.MM.yyyy HH:mm:ss ") + "[  INFO   ] Program started.", Info.ToString());
            Assert.Equal(Warning.Timestamp.ToString("dd.MM.yyyy HH:mm:ss ") + "[ WARNING ] Failed to unassign ANT channel.", Warning.ToString());
            Assert.Equal(Error.Timestamp.ToString("dd.MM.yyyy HH:mm:ss ") + "[  ERROR  ] UPD_ERROR", Error.ToString());
        }
    }
}
