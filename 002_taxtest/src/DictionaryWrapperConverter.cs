/*
 * Each property of a flat JSON object goes to the target's Add method as its name and its value
 * turned to text, with a null value passed as "". The loop ends on the first token that is not a
 * property name, normally the closing brace. CanConvert accepts any type and writing is switched
 * off, so the converter only reads.
 */
using System;
using Newtonsoft.Json;

namespace taxtest
{
    // Reads a JSON object into a type with Add(key, value), keeping the document's order.
    class DictionaryWrapperConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return true;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            object result = Activator.CreateInstance(objectType);
            while (reader.Read() && reader.TokenType == JsonToken.PropertyName)
            {
                string key = (string)reader.Value;
                reader.Read();
                objectType.GetMethod("Add").Invoke(result, new object[] { key, reader.Value == null ? "" : reader.Value.ToString() });
            }
            return result;
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
