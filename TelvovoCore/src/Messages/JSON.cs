/*
 * Converts objects to and from text. ToJSON uses Json.NET on any object, while MessageSerializer
 * uses the data-contract serializers for XML and JSON, with UTF-8 through memory streams. The two
 * JSON routes follow the rules of their own libraries, so their output for the same object can
 * differ.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Telvovo.Core.Messages
{
    public static class Object
    {
        public static string ToJSON(this object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }



    public class MessageSerializer
    {

        public static T XmlDeserialise<T>(string xml)
        {
            DataContractSerializer dc = new DataContractSerializer(typeof(T));
            T result = default(T);
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                result = (T) dc.ReadObject(ms);
            }
            return result; 
        }
        public static string XmlSerialize<T>(T obj)
        {
            // Uses the runtime type of obj rather than T, so a derived object is written with its
            // own contract; a null obj throws here.
            DataContractSerializer dc = new DataContractSerializer(obj.GetType());
            using (MemoryStream ms = new MemoryStream())
            {
                dc.WriteObject(ms, obj);
                return Encoding.UTF8.GetString(ms.ToArray());
            }            
        }


        /// <summary>
        /// The text must match the data contract of T, or ReadObject throws.
        /// </summary>
        public static T JsonDeserialise<T>(string json)
        {
            var ser = new DataContractJsonSerializer(typeof(T));

            T result = default(T);
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                result = (T)ser.ReadObject(ms);
            }
            return result; 

        }
        public static string JsonSerialise<T>(T obj)
        {
            string JsonString = string.Empty;
            using (MemoryStream stream = new MemoryStream())
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                serializer.WriteObject(stream, obj);
                // Rewinding is needed because WriteObject leaves the position at the end, where
                // ReadToEnd would return an empty string. The serializer is built from T, the
                // declared type, unlike in XmlSerialize.
                stream.Position = 0;
                JsonString = new StreamReader(stream).ReadToEnd();
            }
            return JsonString;
        }


    }
}
