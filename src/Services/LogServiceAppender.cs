/*
 * Rolling-file appender that also copies each formatted event into the in-memory LogService, so
 * the same text reaches both the log file and the list that GetLog returns.
 */
using System.IO;
using log4net.Appender;
using log4net.Core;
using synchronizer.Unity;

namespace synchronizer.Services
{
    public class LogServiceAppender : RollingFileAppender
    {
        protected override void Append(LoggingEvent loggingEvent)
        {
            var logService = UnityConfigurator.LogService;
            // When the service is null, the event is only written to the file.
            if (logService != null)
            {
                var writer = new StringWriter();
                Layout.Format(writer, loggingEvent);
                logService.Add(writer.ToString());
            }

            base.Append(loggingEvent);
        }

        protected override void Append(LoggingEvent[] loggingEvents)
        {
            foreach (var loggingEvent in loggingEvents)
            {
                Append(loggingEvent);
            }
        }
    }
}
