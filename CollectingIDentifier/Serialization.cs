/*
 * Holds two JSON readers built on different libraries. Deserialize fills a fixed type with the
 * data-contract serializer and turns any failure into default(T), which Manager uses to spot
 * incomplete packets. CIDObjectFromJson reads the text once into dictionaries with Newtonsoft to
 * find packetType. It then reads the whole text again into the matching CIDObject through its
 * custom converter.
 */
using CollectingIDentifier.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace CollectingIDentifier
{
    public class Serialization
    {
        public T Deserialize<T>(string json)
        {
            try
            {
                // This instance only supplies the runtime type; ReadObject's result replaces it.
                T obj = Activator.CreateInstance<T>();
                MemoryStream ms = new MemoryStream(Encoding.Unicode.GetBytes(json));
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType());
                obj = (T)serializer.ReadObject(ms);
                ms.Close();
                return obj;
            }
            catch (Exception)
            {
                // Any exception, malformed JSON included, ends here, giving null for reference
                // types.
                return default(T);
            }
        }

        /// <summary>
        /// packetType comes back lower-cased for a known type and as "unknown" otherwise; the
        /// returned object is null whenever the type is not recognised.
        /// </summary>
        public IcidObject CIDObjectFromJson(string json, out string packetType)
        {
            try
            {
                //SO: use the CustomCreationConverter because the top level object is json and uses a custom serialization downstream.
                IDictionary<string, object> jsonObj = JsonConvert.DeserializeObject<IDictionary<string, object>>(json, new CIDDictionarySerializableConverter());

                // A null result from the JSON literal null, a non-object collectingIDentifier or a
                // non-string packetType throws and lands in the catch.
                if (jsonObj.ContainsKey("collectingIDentifier"))
                {
                    if (((IDictionary<string, object>)jsonObj["collectingIDentifier"]).ContainsKey("packetType"))
                    {
                        // Lower-casing lets IdentifierHeartbeat and identifierheartbeat both match
                        // the cases below.
                        packetType = ((string)((IDictionary<string, object>)jsonObj["collectingIDentifier"])["packetType"]).ToLower();
                        switch (packetType)
                        {
                            case "identifierheartbeat":
                                return JsonConvert.DeserializeObject<CIDObject<IDentifierHeartbeat>>(json, new CIDidentifierHeartbeatSerializableConverter());
                            case "podcatcherdata":
                                return JsonConvert.DeserializeObject<CIDObject<PodcatcherData>>(json, new CIDpodcatcherDataSerializableConverter());
                        }
                    }
                }
            }
            catch
            {
            }
            // Reached after any failure and for any unrecognised type; the out parameter must be
            // assigned on this path too.
            packetType = "unknown";
            return null;


        }

    }
}
