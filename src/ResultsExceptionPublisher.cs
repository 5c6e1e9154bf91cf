using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Configuration;
using System.Text; // For StringBuilder

using System.Security;
using Microsoft.Win32;

namespace Microsoft.ApplicationBlocks.ExceptionManagement
{
	/// <summary>
	/// A error class for specific catastrophic system exceptions.
	/// </summary>
	[Serializable] 
		public class ResultsError : BaseApplicationException
	{
		///<overloads>Create a new instance of ResultsError.
		///</overloads>		
		public ResultsError()
		{
		}

		///<summary>Create a new instance of ResultsError.
		///</summary>
		///<param name="message">The main exception message.
		///</param>
		public ResultsError(string message) : base(message)
		{
		}

		///<summary>Create a new instance of ResultsError.
		///</summary>
		///<param name="message">The main exception message.
		///</param>
		///<param name="inner">The inner exception.
		///</param>
		public ResultsError(string message, Exception inner) : base(message, inner)
		{
		}

		///<summary>Create a new instance of ResultsError.
		///</summary>
		///<param name="info">A System.Runtime.Serialization.SerializationInfo.
		///</param>
		///<param name="context">A System.Runtime.Serialization.StreamingContext.
		///</param>
		protected ResultsError(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{}
	}

	/// <summary>
	/// Exception publisher that writes to a log file and the event log.
	/// </summary>
	public class ResultsExceptionPublisher : IExceptionPublisher
	{
		#region Constructor

		protected string m_currentDirectory;

		public string getLogDirectory()
		{
			return m_currentDirectory;
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		public ResultsExceptionPublisher()
		{
			// The install folder is read from HKCU. If the key or value is missing,
			// m_currentDirectory stays null, and any registry error is swallowed so the publisher
			// can still be built.
			object clientPath = null;
			RegistryKey rk = Registry.CurrentUser;
			RegistryKey clientKey = null;
			try
			{
				clientKey = rk.OpenSubKey(FENTENIA_REG_KEY);
				//if the SubKey doesnt exist, it will return null.
				if (clientKey != null)
				{
					//get the value

					clientPath = clientKey.GetValue(CLIENT_PATH);
					if(clientPath != null)
						m_currentDirectory = clientPath.ToString();

					//close the subkeys
					clientKey.Close();
					rk.Close();
				}
			}
			catch
			{
				//This code is intended to ensure that any exception caused by the publisher
				// won't break operations of the program.
			}

			// The mode check applies here (false), so a file name from configuration is used only
			// when exception management is switched On. Otherwise the default ResultsLog.log is
			// kept.
			string fileLogName = GetFileLogNameFromConfiguration(false);
			if(fileLogName != null && fileLogName.Length > 0)
				m_fileLogName = fileLogName;
		}

		#endregion
		#region GetFileLogNameFromConfiguration

		/// <summary>
		/// This returns the first non-empty fileLogName across all publishers. It returns null when
		/// none is found or when reading the configuration throws. Passing true ignores whether the
		/// mode is Off.
		/// </summary>
		public static string GetFileLogNameFromConfiguration(bool ignoreMode)
		{
			try
			{
				//see if our publisher is in the configuration file
				if(ConfigurationManager.GetSection(EXCEPTIONMANAGEMENT_CONFIG_SECTION) != null)
				{
					//we have to read the configuration manually because we are not actually hooked into the pipeline, we are just called from it
					ExceptionManagementSettings settings = (ExceptionManagementSettings) 
						ConfigurationManager.GetSection(EXCEPTIONMANAGEMENT_CONFIG_SECTION);

					//check to see if the system is turned on
					if(settings.Mode == ExceptionManagementMode.On || ignoreMode)
					{
						//make sure we have some publishers defined
						if(settings.Publishers != null && settings.Publishers.Count > 0)
						{
							foreach(PublisherSettings pSettings in settings.Publishers)
							{
								if(pSettings.OtherAttributes[ATTRIBUTE_FILE_LOG_NAME] != null &&
									pSettings.OtherAttributes[ATTRIBUTE_FILE_LOG_NAME].Length > 0)
								{
									return pSettings.OtherAttributes[ATTRIBUTE_FILE_LOG_NAME];
								}
							}
						}
					}
				}
			}
			catch
			{
				//This code is intended to ensure that any exception caused by the publisher
				// won't break operations of the program.  In certain corner cases this
				// can be a problem - e.g., stack overflow, security exception (this code
				// institute a FileIOPermision demand).
			}

			return null;
		}

		#endregion
		#region Constants
		
		protected static ResourceManager resourceManager = new ResourceManager(typeof(ExceptionManager).Namespace + ".ExceptionManagerText", Assembly.GetAssembly(typeof(ExceptionManager)));
		
		public static readonly string FENTENIA_REG_KEY = @"Software\LorraTia\Fentenia Attorney";
		public const string CLIENT_PATH = "ClientInstallDir";
		public const string LOG_DIR = "ResultsLogs";

		protected const string ATTRIBUTE_FILE_LOG_NAME = "fileLogName";
		protected const string ATTRIBUTE_EVENT_LOG_NAME = "eventLogName";
		protected const string TEXT_SEPARATOR = "*********************************************";

		protected static readonly string EXCEPTIONMANAGER_NAME = typeof(ExceptionManager).Name;
		protected const string EXCEPTIONMANAGEMENT_CONFIG_SECTION = "exceptionManagement";

		protected string m_fileLogName = "ResultsLog.log";
		protected string m_eventLogName = "Fentenia Attorney";
		
		//thread safe lock for log file manipulation
		protected static object logFileLock = new object();

		#endregion
		#region GetLogFileName

		public string GetLogFileName()
		{
			return GetLogFileName(m_fileLogName);
		}

		public string GetLogFileName(string fileName)
		{
			return GetLogFileName(fileName, true);
		}

		public string GetLogFileName(string fileName, bool includeDate)
		{

			string justFileName = Path.GetFileNameWithoutExtension(fileName);
			string fileExtension = Path.GetExtension(fileName);
			string datePart = String.Empty;
			string logDirectory = Path.GetTempPath();

			if(includeDate)
			{
				DateTime now = DateTime.Now.Date;
				// The date suffix makes a new file each day, e.g. ResultsLog.log becomes
				// ResultsLog_Jan_05_2024.log. The month name follows the current culture.
				datePart = now.ToString("_MMM_dd_yyyy");
			}

			// The folder check and the returned path join the temp path and LOG_DIR directly,
			// which relies on Path.GetTempPath ending with a separator. CreateDirectory is a no-op
			// when the folder already exists.
			if(!Directory.Exists(logDirectory + LOG_DIR))
				Directory.CreateDirectory(logDirectory + LOG_DIR + Path.DirectorySeparatorChar);

			return logDirectory + LOG_DIR + Path.DirectorySeparatorChar + justFileName + datePart + fileExtension;
		}

		#endregion
		#region DeleteOldLogFiles

		public void DeleteOldLogFiles(int dateOffset)
		{
			try
			{
				string logDirectory = Path.GetTempPath() + LOG_DIR;
				DeleteOldLogFiles(logDirectory, dateOffset);
			}
			catch (Exception e)
			{
				try
				{
					ExceptionManager.Publish(new ResultsWarning("[MicrosoftException]FenteniaExceptionPublisher:DeleteOldLogFiles()", e));
				}
				catch
				{
				}
			}
		}

		protected void DeleteOldLogFiles(string directoryName, int dateOffset)
		{
			lock(logFileLock)
			{
				if(Directory.Exists(directoryName))
				{
					// A failure on one file is published as a warning and the loop carries on with
					// the rest. A warning logged here can itself go through AddToLogFile, which
					// takes the same lock again; that works because the lock is reentrant on the
					// same thread.
					foreach(string curFile in Directory.GetFiles(directoryName))
					{
						try
						{
							FileInfo curFileInfo = new FileInfo(curFile);
							// Attributes are reset to Normal before the age check, so a read-only
							// file can still be deleted. Every file is touched, whether or not it
							// is old enough to delete.
							curFileInfo.Attributes = FileAttributes.Normal;
							DateTime lastModified = curFileInfo.LastWriteTime.Date;
							DateTime now = DateTime.Now.Date;

							// Both sides are whole dates, so a dateOffset of 7 on the 10th keeps
							// files last written on the 3rd and deletes those from the 2nd or
							// earlier. A dateOffset of 0 deletes everything written before today.
							if(DateTime.Compare(lastModified , now.AddDays(-dateOffset)) < 0)
								curFileInfo.Delete();
						}
						catch (Exception e)
						{
							try
							{
								ExceptionManager.Publish(new ResultsWarning("[MicrosoftException]FenteniaExceptionPublisher:DeleteOldLogFiles()", e));
							}
							catch
							{
							}
						}
					}

					// Subfolders are cleaned recursively while the lock is already held. Only
					// files are removed; empty folders are left in place.
					foreach(string curDirectory in Directory.GetDirectories(directoryName))
					{
						DeleteOldLogFiles(curDirectory, dateOffset);
					}
				}
			}
		}

		#endregion
		#region AddToLogFile

		protected void AddToLogFile(string fileName, string stuffToAdd)
		{
			//resiliancy for opening file for writing (known framework bug for single thread access) 
			lock(logFileLock)
			{
				// Each write is tried up to three times, with a 100 ms pause after each failure,
				// so a locked file can block the caller for about 300 ms while it holds the lock.
				// If all three tries fail, nothing is thrown and the last error is kept in
				// lastLogToFileException.
				for(int retryCount = 3; retryCount > 0; retryCount--)
				{
					try
					{
						using (FileStream fs = File.Open(fileName, FileMode.Append, FileAccess.Write))
						{
							using (StreamWriter sw = new StreamWriter(fs))
							{
								sw.WriteLine(stuffToAdd);
							}
						}

						// These statics are shared by every publisher instance. They are set while
						// the lock is held, but the getters read them without it.
						lastUsedLogFileName = fileName;
						lastLogToFileException = null;

						//it worked fine, get out
						return;
					}
					catch(Exception e)
					{
						//keep track of this soo the user can get it without having to handle the exception
						lastLogToFileException = e;
						//give it a little while to give other threads te chance to close the file
						System.Threading.Thread.Sleep(100);
					}
				}
			}
		}

		private static string lastUsedLogFileName = "";
		
		public static string GetLastUsedLogFileName()
		{
			return lastUsedLogFileName;
		}

		private static Exception lastLogToFileException = null;

		public static Exception GetLastLogToFileException()
		{
			return lastLogToFileException;
		}

		#endregion
		#region WriteToLog
		
		protected void WriteToLog(string entry, EventLogEntryType type)
		{
			//Add it to the NT Event Log (before Vista only).
			if (Environment.OSVersion.Version.Major < 6)
			{
				try
				{
					// The same lock that guards the log files also serialises event log writes, so
					// a slow event log write delays file logging too.
					lock(logFileLock)	//Rather not have more than one thread clawing at the Event Log.
						EventLog.WriteEntry(m_eventLogName, entry, type);
				}
				catch (Exception e)
				{
					// When the event log write fails, the failure is republished as a
					// ResultsInformation. That type takes only the file branch of Publish, so it
					// does not loop back here. The publisher's own file and event log names are
					// handed on as configSettings.
					ResultsInformation eventLogDenied = new ResultsInformation(string.Format(resourceManager.GetString("RES_DEFAULTPUBLISHER_EVENTLOG_DENIED"), this.m_eventLogName), e);
					NameValueCollection configSettings = new NameValueCollection();
					configSettings.Add(ATTRIBUTE_FILE_LOG_NAME, m_fileLogName);
					configSettings.Add(ATTRIBUTE_EVENT_LOG_NAME, m_eventLogName);
					((IExceptionPublisher)this).Publish(eventLogDenied, null, configSettings);
				}
			}
		}

		#endregion
	//********************************************************************
		#region VerifyValidSource

		protected void VerifyValidSource()
		{
			//check the registry to make sure we can enter into the Application Event Log (before Vista only)
			if (Environment.OSVersion.Version.Major < 6)
			{
				try
				{
					// Creating an event source needs administrative rights. Without them the
					// SecurityException is rethrown to the caller of Publish.
					if (!EventLog.SourceExists(this.m_eventLogName))
						EventLog.CreateEventSource(this.m_eventLogName, this.m_eventLogName);
				}
				catch (SecurityException e)
				{
					// The resource text is formatted with the event log name, so it needs a {0}
					// placeholder.
					throw new SecurityException(string.Format(resourceManager.GetString("RES_DEFAULTPUBLISHER_EVENTLOG_DENIED"), this.m_eventLogName), e);
				}

				//open the two registry keys that will be changed; a "Sources" list is only written
				//	where the key has none, so the sources already registered stay.
				try
				{
					using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(@"System\CurrentControlSet\Services\EventLog\" + this.m_eventLogName))
					{
						rk.SetValue("Retention", 0);
						if (rk.GetValue("Sources") == null)
							rk.SetValue("Sources", new string[0]);
					}

					using (RegistryKey defEventLog = Registry.LocalMachine.CreateSubKey(@"System\CurrentControlSet\Services\EventLog\Application"))
					{
						defEventLog.SetValue("Retention", 0);
						if (defEventLog.GetValue("Sources") == null)
							defEventLog.SetValue("Sources", new string[0]);
					}
				}
				catch (Exception x)
				{
					// A failure to update the registry is written straight to the file log and not
					// rethrown.
					x.GetHashCode();	//Just something to satisfy Code Analysis, 
										//which actually doesn't like an empty catch block
					AddToLogFile(GetLogFileName(), x.Message + Environment.NewLine + x.StackTrace);
				}
			}
		}

		#endregion
	//********************************************************************

		#region IExceptionPublisher Members

		void IExceptionPublisher.Publish(Exception exception, NameValueCollection additionalInfo, NameValueCollection configSettings)
		{
			// The following exception is thrown if there is no exception object available to publish.  // This shouldn't rarely (if ever) happen.
			if (exception == null)
				throw new ArgumentNullException("exception");

			//Apply the configSettings
			if (configSettings != null)
			{
				// Both attributes are required whenever configSettings is given, and each one read
				// replaces the value taken from the constructor or the defaults.
				if(configSettings[ATTRIBUTE_FILE_LOG_NAME] != null && configSettings[ATTRIBUTE_FILE_LOG_NAME].Length > 0)
					m_fileLogName = configSettings[ATTRIBUTE_FILE_LOG_NAME];
				else
					throw new ApplicationException("[app.config] <exceptionManagement><publisher> block is missing a \"fileName\" attribute");

				if(configSettings[ATTRIBUTE_EVENT_LOG_NAME] != null && configSettings[ATTRIBUTE_EVENT_LOG_NAME].Length > 0)
					m_eventLogName = configSettings[ATTRIBUTE_EVENT_LOG_NAME];
				else
					throw new ApplicationException("[app.config] <exceptionManagement><publisher> block is missing an \"eventLogName\" attribute");
			}
			else
				throw new ArgumentNullException("configSettings");

			// ResultsInformation goes only to the file log. It never reaches the event log.
			if (exception is ResultsInformation)
			{
				StringBuilder message = new StringBuilder();
				message.AppendFormat("{0}{0}ResultsInformation:{0}", Environment.NewLine);

				if (additionalInfo != null)
				{
					message.AppendFormat("{0}Context:", Environment.NewLine);
					foreach (string key in additionalInfo)
					{
						message.AppendFormat("{0}{1}: {2}",Environment.NewLine,key,additionalInfo.Get(key));
					}
				}
				message.AppendFormat("{0}{0}Content:{0}{1}{0}",Environment.NewLine,exception.Message,Environment.NewLine);

				AddToLogFile(GetLogFileName(), message.ToString());
			}
				
			// You cann fiter what exception the publisher should or should not persist...
			// This is usefull in cases where you donot want to overload the persisted medium...
			// eg. A SqlException is suffered in the database or an informational object is to be considered
			// informational in nature and is not to be persisted
			if (exception is ResultsError || !exception.GetType().IsSubclassOf(typeof(BaseApplicationException)) )
			{
				//check to see if this log source exists, if not create it the log MAY not exists as described
				//	in MSDN Knowledge base 318443.  In these cases we need to create the log and then create the key
				//	if no other sources exist for the log to security prevents us from deleting the log.
				VerifyValidSource();

				// Create the exception message and another message for the Inner exceptions.
				// Additional constextual information is also appended.

				StringBuilder message = new StringBuilder();

				if (additionalInfo != null)
				{
					message.AppendFormat("{0}ResultsError: {0}{1}{0}Context:", Environment.NewLine, TEXT_SEPARATOR);
					foreach (string key in additionalInfo)
					{
						message.AppendFormat("{0}{1}: {2}",Environment.NewLine,key,additionalInfo.Get(key));
					}
				}

				if (exception == null)
					message.AppendFormat("{0}{0}No Exception object has been provided.{0}", Environment.NewLine);
				else
				{
					Exception currentException = exception;
					int index = 1;		//Initialized at the outer exception and incremented for each inner exception.

					// The loop walks the InnerException chain and numbers each level from 1,
					// outermost first.
					do
					{
						//Display inner exception information
						message.AppendFormat("{0}{0}{1}) Exception Information{0}{2}", Environment.NewLine, index.ToString(), TEXT_SEPARATOR);
						message.AppendFormat("{0}Exception Type: {1}", Environment.NewLine, currentException.GetType().FullName);
			

						//Get list of the exception's properties (via reflection)
						foreach (PropertyInfo property in currentException.GetType().GetProperties())
						{
							// Only Message, HelpLink and AdditionalInformation are written out.
							// Every other public property is skipped.
							if (property.Name != "InnerException" && property.Name != "StackTrace")	//Don't want either of these properties (Stack Trace is output later).
							{
								//Add additional information (from BaseApplicationException)
								//	to log.
								if (property.Name == "AdditionalInformation" && currentException is BaseApplicationException)										
								{
									if (property.GetValue(currentException,null) != null)
									{
										NameValueCollection realAdditionalInfo = (NameValueCollection)property.GetValue(currentException, null);	
										if (realAdditionalInfo.Count > 0)
										{
											message.AppendFormat("{0}AdditionalInformation:",Environment.NewLine);
											for (int i = 0; i < realAdditionalInfo.Count; i++)
											{
												message.AppendFormat("{0}{1}: {2}", Environment.NewLine, realAdditionalInfo.GetKey(i), realAdditionalInfo[i]);
											}
										}
									}
								}	
								else if (property.Name == "Message" || property.Name == "HelpLink")
								{
									message.AppendFormat("{0}{1}: {2}", Environment.NewLine, property.Name, property.GetValue(currentException,null));
								}								
							}
						}//foreach
						
						if (currentException.StackTrace != null)
						{
							message.AppendFormat("{0}{0}StackTrace Information{0}{1}", Environment.NewLine, TEXT_SEPARATOR);
							message.AppendFormat("{0}{1}", Environment.NewLine, currentException.StackTrace);
						}

						currentException = currentException.InnerException;
						index++;

					} while (currentException != null);
				}//else

				//Add to the Text File
				AddToLogFile(GetLogFileName(), message.ToString());
				
				//Add it to the NT Event Log.
				WriteToLog(message.ToString(), EventLogEntryType.Error);
			}

			if (exception is ResultsWarning)
			{
				VerifyValidSource();
				StringBuilder message = new StringBuilder();

				if (additionalInfo != null)
				{
					message.AppendFormat("{0}ResultsWarning{0}", Environment.NewLine);
					message.AppendFormat("{0}Context:", Environment.NewLine);
					foreach (string key in additionalInfo)
					{
						message.AppendFormat("{0}{1}: {2}",Environment.NewLine,key,additionalInfo.Get(key));
					}
				}
				// The warning body uses exception.ToString(), which already includes inner
				// exceptions and stack traces.
				message.AppendFormat("{0}{0}Exception Information{0}{1}" , Environment.NewLine, exception.ToString());

				//Add to the Text File
				AddToLogFile(GetLogFileName(), message.ToString());

				//Add it to the NT Event Log.
				WriteToLog(message.ToString(), EventLogEntryType.Warning);
			}
		}

		public static string GetFullLogDirectory(bool create)
		{
			return GetFullLogDirectory(string.Empty, create);
		}

		public static string GetFullLogDirectory(string subDirectory, bool create)
		{
			// The result always ends with a separator. An empty or null subDirectory gives the
			// base log folder.
			string fullLogDirectory = Path.GetTempPath() + LOG_DIR + Path.DirectorySeparatorChar;

			if(subDirectory != null && subDirectory.Length > 0)
				fullLogDirectory += subDirectory + Path.DirectorySeparatorChar;

			if(create && !Directory.Exists(fullLogDirectory))
				Directory.CreateDirectory(fullLogDirectory);

			return fullLogDirectory;
		}

		#endregion
	}

	///<summary>
	///An informational event, it is not mearnt to be thrown.  It is used to persist normal events to the log
	///</summary> 
	[Serializable]
		public class ResultsInformation : BaseApplicationException
	{
		///<overloads>Create a new instance of ResultsInformation.
		///</overloads>		
		public ResultsInformation()
		{
		}

		///<summary>Create a new instance of ResultsInformation.
		///</summary>
		///<param name="message">The main exception message.
		///</param>
		public ResultsInformation(string message) : base(message)
		{
		}

		///<summary>Create a new instance of ResultsInformation.
		///</summary>
		///<param name="message">The main exception message.
		///</param>
		///<param name="inner">The inner exception.
		///</param>
		public ResultsInformation(string message, Exception inner) : base(message, inner)
		{
		}

		///<summary>Create a new instance of ResultsInformation.
		///</summary>
		///<param name="info">A System.Runtime.Serialization.SerializationInfo.
		///</param>
		///<param name="context">A System.Runtime.Serialization.StreamingContext.
		///</param>
		protected ResultsInformation(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{}
	}
	///<summary>
	///A warning, logged to the log file and the event log.
	///</summary> 
	[Serializable]
	public class ResultsWarning : BaseApplicationException
	{
		///<overloads>Create a new instance of ResultsWarning.
		///</overloads>		
		public ResultsWarning()
		{
		}

		///<summary>Create a new instance of ResultsWarning.
		///</summary>
		///<param name="message">The main exception message.
		///</param>
		public ResultsWarning(string message) : base(message)
		{
		}

		///<summary>Create a new instance of ResultsWarning.
		///</summary>
		///<param name="message">The main exception message.
		///</param>
		///<param name="inner">The inner exception.
		///</param>
		public ResultsWarning(string message, Exception inner) : base(message, inner)
		{
		}

		///<summary>Create a new instance of ResultsWarning.
		///</summary>
		///<param name="info">A System.Runtime.Serialization.SerializationInfo.
		///</param>
		///<param name="context">A System.Runtime.Serialization.StreamingContext.
		///</param>
		protected ResultsWarning(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{}
	}
}
