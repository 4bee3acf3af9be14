// Stand-in for the trace loggers of the message bus and utilities libraries, which no registry
// serves: errors go to standard error, the rest to System.Diagnostics.Trace. See README.md.
using System;
using System.Diagnostics;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities.Loggers;

namespace NationalInstruments.Skyline.MessageBus.Interfaces
{
    /// <summary>
    ///     A named category of trace output.
    /// </summary>
    public sealed class TracePoint
    {
        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="name">Name of the trace point</param>
        public TracePoint(string name)
        {
            Name = name;
        }

        /// <summary>
        ///     Name of the trace point.
        /// </summary>
        public string Name { get; private set; }
    }

    /// <summary>
    ///     A named logger.
    /// </summary>
    public interface ITraceLogger
    {
        /// <summary>
        ///     Creates a trace point of this logger.
        /// </summary>
        /// <param name="name">Name of the trace point</param>
        /// <returns>The trace point</returns>
        TracePoint MakeTracePoint(string name);

        /// <summary>
        ///     Writes a trace line at the trace point.
        /// </summary>
        /// <param name="tracePoint">Trace point</param>
        /// <param name="format">Composite format string</param>
        /// <param name="args">Values to format</param>
        void Log(TracePoint tracePoint, string format, params object[] args);

        /// <summary>
        ///     Writes an error line.
        /// </summary>
        /// <param name="format">Composite format string</param>
        /// <param name="args">Values to format</param>
        void Error(string format, params object[] args);
    }
}

namespace NationalInstruments.Skyline.SkylineUtilities.Loggers
{
    /// <summary>
    ///     A logger that names itself on every line.
    /// </summary>
    public sealed class TraceLogger : ITraceLogger
    {
        private readonly string _name;

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="name">Name of the logger</param>
        public TraceLogger(string name)
        {
            _name = name;
        }

        /// <inheritdoc/>
        public TracePoint MakeTracePoint(string name)
        {
            return new TracePoint(name);
        }

        /// <inheritdoc/>
        public void Log(TracePoint tracePoint, string format, params object[] args)
        {
            Trace.WriteLine(string.Format(format, args), _name + "." + tracePoint.Name);
        }

        /// <inheritdoc/>
        public void Error(string format, params object[] args)
        {
            System.Console.Error.WriteLine(_name + ": " + string.Format(format, args));
        }
    }
}

namespace NationalInstruments.Skyline.SkylineUtilities.TraceLogging
{
    /// <summary>
    ///     The process's logging, which makes its trace loggers.
    /// </summary>
    public sealed class ProcessLogger : IDisposable
    {
        /// <summary>
        ///     Creates a trace logger.
        /// </summary>
        /// <param name="name">Name of the logger</param>
        /// <param name="parent">Parent logger, or null</param>
        /// <returns>The logger</returns>
        public ITraceLogger MakeTraceLogger(string name, ITraceLogger parent)
        {
            return new TraceLogger(name);
        }

        /// <summary>
        ///     Flushes the trace output.
        /// </summary>
        public void Dispose()
        {
            Trace.Flush();
        }
    }
}
