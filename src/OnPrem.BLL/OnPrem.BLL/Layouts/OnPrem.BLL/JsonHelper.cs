/*
 * Turns objects into JSON text and back with DataContractJsonSerializer. Output bytes from a
 * memory stream are decoded as UTF-8 text.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace OnPrem.BLL.Layouts.OnPrem.BLL
{
    public static class JsonHelper
    {
        public static string Serialize(object objectToSerialize, Type objectToSerializeType)
        {
            var serializer = new DataContractJsonSerializer(objectToSerializeType);
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, objectToSerialize);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Uses the static type T for the data contract, not the runtime type of the value; the
        /// overload above lets the caller pick the type explicitly.
        /// </summary>
        public static string Serialize<T>(this T value) where T : class
        {
            var serializer = new DataContractJsonSerializer(typeof (T));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Reads from the caller's stream at its current position and leaves the stream open for
        /// the caller to dispose.
        /// </summary>
        public static T Deserialize<T>(this Stream stream) where T : class
        {
            var serializer = new DataContractJsonSerializer(typeof (T));
            return (T)serializer.ReadObject(stream);
        }

        public static T Deserialize<T>(this string str) where T : class
        {
            // A null or empty input returns null without calling the serializer.
            if (string.IsNullOrEmpty(str)) return default(T);
            var serializer = new DataContractJsonSerializer(typeof (T));
            using (var stream = new MemoryStream(Encoding.Unicode.GetBytes(str)))
                return (T)serializer.ReadObject(stream);
        }
    }
}
