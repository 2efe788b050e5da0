/*
 * Turns a JSON string into an instance of T with DataContractJsonSerializer, and returns
 * default(T) instead of throwing on any failure, which is null for class types.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.Serialization.Json;

namespace CommandProcessor.Json
{
    class Serialization
    {
        public static T Deserialize<T>(string json)
        {
            try
            {
                T obj = Activator.CreateInstance<T>();
                MemoryStream ms = new MemoryStream(Encoding.Unicode.GetBytes(json));
                // The simple dictionary format reads a JSON object such as {"Message":"hi"}
                // directly into a Dictionary<String,String>.
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType(), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                obj = (T)serializer.ReadObject(ms);
                ms.Close();
                return obj;

            }
            catch(Exception ex)
            {
                return default(T);
            }
        }
    }
}
