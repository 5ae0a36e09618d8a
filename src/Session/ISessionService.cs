/*
 * Contract for a single login session whose payload is a reference type T. It offers several ways
 * to log in or restore a session, exposes token and expiry state, provides refresh and logout
 * operations, and raises events announcing each change.
 */
using SolmeTix.Trimming;
using System.Security;

namespace SolmeTix.Session;


public interface ISessionService<T> where T : class
{
	#region Factory
	string? AuthentificatedAuthType { get; }
	#endregion
	
	#region Вход и Выход
	
	Task Login(string login, SecureString password, CancellationToken token = default);

	Task Login(string authType, CancellationToken token = default);

	Task Login(string authType, string login, SecureString password, CancellationToken token);

	Task Login(CancellationToken token = default);

	Task<bool> RestoreAuthorization(CancellationToken token = default);

	Task<bool> RestoreAuthorization(T data, CancellationToken token = default);
	
	Task LoginAsDemo(CancellationToken token = default);
	
	#endregion
	
	#region Данные аккаутна
	
	SecureString? Token { get; }
	
	Task<SecureString?> GetOrRefreshToken(CancellationToken token = default);
	
	T? Data { get; }
	
	bool IsDemo { get; }
	
	bool IsAutentificated { get; }
	
	bool IsExpired { get; }
	
	bool IsRefreshable { get; }
	
	/// <summary>
	/// When set, the implementation follows a failed Logout with ForceLogout, so local state is
	/// still cleared.
	/// </summary>
	bool ForceLogoutIfLogoutFailedEnabled { get; set; }
	#endregion
	

	DateTime? ExpirationDate { get; }
	
	/// <summary>
	/// Null means the session never expires; in the implementation, setting a non-null value also
	/// re-arms a running expiration timer.
	/// </summary>
	TimeSpan? LifeTimeDuration { get; set; }

	DateTime? AuthorizationTime { get; }

	bool ExpirationTimerEnabled { get; set; }
	
	#region Операции с запросами



	Task RefreshToken(CancellationToken token = default);

	Task Logout(CancellationToken token = default);

	/// <summary>
	/// Takes no token: the implementation clears the session without a backend call and cannot be
	/// cancelled.
	/// </summary>
	Task ForceLogout();

	#endregion

	#region Events

	[KeepForReflection] event Action<SecureString, T?>? Authentificated;

	[KeepForReflection] event Action<SecureString>? Refreshed;

	[KeepForReflection] event Action? Logouted;

	[KeepForReflection] event Action? Expired;

	#endregion
}
