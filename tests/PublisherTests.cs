/*
 * Exercises the results publisher end to end: each publishing test sends an exception through
 * ExceptionManager.Publish, reads the shared dated TestsLog file back, and checks that the
 * expected sections appear in order. Every test appends to that one file, so the helper keeps only
 * the newest entry with the expected header. The other tests call the publisher directly to check
 * its settings rules, the install folder read from the current user's registry, log file naming,
 * old file cleanup and the record of the last write failure.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
	///<summary>
	///An exception that adds its own keys to the context, as a host's exception would.
	///</summary>
	public class ProviderException : Exception, IAdditionalInfoProvider
	{
		private string m_tenant;

		public ProviderException(string tenant) : base("provider")
		{
			m_tenant = tenant;
		}

		public void PublishAdditionalInfo(NameValueCollection additionalInfo)
		{
			// ExceptionManager.Publish calls this after adding MachineName and TimeStamp, so
			// Tenant lands after them in the context.
			additionalInfo.Add("Tenant", m_tenant);
		}
	}

	///<summary>
	///One test a job; App.config registers the publisher with fileLogName TestsLog.log.
	///</summary>
	public class PublisherTests
	{
		#region Helpers

		/// <summary>
		/// The trailing separator lets file names be appended directly, and the expected folder
		/// paths below keep it.
		/// </summary>
		private static readonly string m_logFolder = Path.Combine(Path.GetTempPath(), "ResultsLogs") + Path.DirectorySeparatorChar;
		private static readonly string m_datePart = DateTime.Now.ToString("_MMM_dd_yyyy");
		/// <summary>
		/// The date part goes before the extension of the configured TestsLog.log, just as
		/// LogNamesAndFolders expects for Name.txt.
		/// </summary>
		private static readonly string m_testsLog = m_logFolder + "TestsLog" + m_datePart + ".log";

		private static string PublishAndRead(Exception exception, string header)
		{
			ExceptionManager.Publish(exception);
			string log = File.ReadAllText(m_testsLog);
			// LastIndexOf picks the newest entry, since earlier tests and runs leave theirs in the
			// same file; if the header is missing it returns -1 and Substring throws.
			return log.Substring(log.LastIndexOf(header, StringComparison.Ordinal));
		}

		private static void AssertInOrder(string text, params string[] parts)
		{
			int at = 0;
			foreach (string part in parts)
			{
				// Searching from the end of the previous match makes the parts match in sequence
				// without overlap: in "ab", "ab" then "b" fails.
				int found = text.IndexOf(part, at, StringComparison.Ordinal);
				Assert.True(found >= 0, "not found in order: " + part + Environment.NewLine + text);
				at = found + part.Length;
			}
		}

		/// <summary>
		/// A null argument leaves its key out, so a test can omit either setting.
		/// </summary>
		private static NameValueCollection Settings(string fileLogName, string eventLogName)
		{
			NameValueCollection settings = new NameValueCollection();
			if (fileLogName != null)
				settings.Add("fileLogName", fileLogName);
			if (eventLogName != null)
				settings.Add("eventLogName", eventLogName);
			return settings;
		}

		#endregion
		#region Publishing

		[Fact]
		public void ErrorLandsWithContextAndEachInnerException()
		{
			string marker = Guid.NewGuid().ToString();
			ResultsError inner = new ResultsError("inner " + marker);
			inner.HelpLink = "help " + marker;
			inner.AdditionalInformation.Add("Account", marker);
			Exception outer;
			// Throwing and catching gives the outer exception a stack trace naming this method,
			// which the assertion below looks for.
			try
			{
				throw new InvalidOperationException("outer " + marker, inner);
			}
			catch (Exception e)
			{
				outer = e;
			}

			// The test expects the "ResultsError: " header even though the outer exception is a
			// plain InvalidOperationException.
			string entry = PublishAndRead(outer, "ResultsError: ");
			AssertInOrder(entry, "Context:", "MachineName: " + Environment.MachineName, "TimeStamp: ",
				"1) Exception Information", "Exception Type: System.InvalidOperationException", "Message: outer " + marker,
				"StackTrace Information", "ErrorLandsWithContextAndEachInnerException",
				"2) Exception Information", "Exception Type: " + typeof(ResultsError).FullName);
			// Within one exception the properties come in reflection's order.
			string second = entry.Substring(entry.IndexOf("2) Exception Information", StringComparison.Ordinal));
			// These are only required somewhere in the second section, not in a fixed order.
			foreach (string line in new string[] { "Message: inner " + marker, "HelpLink: help " + marker, "AdditionalInformation:" + Environment.NewLine + "Account: " + marker })
				Assert.Contains(line, second);
		}

		[Fact]
		public void WarningLandsWithContextAndToString()
		{
			ResultsWarning warning = new ResultsWarning("warning " + Guid.NewGuid(), new InvalidOperationException("cause"));
			// The header ends in a newline here, while the error and information headers end in a
			// colon and space.
			string entry = PublishAndRead(warning, "ResultsWarning" + Environment.NewLine);
			AssertInOrder(entry, "Context:", "MachineName: ", "Exception Information", warning.ToString());
		}

		[Fact]
		public void InformationLandsWithContentOnly()
		{
			string marker = Guid.NewGuid().ToString();
			string entry = PublishAndRead(new ResultsInformation("information " + marker), "ResultsInformation:");
			AssertInOrder(entry, "Context:", "TimeStamp: ", "Content:", "information " + marker);
			// Splitting on the marker gives two pieces only if it occurs exactly once, so the
			// content is written a single time.
			Assert.Equal(2, entry.Split(new string[] { marker }, StringSplitOptions.None).Length);
		}

		[Fact]
		public void ProviderKeysJoinTheContext()
		{
			string marker = Guid.NewGuid().ToString();
			// ProviderException is no Results type, and the test expects it under the error
			// header.
			string entry = PublishAndRead(new ProviderException(marker), "ResultsError: ");
			AssertInOrder(entry, "Context:", "MachineName: ", "Tenant: " + marker, "1) Exception Information");
		}

		[Fact]
		public void PublishRejectsMissingSettingsAndNulls()
		{
			IExceptionPublisher publisher = new ResultsExceptionPublisher();
			ResultsInformation information = new ResultsInformation("settings");
			// A missing fileLogName or eventLogName should raise ApplicationException. Null
			// settings or a null exception should raise ArgumentNullException instead.
			Assert.Throws<ApplicationException>(() => publisher.Publish(information, null, Settings(null, "Tests")));
			Assert.Throws<ApplicationException>(() => publisher.Publish(information, null, Settings("TestsLog.log", null)));
			Assert.Throws<ArgumentNullException>(() => publisher.Publish(information, null, null));
			Assert.Throws<ArgumentNullException>(() => publisher.Publish(null, null, Settings("TestsLog.log", "Tests")));
		}

		#endregion
		#region Configuration and registry

		[Fact]
		public void FileLogNameComesFromConfiguration()
		{
			Assert.Equal("TestsLog.log", ResultsExceptionPublisher.GetFileLogNameFromConfiguration(false));
			// With no argument the name comes from the configured fileLogName, dated.
			Assert.Equal(m_testsLog, new ResultsExceptionPublisher().GetLogFileName());
		}

		[Fact]
		public void InstallFolderIsReadFromCurrentUser()
		{
			// The value is written under CLIENT_PATH and the key is deleted in finally, so
			// getLogDirectory should then return null.
			RegistryKey key = Registry.CurrentUser.CreateSubKey(ResultsExceptionPublisher.FENTENIA_REG_KEY);
			key.SetValue(ResultsExceptionPublisher.CLIENT_PATH, "/opt/fentenia");
			key.Close();
			try
			{
				Assert.Equal("/opt/fentenia", new ResultsExceptionPublisher().getLogDirectory());
			}
			finally
			{
				Registry.CurrentUser.DeleteSubKeyTree(ResultsExceptionPublisher.FENTENIA_REG_KEY);
			}
			Assert.Null(new ResultsExceptionPublisher().getLogDirectory());
		}

		#endregion
		#region Log files

		[Fact]
		public void LogNamesAndFolders()
		{
			ResultsExceptionPublisher publisher = new ResultsExceptionPublisher();
			Assert.Equal(m_logFolder + "Name" + m_datePart + ".txt", publisher.GetLogFileName("Name.txt"));
			// Passing false leaves the date out of the name.
			Assert.Equal(m_logFolder + "Name.txt", publisher.GetLogFileName("Name.txt", false));
			Assert.Equal(m_logFolder, ResultsExceptionPublisher.GetFullLogDirectory(false));
			// The true argument creates the subfolder, which the next assertion checks.
			Assert.Equal(m_logFolder + "Sub" + Path.DirectorySeparatorChar, ResultsExceptionPublisher.GetFullLogDirectory("Sub", true));
			Assert.True(Directory.Exists(m_logFolder + "Sub"));
		}

		[Fact]
		public void OldLogFilesAreDeletedNewerStay()
		{
			string folder = ResultsExceptionPublisher.GetFullLogDirectory("Old", true);
			string oldInRoot = m_logFolder + "old.log", oldInFolder = folder + "old.log", recent = folder + "recent.log";
			foreach (string file in new string[] { oldInRoot, oldInFolder, recent })
			{
				File.WriteAllText(file, "");
				// With an age limit of 2 days, files dated 3 days back should go and one dated 2
				// days back should stay, in the root and in subfolders alike.
				File.SetLastWriteTime(file, DateTime.Now.Date.AddDays(file == recent ? -2 : -3));
			}

			new ResultsExceptionPublisher().DeleteOldLogFiles(2);
			Assert.False(File.Exists(oldInRoot));
			Assert.False(File.Exists(oldInFolder));
			Assert.True(File.Exists(recent));
		}

		[Fact]
		public void LastLogFileAndLastWriteFailure()
		{
			ExceptionManager.Publish(new ResultsInformation("written"));
			Assert.Equal(m_testsLog, ResultsExceptionPublisher.GetLastUsedLogFileName());
			Assert.Null(ResultsExceptionPublisher.GetLastLogToFileException());

			ResultsExceptionPublisher publisher = new ResultsExceptionPublisher();
			string blocked = publisher.GetLogFileName("Blocked.log");
			// A directory at the log file's path makes the write fail. The call is expected to
			// return and to record the failure rather than throw.
			Directory.CreateDirectory(blocked);
			try
			{
				((IExceptionPublisher) publisher).Publish(new ResultsInformation("blocked"), null, Settings("Blocked.log", "Tests"));
				Assert.NotNull(ResultsExceptionPublisher.GetLastLogToFileException());
			}
			finally
			{
				// The directory is removed so later writes to Blocked.log can succeed.
				Directory.Delete(blocked);
			}
		}

		#endregion
	}
}
