namespace IxmeZo.Mseries.MetadataSrv
{
	/// <summary>
	/// The object that MetadataService publishes over remoting.
	/// </summary>
	public class MetadataServer : System.ComponentModel.Component
	{
		/// <summary>
		/// A well-known object stays reachable for as long as the service runs: no lease.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
