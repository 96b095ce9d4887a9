/*
 * Backs up IMAP mailboxes into .eml files for accounts parsed from XML, and can pack them into one
 * zip. SetMailAccounts must run before any backup. BackupMessages wraps BackupMessagesToFolder
 * with a temporary folder and the zipping step. The start and end callbacks bracket each account.
 * Failures for one folder or account are registered with the logger rather than thrown, so the run
 * carries on.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using ForeignMigratorCore;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using Logger = ForeignMigratorCore.Logger.Logger;

namespace MailMsgMigrMng
{
	public static class MailMigratorConfig
	{
		public static string DefaultBackupProvider;
		public static string MailServer;
		public static int MailServerPort;
	}

	public class CMailAccount
	{
		public string DisplayName;
		public string Password;
	}

	public class MailMigratorMng
	{
		public Action<MailMigratorMng, CMailAccount> m_OnBackupMailAccountContentStart;
		public Action<MailMigratorMng, CMailAccount> m_OnBackupMailAccountContentEnd;
		private CMailAccount[] m_Accounts;

		public void SetMailAccounts(string xml)
		{
			// Elements are matched at any depth. A missing Login or Password attribute yields null
			// rather than an error.
			m_Accounts = XDocument.Parse(xml).Descendants("MailAccount").Select(e => new CMailAccount { DisplayName = (string)e.Attribute("Login"), Password = (string)e.Attribute("Password") }).ToArray();
		}

		public void BackupMessages(string dumpFile, string provider)
		{
			string folder = Directory.CreateTempSubdirectory().FullName;
			try
			{
				BackupMessagesToFolder(folder, provider);
				// ZipFile.CreateFromDirectory fails when the target already exists, so the old
				// dump is removed first. The finally block deletes the temporary folder whether or
				// not zipping succeeded.
				File.Delete(dumpFile);
				ZipFile.CreateFromDirectory(folder, dumpFile);
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		public void BackupMessagesToFolder(string folder, string provider)
		{
			// The comparison ignores case, so imap4 is accepted too.
			if (string.Compare(provider, "IMAP4", true) != 0)
			{
				throw new MigratorException(string.Format("Mail provider '{0}' is not supported.", provider));
			}
			foreach (CMailAccount account in m_Accounts)
			{
				m_OnBackupMailAccountContentStart?.Invoke(this, account);
				try
				{
					using (ImapClient client = new ImapClient())
					{
						client.Connect(MailMigratorConfig.MailServer, MailMigratorConfig.MailServerPort, SecureSocketOptions.None);
						client.Authenticate(account.DisplayName, account.Password);
						// Only folders under the first personal namespace are walked.
						foreach (IMailFolder mailFolder in client.GetFolders(client.PersonalNamespaces[0]))
						{
							try
							{
								mailFolder.Open(FolderAccess.ReadOnly);
							}
							catch (Exception ex)
							{
								Logger.RegisterWarning(ex);
								continue;
							}
							// Files land in folder, then account name, then the server folder
							// path, numbered from 1: the message at index 0 becomes 1.eml.
							string path = Directory.CreateDirectory(Path.Combine(folder, account.DisplayName, mailFolder.FullName)).FullName;
							for (int i = 0; i < mailFolder.Count; i++)
							{
								mailFolder.GetMessage(i).WriteTo(Path.Combine(path, (i + 1) + ".eml"));
							}
						}
						client.Disconnect(true);
					}
				}
				catch (Exception ex)
				{
					// The wrapper puts the account name in front of the message and keeps the
					// original as InnerException. The end callback still runs after a failed
					// account.
					Logger.RegisterError(new Exception(account.DisplayName + ": " + ex.Message, ex));
				}
				m_OnBackupMailAccountContentEnd?.Invoke(this, account);
			}
		}
	}
}
