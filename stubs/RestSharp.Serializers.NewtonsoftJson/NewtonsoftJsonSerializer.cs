// Stand-in for the package RestSharp.Serializers.NewtonsoftJson, which is served here only in its
// build for RestSharp 108. It adds UseNewtonsoftJson() to the SerializerConfig of RestSharp 114:
// JSON bodies are written and read with Newtonsoft.Json, so [JsonProperty] names are honoured.
using Newtonsoft.Json;

namespace RestSharp.Serializers.NewtonsoftJson
{
    public static class SerializerConfigExtensions
    {
        public static SerializerConfig UseNewtonsoftJson(this SerializerConfig config)
        {
            return config.UseSerializer(() => new NewtonsoftJsonSerializer());
        }
    }

    public class NewtonsoftJsonSerializer : IRestSerializer, ISerializer, IDeserializer
    {
        public ContentType ContentType { get; set; } = ContentType.Json;

        public ISerializer Serializer => this;

        public IDeserializer Deserializer => this;

        public string[] AcceptedContentTypes => ContentType.JsonAccept;

        public SupportsContentType SupportsContentType => contentType => contentType.Value.Contains("json");

        public DataFormat DataFormat => DataFormat.Json;

        public string Serialize(Parameter parameter) => Serialize(parameter.Value);

        public string Serialize(object obj) => obj == null ? null : JsonConvert.SerializeObject(obj);

        public T Deserialize<T>(RestResponse response)
        {
            return response.Content == null ? default : JsonConvert.DeserializeObject<T>(response.Content);
        }
    }
}
