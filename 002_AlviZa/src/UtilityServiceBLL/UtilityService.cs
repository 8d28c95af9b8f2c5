using Newtonsoft.Json;

namespace AlviZa.UtilityServiceBLL
{
    public class UtilityService
    {
        /// <summary>The JSON read as T, or the fallback when it is no such JSON (a plain-text error, say).</summary>
        public T TryDeserializeObjectOrAssignDefault<T>(string json, T fallback)
        {
            try
            {
                T value = JsonConvert.DeserializeObject<T>(json ?? "");
                return value == null ? fallback : value;
            }
            catch (JsonException)
            {
                return fallback;
            }
        }
    }
}
