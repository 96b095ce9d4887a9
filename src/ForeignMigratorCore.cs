/*
 * Provides shared plumbing for the migrator: a hook that loads missing assemblies from the work
 * directory, a parser for name=value command-line arguments, and a static logger. The logger
 * writes timestamped lines to an optional writer. It also collects errors and warnings so callers
 * can later replay them through events, and Process rethrows the first one that no handler
 * cancels. MigratorConfig.WorkDirectory is shared state and must be set before assembly resolution
 * or log setup relies on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace ForeignMigratorCore
{
	public static class MigratorConfig
	{
		public static string WorkDirectory;
	}

	public class MigratorException : Exception
	{
		public MigratorException(string message) : base(message)
		{
		}
	}

	public static class AssemblyLoader
	{
		public static void Init()
		{
			// Returning null when the DLL is absent leaves the runtime to report its usual load
			// failure. Only the simple name builds the path, so the version and culture in the
			// request play no part in choosing the file.
			AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
			{
				string path = Path.Combine(MigratorConfig.WorkDirectory, new AssemblyName(args.Name).Name + ".dll");
				return File.Exists(path) ? Assembly.LoadFrom(path) : null;
			};
		}
	}

	public class CmdArgsParser
	{
		private string[] m_Args;
		private Dictionary<string, string> m_Options = new Dictionary<string, string>();

		public CmdArgsParser(string[] args)
		{
			m_Args = args;
			foreach (string arg in args)
			{
				// An argument without '=' is stored with a null value, so Contains reports it as a
				// flag while the indexer returns null. For mode=a=b the split is at the first '=',
				// giving key mode and value a=b. A repeated name keeps its last value.
				int i = arg.IndexOf('=');
				m_Options[i < 0 ? arg : arg.Substring(0, i)] = i < 0 ? null : arg.Substring(i + 1);
			}
		}

		public bool Contains(string name)
		{
			return m_Options.ContainsKey(name);
		}

		public string this[string name]
		{
			// An unknown name throws KeyNotFoundException, so call Contains first.
			get { return m_Options[name]; }
		}

		public string this[int i]
		{
			get { return m_Args[i]; }
		}
	}

	public static class Msc
	{
		public static void HandleException(Exception ex, bool rethrow, bool log)
		{
			if (log)
			{
				Logger.Logger.Error(ex.Message, ex.ToString());
			}
			if (rethrow)
			{
				// Rethrows with the original stack trace kept, instead of starting a new trace at
				// this line.
				ExceptionDispatchInfo.Throw(ex);
			}
		}
	}
}

namespace ForeignMigratorCore.Logger
{
	public class ErrorEventArgs : EventArgs
	{
		public Exception Error;
		public bool Canceled;
	}

	public static class Logger
	{
		public static TextWriter m_Writer;
		private static List<Exception> m_Errors = new List<Exception>();
		private static List<Exception> m_Warnings = new List<Exception>();

		public static event EventHandler<ErrorEventArgs> OnError;
		public static event EventHandler<ErrorEventArgs> OnWarning;

		public static void Debug(string message, string details = null)
		{
			Write("DEBUG", message, details);
		}

		public static void Error(string message, string details)
		{
			Write("ERROR", message, details);
		}

		private static void Write(string level, string message, string details)
		{
			if (m_Writer != null)
			{
				// Locking the writer keeps lines from concurrent callers from interleaving.
				// Details are added after ": " only when they are not null.
				lock (m_Writer)
				{
					m_Writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2}{3}", DateTime.Now, level, message, details == null ? "" : ": " + details);
				}
			}
		}

		public static void RegisterError(Exception ex)
		{
			m_Errors.Add(ex);
			Error(ex.Message, ex.ToString());
		}

		public static void RegisterWarning(Exception ex)
		{
			m_Warnings.Add(ex);
			Write("WARNING", ex.Message, ex.ToString());
		}

		public static void ProcessRegisteredErrors()
		{
			Process(m_Errors, OnError);
		}

		public static void ProcessRegisteredWarnings()
		{
			Process(m_Warnings, OnWarning);
		}

		/// <summary>
		/// Every registered exception is offered to the handler, even after one has already failed.
		/// The failed variable keeps the first exception whose handler did not set Canceled; with
		/// no subscribers, that is the first item in the list. The list is cleared before the
		/// throw, so a rethrown item is not replayed on the next call.
		/// </summary>
		private static void Process(List<Exception> registered, EventHandler<ErrorEventArgs> handler)
		{
			Exception failed = null;
			foreach (Exception ex in registered)
			{
				ErrorEventArgs args = new ErrorEventArgs { Error = ex };
				handler?.Invoke(null, args);
				failed = failed ?? (args.Canceled ? null : ex);
			}
			registered.Clear();
			if (failed != null)
			{
				ExceptionDispatchInfo.Throw(failed);
			}
		}

		public static void CloseSession()
		{
			m_Errors.Clear();
			m_Warnings.Clear();
			Debug("Session closed");
		}
	}
}
