/*
 * Reads a whole heartbeat packet into CIDObject<IDentifierHeartbeat> for
 * Serialization.CIDObjectFromJson.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;

namespace CollectingIDentifier.Json
{
    public class CIDidentifierHeartbeatSerializableConverter : CustomCreationConverter<CIDObject<IDentifierHeartbeat>> 
    {
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // The current object is buffered into a JObject, and a reader over it is handed to
            // Populate. Populate fills the new envelope's members by name, with parameters read as
            // IDentifierHeartbeat.
            JObject jObject = JObject.Load(reader);

            var target = new CIDObject<IDentifierHeartbeat>();
            serializer.Populate(jObject.CreateReader(), target);

            return target;
        }

        public override CIDObject<IDentifierHeartbeat> Create(Type objectType)
        {
            return new CIDObject<IDentifierHeartbeat>();
        }

     
    }
}
