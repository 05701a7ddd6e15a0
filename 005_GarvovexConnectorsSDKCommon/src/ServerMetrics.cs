namespace Garvovex.Connectors.SDK.Common
{
	/// <summary>
	/// Counters can be written only inside the assembly; outside code reads them.
	/// </summary>
	public class ServerMetrics
    {
		/// <summary>
		/// Gets the number of commands that we tried to make.
		/// </summary>
		public int CommandCount { get; internal set; }

		/// <summary>
		/// Gets the number of times that we tried to get a valid command and ended up with an exception.
		/// </summary>
		public int CommandErrorCount { get; internal set; }
		/// <summary>
		/// Gets the number of valid commands that query engine did not end close properly
		/// </summary>
		public int CommandInvalidCount { get; internal set; }
    }
}
