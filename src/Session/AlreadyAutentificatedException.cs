/*
 * Exception raised by the session service when a restore or demo login finds a session already
 * active; each constructor passes its arguments straight to Exception.
 */
using System.Runtime.Serialization;

namespace SolmeTix.Session;


public class AlreadyAutentificatedException : Exception
{
	public AlreadyAutentificatedException()
	{
	}
	
	
	public AlreadyAutentificatedException(string message) : base(message)
	{
	}
	
	
	public AlreadyAutentificatedException(string message, Exception innerException) : base(message, innerException)
	{
	}
	
	
	protected AlreadyAutentificatedException(SerializationInfo info, StreamingContext context) : base(info, context) { }

}
