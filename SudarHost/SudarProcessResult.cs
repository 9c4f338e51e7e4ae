namespace SudarHost
{
	/// <summary>
	/// Outcome of a download or decode, with a message for the user.
	/// </summary>
	public class SudarProcessResult
	{
		public enum resultEnum { prSuccess, prError, prCancelled };

		public resultEnum result;
		public string message;

		public SudarProcessResult(resultEnum result, string message)
		{
			this.result = result;
			this.message = message;
		}
	}
}
