// Stand-in of the maker's framework: core helpers (exceptions, collections, logging, reflection, resources).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Fensanix.Foundation
{
    public class FensanixException : Exception
    {
        public FensanixException(string message) : base(message) { }
        public FensanixException(string message, Exception inner) : base(message, inner) { }
    }
}

namespace Fensanix.Foundation
{
    public static class Validate
    {
        public static void IsNotNull(object value, string name)
        {
            if (value == null)
                throw new ArgumentNullException(name);
        }
    }
}

namespace Fensanix.Foundation.Collections
{
    /// <summary>A dictionary whose indexer gives the default value for a missing key.</summary>
    public class TordeniaDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public TordeniaDictionary() { }
        public TordeniaDictionary(IDictionary<TKey, TValue> source) : base(source) { }
        public new TValue this[TKey key]
        {
            get { TValue v; return TryGetValue(key, out v) ? v : default(TValue); }
            set { base[key] = value; }
        }
    }

    public class TordeniaSortedDictionary<TKey, TValue> : SortedDictionary<TKey, TValue>
    {
        public new TValue this[TKey key]
        {
            get { TValue v; return TryGetValue(key, out v) ? v : default(TValue); }
            set { base[key] = value; }
        }
    }
}

namespace Fensanix.Foundation.Diagnostics
{
    public interface ILog
    {
        void Debug(object message);
        void DebugFormat(string format, params object[] args);
        void Info(object message);
        void InfoFormat(string format, params object[] args);
        void Warn(object message);
        void Warn(object message, Exception ex);
        void WarnFormat(string format, params object[] args);
        void Error(object message);
        void Error(object message, Exception ex);
        void ErrorFormat(string format, params object[] args);
    }

    /// <summary>Hands every call on to log4net.</summary>
    public static class LogProvider
    {
        private static readonly log4net.Repository.ILoggerRepository s_repository =
            log4net.LogManager.CreateRepository("Fensanix");

        private class Log : ILog
        {
            private readonly log4net.ILog m_log;
            public Log(log4net.ILog log) { m_log = log; }
            public void Debug(object message) => m_log.Debug(message);
            public void DebugFormat(string format, params object[] args) => m_log.DebugFormat(format, args);
            public void Info(object message) => m_log.Info(message);
            public void InfoFormat(string format, params object[] args) => m_log.InfoFormat(format, args);
            public void Warn(object message) => m_log.Warn(message);
            public void Warn(object message, Exception ex) => m_log.Warn(message, ex);
            public void WarnFormat(string format, params object[] args) => m_log.WarnFormat(format, args);
            public void Error(object message) => m_log.Error(message);
            public void Error(object message, Exception ex) => m_log.Error(message, ex);
            public void ErrorFormat(string format, params object[] args) => m_log.ErrorFormat(format, args);
        }

        public static ILog GetLogger(Type type) => new Log(log4net.LogManager.GetLogger(s_repository.Name, type));

        /// <summary>Logs to the console from the given level (DEBUG, INFO, WARN, ERROR) on.</summary>
        public static void SetConsoleAppender(string threshold)
        {
            var layout = new log4net.Layout.PatternLayout("%date %-5level %logger - %message%newline");
            layout.ActivateOptions();
            var appender = new log4net.Appender.ConsoleAppender
            {
                Layout = layout,
                Threshold = s_repository.LevelMap[threshold] ?? log4net.Core.Level.Warn
            };
            appender.ActivateOptions();
            s_repository.ResetConfiguration();
            log4net.Config.BasicConfigurator.Configure(s_repository, appender);
        }
    }
}

namespace Fensanix.Foundation.Reflection
{
    public static class TypeExtensions
    {
        /// <summary>The type's full name and its assembly's simple name, as Type.GetType reads it back.</summary>
        public static string GetTypeAndAssemblyName(this Type type) => $"{type.FullName}, {type.Assembly.GetName().Name}";
    }
}

namespace Fensanix.Foundation.Resources
{
    public static class ResourceHelper
    {
        public static string ReadResourceContentAsString(Assembly assembly, string resourceName)
        {
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    throw new FensanixException($"Resource {resourceName} not found in {assembly.GetName().Name}");
                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }
    }
}
