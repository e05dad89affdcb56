// Stand-in for LitJson's JsonMapper (the vendored LitJson sources lack it): the two calls both parts make,
// ToObject<T>(string) and ToJson(object), handed on to Newtonsoft.Json (public fields in and out).
using Newtonsoft.Json;

namespace LitJson
{
    public class JsonMapper
    {
        public static T ToObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static string ToJson(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }
}
