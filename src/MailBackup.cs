/*
 * Backs up the mail content of one or more accounts into a dump file or a dump folder, driven by
 * command-line options. Main sets up the work directory, assembly loading, logging and
 * configuration, then reads account XML from a file or the console and converts it. It passes the
 * accounts to MailMigratorMng with start and end callbacks for each account, then runs the backup
 * with a resolved provider. Any exception becomes exit code -1, and with --pid the process kills
 * itself when the given parent process exits.
 */
using System;
using MailMsgMigrMng;
using System.IO;
using ForeignMigratorCore;
using PsaMailBackupRestoreCommon;
using Logger = ForeignMigratorCore.Logger.Logger;

namespace PSAMailbackup
{
	internal class MailBackup
	{
		[STAThread]
		private static int Main(string[] args)
		{
			try
			{
				MigratorConfig.WorkDirectory = AppDomain.CurrentDomain.BaseDirectory;

				AssemblyLoader.Init();
				CmdArgsParser parser = new CmdArgsParser(args);

				// The log directory and output format are assigned before InitLoggers so the
				// loggers start with them.
				if (parser.Contains("--logpath"))
				{
					Utils.LogDirectory = parser["--logpath"];
				}
				Utils.m_FormatOutput = parser.Contains("--formatoutput");
				Utils.InitLoggers();

				Logger.Debug("PSAMailBackup.exe started with command line arguments", string.Join(" ", args));

				Utils.LoadConfig();

				// The help check comes after logging and config are set up, and it returns -1 just
				// like an error does.
				if (args.Length == 0 || parser[0] == "-h" || parser[0] == "--help")
				{
					usage();
					return -1;
				}

				if (!parser.Contains("--dump-file") && !parser.Contains("--dump"))
				{
					throw new MigratorException("Dump file name is not specified. Please specify --dump-file option.");
				}

				string dumpFile = null;
				string dumpFolder = null;

				if (parser.Contains("--dump-file"))
				{
					dumpFile = Path.GetFullPath(parser["--dump-file"]);
					Logger.Debug("Dump file", dumpFile);
				}

				if (parser.Contains("--dump"))
				{
					Utils.ReportWarning("Usage of option --dump is not recommended. Use --dump-file option instead.", null);

					dumpFolder = Path.GetFullPath(parser["--dump"]);

					// An existing dump folder must be empty, while a missing one is allowed. The
					// backup then goes into a MailMigrator subfolder, so --dump=C:\bk writes into
					// C:\bk\MailMigrator.
					if (Directory.Exists(dumpFolder))
					{
						if (Directory.GetFiles(dumpFolder).Length > 0 || Directory.GetDirectories(dumpFolder).Length > 0)
						{
							throw new MigratorException(string.Format("Dump directory '{0}' must be empty!", dumpFolder));
						}
					}

					dumpFolder = Path.Combine(dumpFolder, "MailMigrator");

					if (!Directory.Exists(dumpFolder))
					{
						Directory.CreateDirectory(dumpFolder);
					}

					Logger.Debug("Dump folder", dumpFolder);
				}

				if (parser.Contains("--pid"))
				{
					// A non-numeric pid or a pid with no running process throws here, which ends
					// in the outer catch with -1.
					int pid = int.Parse(parser["--pid"]);

					System.Diagnostics.Process parentProcess = System.Diagnostics.Process.GetProcessById(pid);

					parentProcess.EnableRaisingEvents = true;
					parentProcess.Exited += parentProcess_Exited;
				}

				string xmlData = null;

				if (parser.Contains("--account-file"))
				{
					using (StreamReader sr = new StreamReader(parser["--account-file"]))
					{
						xmlData = sr.ReadToEnd();
					}
				}

				string mailProvider = null;
				if (parser.Contains("--provider"))
				{
					mailProvider = parser["--provider"];
				}

				// Without --account-file, the account XML is typed in at the console.
				if (xmlData == null)
				{
					Utils.ReportWarning("Accounts are not given. Please enter valid accounts information manually:", null);

					xmlData = Utils.ReadXmlFromConsole();
				}
				xmlData = Utils.ConvertAccountInfo(xmlData);


				MailMigratorMng mailMigratorMng = new MailMigratorMng();
				mailMigratorMng.SetMailAccounts(xmlData);

				mailMigratorMng.m_OnBackupMailAccountContentStart = backupMailAccountContentStart;
				mailMigratorMng.m_OnBackupMailAccountContentEnd = backupMailAccountContentEnd;

				Logger.Debug("Backup started");
				try
				{
					// A --provider given on the command line wins. Otherwise the configured
					// default is used only when it equals IMAP4, ignoring case, and any other
					// value falls back to Utils.
					if (mailProvider == null)
					{
						if (string.Compare(MailMigratorConfig.DefaultBackupProvider, "IMAP4", true) == 0)
						{
							mailProvider = MailMigratorConfig.DefaultBackupProvider;
						}
						else
						{
							mailProvider = Utils.GetMailProviderInfoFromZalnotor();
						}
					}

					Utils.SetMailProviderInfoFromZalnotor(mailProvider);
					if (!string.IsNullOrEmpty(dumpFile))
					{
						mailMigratorMng.BackupMessages(dumpFile, mailProvider);
					}
					else if (!string.IsNullOrEmpty(dumpFolder))
					{
						mailMigratorMng.BackupMessagesToFolder(dumpFolder, mailProvider);
					}
				}
				finally
				{
					Logger.Debug("Backup finished");
				}

				return 0;
			}
			catch (Exception ex)
			{
				Msc.HandleException(ex, false, true);

				Utils.ReportError(ex.Message, null);
				Utils.ReportError("Exit with error", null);

				return -1;
			}
		}

		/// <summary>
		/// Killing the process ends it at once, so pending finally blocks and the end callbacks do
		/// not run.
		/// </summary>
		private static void parentProcess_Exited(object sender, EventArgs e)
		{
			// Abort process
			System.Diagnostics.Process.GetCurrentProcess().Kill();
		}

		public static void usage()
		{
			// Only three options are listed here, although Main also reads --dump, --pid,
			// --provider and --formatoutput.
			ConsoleWriteUT8("Zalnotor mail content backup utility.\n");

			ConsoleWriteUT8("Usage:\n");
			ConsoleWriteUT8("\t --dump-file=<path_to_dump_file>\t\t- Path to store mail archive dump file\n");
			ConsoleWriteUT8("\t[--logpath=<path_to_log>]\t- Path to store log files\n");
			ConsoleWriteUT8("\t[--account-file=<path_to_file>]\t- Path to account file\n");
			ConsoleWriteUT8(string.Empty);
		}

		/// <summary>
		/// Reports the error through Utils and sets Canceled on the event.
		/// </summary>
		private static void errorEventHandler(object sender, ForeignMigratorCore.Logger.ErrorEventArgs args)
		{
			Utils.ReportError(args.Error.Message, args.Error.ToString());
			args.Canceled = true;
		}

		private static void warningEventHandler(object sender, ForeignMigratorCore.Logger.ErrorEventArgs args)
		{
			Utils.ReportWarning(args.Error.Message, args.Error.ToString());
			args.Canceled = true;
		}

		private static void backupMailAccountContentStart(MailMigratorMng Sender, CMailAccount account)
		{
			Utils.StartTast("Backup of " + account.DisplayName);
		}

		/// <summary>
		/// The handlers are attached only while registered errors and warnings are processed and
		/// the session is closed. The finally block detaches them even when that processing throws.
		/// The catch logs through Logger.Error while the handlers are still attached.
		/// </summary>
		private static void backupMailAccountContentEnd(MailMigratorMng Sender, CMailAccount account)
		{
			Logger.OnError += errorEventHandler;
			Logger.OnWarning += warningEventHandler;
			try
			{
				try
				{
					Logger.ProcessRegisteredErrors();
					Logger.ProcessRegisteredWarnings();

					Logger.CloseSession();
				}
				catch (Exception ex)
				{
					Logger.Error(ex.Message, ex.ToString());
				}
			}
			finally
			{
				Logger.OnError -= errorEventHandler;
				Logger.OnWarning -= warningEventHandler;
			}

			Utils.EndTast("Backup of " + account.DisplayName);
		}

		/// <summary>
		/// Despite its name, this only forwards the text to Utils.ReportNone.
		/// </summary>
		public static void ConsoleWriteUT8(string str)
		{
			Utils.ReportNone(str);
		}
	}
}
