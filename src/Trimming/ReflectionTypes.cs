/*
 * Collects registered types in a thread-safe set, where a repeated registration is ignored.
 */
using System.Collections.Concurrent;

namespace SolmeTix.Trimming;

public static class ReflectionTypes
{
	private static readonly ConcurrentDictionary<Type, bool> _types = new();


	public static void Register(Type type)
	{
		_types.TryAdd(type, true);
	}
}
