/*
 * Keeps the session service's public operations reachable by reflection in trimmed builds. The
 * DynamicDependency attributes tell the trimmer to retain each listed method on the generic
 * interface and on its abstract implementation. The module initializer passes both open generic
 * types to ReflectionTypes.Register as soon as the assembly's module is loaded.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using SolmeTix.Trimming;

namespace SolmeTix.Generated;

internal static class ReflectionRegistration
{
	/// <summary>
	/// The `1 suffix is the metadata name for a type with one generic parameter, so these strings
	/// name the open generic types.
	/// </summary>
	[DynamicDependency("Login", "SolmeTix.Session.ISessionService`1", "SolmeTix.Session")]
	[DynamicDependency("RestoreAuthorization", "SolmeTix.Session.ISessionService`1", "SolmeTix.Session")]
	[DynamicDependency("LoginAsDemo", "SolmeTix.Session.ISessionService`1", "SolmeTix.Session")]
	[DynamicDependency("GetOrRefreshToken", "SolmeTix.Session.ISessionService`1", "SolmeTix.Session")]
	[DynamicDependency("RefreshToken", "SolmeTix.Session.ISessionService`1", "SolmeTix.Session")]
	[DynamicDependency("Logout", "SolmeTix.Session.ISessionService`1", "SolmeTix.Session")]
	[DynamicDependency("ForceLogout", "SolmeTix.Session.ISessionService`1", "SolmeTix.Session")]
	[DynamicDependency("Login", "SolmeTix.Session.SessionService`1", "SolmeTix.Session")]
	[DynamicDependency("LoginAsDemo", "SolmeTix.Session.SessionService`1", "SolmeTix.Session")]
	[DynamicDependency("Logout", "SolmeTix.Session.SessionService`1", "SolmeTix.Session")]
	[DynamicDependency("ForceLogout", "SolmeTix.Session.SessionService`1", "SolmeTix.Session")]
	[DynamicDependency("RefreshToken", "SolmeTix.Session.SessionService`1", "SolmeTix.Session")]
	[DynamicDependency("GetOrRefreshToken", "SolmeTix.Session.SessionService`1", "SolmeTix.Session")]
	[DynamicDependency("RestoreAuthorization", "SolmeTix.Session.SessionService`1", "SolmeTix.Session")]
	[ModuleInitializer]
	internal static void Initialize()
	{
		// Passing true makes Type.GetType throw instead of returning null when the
		// assembly-qualified name cannot be resolved, so a renamed type fails at module load.
		ReflectionTypes.Register(Type.GetType("SolmeTix.Session.ISessionService`1, SolmeTix.Session", true));
		ReflectionTypes.Register(Type.GetType("SolmeTix.Session.SessionService`1, SolmeTix.Session", true));
	}
}
