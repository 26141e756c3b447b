/*
 * Stand-in for the RestSharp.Serializers.NewtonsoftJson package, which is served only for RestSharp
 * 108 and doesn't fit the RestSharp 106 API that ApiServiceClient is written against. It gives the
 * 106 client the UseNewtonsoftJson() extension, whose serializer hands the JSON work to
 * Newtonsoft.Json.
 */
using Newtonsoft.Json;
using RestSharp.Serialization;

namespace RestSharp.Serializers.NewtonsoftJson;

public static class NewtonsoftJsonExtensions
{
    public static IRestClient UseNewtonsoftJson(this IRestClient client)
    {
        return client.UseSerializer(() => new NewtonsoftJsonSerializer());
    }
}

public class NewtonsoftJsonSerializer : IRestSerializer
{
    public string[] SupportedContentTypes { get; } = { "application/json", "text/json", "text/x-json", "*+json" };
    public DataFormat DataFormat => DataFormat.Json;
    public string ContentType { get; set; } = "application/json";

    public string Serialize(object obj) => JsonConvert.SerializeObject(obj);
    public string Serialize(Parameter parameter) => Serialize(parameter.Value);
    public T Deserialize<T>(IRestResponse response) => JsonConvert.DeserializeObject<T>(response.Content)!;
}
