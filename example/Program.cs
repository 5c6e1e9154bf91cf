using System;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace Example
{
	///<summary>
	///Does the host's part: App.config names the publisher, and ExceptionManager hands it each exception.
	///</summary>
	public class Program
	{
		public static void Main(string[] args)
		{
			string text = string.Join(" ", args);

			ExceptionManager.Publish(new ApplicationException(text, new ResultsError(text)));
			ExceptionManager.Publish(new ResultsWarning(text));
			ExceptionManager.Publish(new ResultsInformation(text));

			Console.WriteLine(ResultsExceptionPublisher.GetLastUsedLogFileName());
		}
	}
}
