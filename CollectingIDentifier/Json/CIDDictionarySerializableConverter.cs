/*
 * Newtonsoft converter that reads JSON objects into plain string-keyed dictionaries rather than
 * JObject values. Serialization uses it to peek at packetType before choosing the real target
 * type.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;

namespace CollectingIDentifier.Json
{
    public class CIDDictionarySerializableConverter : CustomCreationConverter<IDictionary<string, object>>
    {
        public override IDictionary<string, object> Create(Type objectType)
        {
            return new Dictionary<string, object>();
        }

        public override bool CanConvert(Type objectType)
        {
            // Accepting object means each nested object value is read through this converter too,
            // so Serialization can cast collectingIDentifier to IDictionary.
            return objectType == typeof(Object) || base.CanConvert(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Objects and nulls go to CustomCreationConverter, which fills the Dictionary returned
            // by Create.
            if (reader.TokenType == JsonToken.StartObject
                || reader.TokenType == JsonToken.Null)
                return base.ReadJson(reader, objectType, existingValue, serializer);

            // if the next token is not an object then fall back on standard deserializer (strings, numbers etc.)
            return serializer.Deserialize(reader);
        }
    }
}
