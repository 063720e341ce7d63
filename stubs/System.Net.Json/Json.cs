// Stand-in for the outside System.Net.Json library, which NuGet does not serve: only the
// members that SoftwareUsageReporter.Send calls. Newtonsoft.Json writes the JSON text.
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Net.Json
{
    public static class JsonUtility
    {
        public static bool GenerateIndentedJsonText = true;
    }

    /// <summary>
    /// A JSON value; its name is used when it stands inside an object.
    /// </summary>
    public abstract class JsonObject
    {
        public string Name;

        internal abstract JToken ToToken();

        public override string ToString()
        {
            return ToToken().ToString(JsonUtility.GenerateIndentedJsonText ? Formatting.Indented : Formatting.None);
        }
    }

    public class JsonStringValue : JsonObject
    {
        string value;

        public JsonStringValue(string name, string value)
        {
            Name = name;
            this.value = value;
        }

        internal override JToken ToToken()
        {
            return new JValue(value);
        }
    }

    public class JsonNumericValue : JsonObject
    {
        double value;

        public JsonNumericValue(string name, double value)
        {
            Name = name;
            this.value = value;
        }

        internal override JToken ToToken()
        {
            // Whole numbers are written without a decimal point.
            if (value == Math.Floor(value))
                return new JValue((long)value);
            return new JValue(value);
        }
    }

    /// <summary>
    /// A JSON object or array holding the values added to it.
    /// </summary>
    public abstract class JsonCollection : JsonObject
    {
        protected List<JsonObject> items = new List<JsonObject>();

        public void Add(JsonObject item)
        {
            items.Add(item);
        }
    }

    public class JsonObjectCollection : JsonCollection
    {
        public JsonObjectCollection()
        {
        }

        public JsonObjectCollection(string name)
        {
            Name = name;
        }

        internal override JToken ToToken()
        {
            var obj = new JObject();
            foreach (var item in items)
                obj.Add(item.Name, item.ToToken());
            return obj;
        }
    }

    public class JsonArrayCollection : JsonCollection
    {
        public JsonArrayCollection()
        {
        }

        public JsonArrayCollection(string name)
        {
            Name = name;
        }

        internal override JToken ToToken()
        {
            var array = new JArray();
            foreach (var item in items)
                array.Add(item.ToToken());
            return array;
        }
    }
}
