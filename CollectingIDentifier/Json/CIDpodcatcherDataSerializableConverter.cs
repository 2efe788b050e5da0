/*
 * Reads a whole podcatcherdata packet into CIDObject<PodcatcherData> for
 * Serialization.CIDObjectFromJson.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;

namespace CollectingIDentifier.Json
{
    public class CIDpodcatcherDataSerializableConverter : CustomCreationConverter<CIDObject<PodcatcherData>>
    {
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // The object is buffered into a JObject, and Populate fills the new envelope by member
            // name, with parameters read as PodcatcherData.
            JObject jObject = JObject.Load(reader);

            var target = new CIDObject<PodcatcherData>(); 
            serializer.Populate(jObject.CreateReader(), target);
            
            return target;
        }

        public override CIDObject<PodcatcherData> Create(Type objectType)
        {
            return new CIDObject<PodcatcherData>();
        }
    }
}
