// Stand-in for the maker's serialization library (not served): JSON through Newtonsoft.Json.
using System.Text;
using Newtonsoft.Json;

namespace Braroro.Elvovia.Libs.Serialization
{
    public interface IJsonSerializer
    {
        string Serialize(object value);
        byte[] SerializeBytes(object value);
        T Deserialize<T>(string value);
        T Deserialize<T>(byte[] value);
    }

    public class JsonSerializer : IJsonSerializer
    {
        // A stored event and its parameters point at each other.
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };

        public string Serialize(object value) => JsonConvert.SerializeObject(value, settings);

        public byte[] SerializeBytes(object value) => Encoding.UTF8.GetBytes(Serialize(value));

        public T Deserialize<T>(string value) => JsonConvert.DeserializeObject<T>(value, settings);

        public T Deserialize<T>(byte[] value) => Deserialize<T>(Encoding.UTF8.GetString(value));
    }
}
