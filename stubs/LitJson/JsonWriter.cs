// Stand-in for LitJson's JsonWriter: only the type that the vendored IJsonWrapper and JsonMapper delegates name.
namespace LitJson
{
    public class JsonWriter
    {
    }
}
