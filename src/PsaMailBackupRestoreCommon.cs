/*
 * Sets up logging and configuration for the mail backup tool and converts account data between
 * formats. The mail server host and port come from an XML file named by the ZALNOTOR_MAIL_SETTINGS
 * environment variable. Account XML read from standard input is reshaped by ConvertAccountInfo
 * into the MailAccount form that SetMailAccounts reads. Report writes progress to the console, as
 * escaped XML tags when m_FormatOutput is set.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security;
using System.Xml.Linq;
using ForeignMigratorCore;
using MailMsgMigrMng;
using Logger = ForeignMigratorCore.Logger.Logger;

namespace PsaMailBackupRestoreCommon
{
	public static class Utils
	{
		public static string LogDirectory;
		public static bool m_FormatOutput;

		public static void InitLoggers()
		{
			// A preset LogDirectory is used as is; otherwise logs go under the work directory,
			// which must already be set. The file is opened for append with AutoFlush, so each log
			// line reaches disk as soon as it is written.
			LogDirectory = LogDirectory ?? Path.Combine(MigratorConfig.WorkDirectory, "logs");
			Directory.CreateDirectory(LogDirectory);
			Logger.m_Writer = new StreamWriter(Path.Combine(LogDirectory, "PSAMailBackup.log"), true) { AutoFlush = true };
		}

		public static void LoadConfig()
		{
			MailMigratorConfig.DefaultBackupProvider = ConfigurationManager.AppSettings["DefaultBackupProvider"];
		}

		private static XElement ZalnotorMailSettings()
		{
			return XElement.Load(Environment.GetEnvironmentVariable("ZALNOTOR_MAIL_SETTINGS"));
		}

		public static string GetMailProviderInfoFromZalnotor()
		{
			return (string)ZalnotorMailSettings().Attribute("provider");
		}

		public static void SetMailProviderInfoFromZalnotor(string provider)
		{
			// The provider argument is only logged. A missing port attribute makes the int cast
			// throw.
			XElement settings = ZalnotorMailSettings();
			MailMigratorConfig.MailServer = (string)settings.Attribute("host");
			MailMigratorConfig.MailServerPort = (int)settings.Attribute("port");
			Logger.Debug("Mail provider", provider);
		}

		public static string ReadXmlFromConsole()
		{
			return Console.In.ReadToEnd();
		}

		public static string ConvertAccountInfo(string xml)
		{
			XElement accounts = new XElement("MailAccounts");
			foreach (XElement domain in XDocument.Parse(xml).Descendants("domain"))
			{
				foreach (XElement mail in domain.Elements("mailname"))
				{
					accounts.Add(new XElement("MailAccount", new XAttribute("Login", mail.Attribute("name").Value + "@" + domain.Attribute("name").Value), new XAttribute("Password", mail.Attribute("password").Value)));
				}
			}
			return accounts.ToString();
		}

		public static void ReportNone(string text)
		{
			Console.Write(text);
		}

		private static void Report(string tag, string text)
		{
			// With formatting on, the error text a<b prints as <error>a&lt;b</error>; with it off,
			// it prints as ERROR: a<b.
			Console.WriteLine(m_FormatOutput ? string.Format("<{0}>{1}</{0}>", tag, SecurityElement.Escape(text)) : tag.ToUpper() + ": " + text);
		}

		public static void ReportError(string message, string details)
		{
			Report("error", message);
			Logger.Error(message, details);
		}

		public static void ReportWarning(string message, string details)
		{
			Report("warning", message);
			// The log records such warnings at DEBUG level, marked by the WARNING: prefix.
			Logger.Debug("WARNING: " + message, details);
		}

		public static void StartTast(string name)
		{
			Report("start", name);
		}

		public static void EndTast(string name)
		{
			Report("end", name);
		}
	}
}
