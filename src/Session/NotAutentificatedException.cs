/*
 * Exception type thrown by the session service's refresh step for a missing authenticated session;
 * each constructor passes its arguments straight to Exception.
 */
using System.Runtime.Serialization;

namespace SolmeTix.Session;


public class NotAutentificatedException : Exception
{
	public NotAutentificatedException()
	{
	}
	
	
	public NotAutentificatedException(string message) : base(message)
	{
	}
	
	
	public NotAutentificatedException(string message, Exception innerException) : base(message, innerException)
	{
	}
	
	
	protected NotAutentificatedException(SerializationInfo info, StreamingContext context) : base(info, context) { }

}
