/*
 * Turns any object into a JSON string using Newtonsoft.Json's default settings.
 */
using Newtonsoft.Json;

namespace FennoNo.RogerClient.Application.Shared.IpcApi
{
    public static class Helper
    {
        public static string Serialize<T>(T obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }
}
