// Stand-in for the maker's client library: the exception thrown for every error the API reports.

namespace Dalrivia.Client.Api.Exception
{
	public class CSystemException : System.Exception
	{
		public CSystemException(string message) : base(message)
		{
		}

		public CSystemException(string message, System.Exception inner) : base(message, inner)
		{
		}
	}
}
