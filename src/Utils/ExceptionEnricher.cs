/*
 * Builds the CustomMessage property that the Error console sink prints, so the console gets a
 * one-line summary while the file keeps the full exception.
 */
using Serilog.Core;
using Serilog.Events;
using System;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Utils
{
    public class ExceptionEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            if (logEvent?.Exception != null)
            {
                // Keeps at most the first 70 characters; a 100-character message is cut to 70, and
                // a 40-character one is kept whole.
                var message = logEvent.Exception.Message.Length > 70 ? logEvent.Exception.Message.Substring(0, 70) : logEvent.Exception.Message;
                logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("CustomMessage", $"Exception with message {message}. See more in log file\n"));
            }
            else
            {
                // With no exception, the raw template text is used, so placeholders appear
                // unrendered.
                logEvent?.AddPropertyIfAbsent(propertyFactory.CreateProperty("CustomMessage", $"{logEvent.MessageTemplate.Text}\n"));
            }
        }
    }
}
