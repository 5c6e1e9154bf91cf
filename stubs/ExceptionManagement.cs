// Stand-in for Microsoft's Exception Management Application Block, which NuGet does not serve.
// It holds only the members that src/ calls: the base exception, the publisher interface, the
// configuration section and its handler, and ExceptionManager.Publish.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Runtime.Serialization;
using System.Xml;

namespace Microsoft.ApplicationBlocks.ExceptionManagement
{
	#region BaseApplicationException

	///<summary>
	///The base of the application's own exceptions; it carries a collection of additional information.
	///</summary>
	[Serializable]
	public class BaseApplicationException : ApplicationException
	{
		private NameValueCollection m_additionalInformation = new NameValueCollection();

		public BaseApplicationException()
		{
		}

		public BaseApplicationException(string message) : base(message)
		{
		}

		public BaseApplicationException(string message, Exception inner) : base(message, inner)
		{
		}

		protected BaseApplicationException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		///<summary>Key/value information that the publishers write with the exception.</summary>
		public NameValueCollection AdditionalInformation
		{
			get { return m_additionalInformation; }
		}
	}

	#endregion
	#region IExceptionPublisher

	///<summary>
	///A publisher that the ExceptionManager creates from the configuration and hands each exception.
	///</summary>
	public interface IExceptionPublisher
	{
		void Publish(Exception exception, NameValueCollection additionalInfo, NameValueCollection configSettings);
	}

	#endregion
	#region Settings

	public enum ExceptionManagementMode
	{
		Off,
		On
	}

	///<summary>
	///The &lt;exceptionManagement&gt; section: its mode and its publishers.
	///</summary>
	public class ExceptionManagementSettings
	{
		private ExceptionManagementMode m_mode = ExceptionManagementMode.On;
		private List<PublisherSettings> m_publishers = new List<PublisherSettings>();

		public ExceptionManagementMode Mode
		{
			get { return m_mode; }
			set { m_mode = value; }
		}

		public List<PublisherSettings> Publishers
		{
			get { return m_publishers; }
		}
	}

	///<summary>
	///One &lt;publisher&gt; element: the assembly and type to create, and every other attribute.
	///</summary>
	public class PublisherSettings
	{
		private string m_assemblyName;
		private string m_typeName;
		private NameValueCollection m_otherAttributes = new NameValueCollection();

		public string AssemblyName
		{
			get { return m_assemblyName; }
			set { m_assemblyName = value; }
		}

		public string TypeName
		{
			get { return m_typeName; }
			set { m_typeName = value; }
		}

		public NameValueCollection OtherAttributes
		{
			get { return m_otherAttributes; }
		}
	}

	///<summary>
	///Reads &lt;exceptionManagement mode="on|off"&gt; with its &lt;publisher assembly="" type="" .../&gt; children.
	///</summary>
	public class ExceptionManagerSectionHandler : IConfigurationSectionHandler
	{
		public object Create(object parent, object configContext, XmlNode section)
		{
			ExceptionManagementSettings settings = new ExceptionManagementSettings();

			XmlAttribute mode = section.Attributes["mode"];
			if (mode != null)
				settings.Mode = (ExceptionManagementMode) Enum.Parse(typeof(ExceptionManagementMode), mode.Value, true);

			foreach (XmlNode node in section.SelectNodes("publisher"))
			{
				PublisherSettings publisher = new PublisherSettings();
				foreach (XmlAttribute attribute in node.Attributes)
				{
					if (attribute.Name == "assembly")
						publisher.AssemblyName = attribute.Value;
					else if (attribute.Name == "type")
						publisher.TypeName = attribute.Value;
					else
						publisher.OtherAttributes.Add(attribute.Name, attribute.Value);
				}
				settings.Publishers.Add(publisher);
			}

			return settings;
		}
	}

	#endregion
	#region ExceptionManager

	///<summary>
	///Hands an exception to every publisher that the configuration names.
	///</summary>
	public sealed class ExceptionManager
	{
		private ExceptionManager()
		{
		}

		public static void Publish(Exception exception)
		{
			ExceptionManagementSettings settings = ConfigurationManager.GetSection("exceptionManagement") as ExceptionManagementSettings;
			if (settings == null || settings.Mode == ExceptionManagementMode.Off)
				return;

			NameValueCollection additionalInfo = new NameValueCollection();
			additionalInfo.Add("MachineName", Environment.MachineName);
			additionalInfo.Add("TimeStamp", DateTime.Now.ToString());

			IAdditionalInfoProvider provider = exception as IAdditionalInfoProvider;
			if (provider != null)
				provider.PublishAdditionalInfo(additionalInfo);

			foreach (PublisherSettings publisherSettings in settings.Publishers)
			{
				IExceptionPublisher publisher = (IExceptionPublisher) Activator.CreateInstance(publisherSettings.AssemblyName, publisherSettings.TypeName).Unwrap();
				publisher.Publish(exception, additionalInfo, publisherSettings.OtherAttributes);
			}
		}
	}

	#endregion
}
