/*
 * Exposes three read-only path strings: file path, file name and full path.
 */
namespace FennoNo.RogerClient.Application.Shared.SecureStorage;

public interface IStorageFileProvider
{
	string FilePath { get; }
	string FileName { get; }
	string FullFilePath { get; }
}
