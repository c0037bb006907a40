/*
 * Saves and reads string values by key, and deletes all application data.
 */
namespace FennoNo.RogerClient.Application.Shared.SecureStorage;
public interface IStorage
{
	void Save(string key, string content);
	bool TryGetValue(string key, out string value);
	void DeleteApplicationData();
}
