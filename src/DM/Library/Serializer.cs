/*
 * Writes an object of type T to a file as JSON with Json.NET, replacing the whole file, and reads
 * it back into a T.
 */
using System.IO;
using Newtonsoft.Json;

namespace DM.Library
{
    public static class Serializer<T>
    {
        public static void SerializeAsJson(string path, T obj)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(obj));
        }

        public static T DeSerializeAsJson(string path)
        {
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
        }
    }
}
