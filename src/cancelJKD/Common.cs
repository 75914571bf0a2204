using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Zensaro.Core.Common
{
    public interface ILogger
    {
        void Write(string message, Category category, Severity severity);
    }

    public enum Category
    {
        Error,
        Execution
    }

    public enum Severity
    {
        Error
    }

    /// <summary>
    /// Writes each log entry as one line to the given writer.
    /// </summary>
    public class TextLogger : ILogger
    {
        private readonly TextWriter m_writer;

        public TextLogger(TextWriter writer)
        {
            m_writer = writer;
        }

        public void Write(string message, Category category, Severity severity)
        {
            // Locking the writer itself keeps lines from loggers sharing this writer from
            // interleaving across threads.
            lock (m_writer)
            {
                m_writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2} {3}", DateTime.Now, severity, category, message);
                m_writer.Flush();
            }
        }
    }

    /// <summary>
    /// Holds what the host registers, by key.
    /// </summary>
    public static class DIContainer
    {
        private static readonly Dictionary<string, object> m_instances = new Dictionary<string, object>();

        public static void Register(string key, object instance)
        {
            // Indexer, not Add: registering a key again replaces the earlier instance, as the
            // tests do before each run.
            m_instances[key] = instance;
        }

        public static T Resolve<T>(string key)
        {
            // An unregistered key throws KeyNotFoundException; an instance that is not a T throws
            // InvalidCastException.
            return (T)m_instances[key];
        }
    }
}

namespace Utilities
{
    public static class UtilitiesHelper
    {
        /// <summary>
        /// Sets the calling thread's culture to the invariant culture.
        /// </summary>
        public static void SetCurrentCulture()
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        }
    }
}
