/*
 * Groups a username, password and integer TTL as freely settable properties.
 */
namespace IxroRa.Qvx.QvxLibrary
{
	public class CachedConnectionCredentials
	{
		public string qUsername { get; set; }
		public string qPassword { get; set; }
		public int TTL { get; set; }
	}
}
