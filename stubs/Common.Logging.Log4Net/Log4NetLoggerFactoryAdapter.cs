// Stand-in for Common.Logging's adapter to log4net, which no registry here serves: only what Common.Logging
// calls. Each message and exception goes to the log4net logger of the same name, at the same level.
using System;
using Common.Logging.Factory;
using log4net.Core;

namespace Common.Logging.Log4Net
{
  // Named in the factoryAdapter of Common.Logging's configuration section.
  public class Log4NetLoggerFactoryAdapter : AbstractCachingLoggerFactoryAdapter
  {
    protected override ILog CreateLogger(string name)
    {
      return new Log4NetLogger(log4net.LogManager.GetLogger(typeof(Log4NetLogger).Assembly, name).Logger);
    }
  }

  public class Log4NetLogger : AbstractLogger
  {
    private readonly ILogger _logger;

    public Log4NetLogger(ILogger logger)
    {
      _logger = logger;
    }

    private static Level Level(LogLevel level)
    {
      switch (level)
      {
        case LogLevel.Trace: return log4net.Core.Level.Trace;
        case LogLevel.Debug: return log4net.Core.Level.Debug;
        case LogLevel.Info: return log4net.Core.Level.Info;
        case LogLevel.Warn: return log4net.Core.Level.Warn;
        case LogLevel.Error: return log4net.Core.Level.Error;
        default: return log4net.Core.Level.Fatal;
      }
    }

    protected override void WriteInternal(LogLevel level, object message, Exception exception)
    {
      _logger.Log(typeof(Log4NetLogger), Level(level), message, exception);
    }

    public override bool IsTraceEnabled => _logger.IsEnabledFor(log4net.Core.Level.Trace);
    public override bool IsDebugEnabled => _logger.IsEnabledFor(log4net.Core.Level.Debug);
    public override bool IsInfoEnabled => _logger.IsEnabledFor(log4net.Core.Level.Info);
    public override bool IsWarnEnabled => _logger.IsEnabledFor(log4net.Core.Level.Warn);
    public override bool IsErrorEnabled => _logger.IsEnabledFor(log4net.Core.Level.Error);
    public override bool IsFatalEnabled => _logger.IsEnabledFor(log4net.Core.Level.Fatal);
  }
}
