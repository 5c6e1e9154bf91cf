namespace Microsoft.ApplicationBlocks.ExceptionManagement
{
	/// <summary>
	/// The IAdditionalInfoProvides provides a set of methods for writing a relvant content to 
	/// a NameValueCollection object.  Relevant content, can be on a per-exception class basis 
	/// (e.g, it would naturally be more portable for SqlException to supply a db instance info)
	/// or stateful exception information specific to a avoid-centric context 
	/// (e.g., a registration validation exception may wish to supply a copy of registration info.)
	/// <br><br>Inheribting from ExceptionManager allows an exception publisher access to the relevant
	/// information at publish-time without that dependency needing to be created by the publisher.
	/// This is a key point which infers that a publisher which uses the IAdditionalinfoProvider instance
	/// data does not have to know anything about the source of the information.
	/// </summary>
	public interface IAdditionalInfoProvider
	{
		/// <summary>
		/// Implementations add their own key/value context to the collection that is passed in, so
		/// it must not be null. Keys they add appear alongside whatever the publisher already
		/// collected.
		/// </summary>
		void PublishAdditionalInfo(System.Collections.Specialized.NameValueCollection additionalInfo);
	}
}
