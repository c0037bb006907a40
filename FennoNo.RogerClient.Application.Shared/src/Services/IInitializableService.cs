namespace FennoNo.RogerClient.Application.Shared.Services;

/// <summary>
/// The interface should be implemented if service needs to be initialized during its registration
/// </summary>
/// 
public interface IInitializableService
{
	/// <summary>
	/// Synchronous, and no matching teardown method is declared.
	/// </summary>
	void Initialize();
}
