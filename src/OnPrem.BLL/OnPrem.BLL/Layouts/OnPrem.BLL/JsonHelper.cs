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
            var javascriptSerializer = new DataContractJsonSerializer(objectToSerializeType);
            using (var stream = new MemoryStream())
            {
                javascriptSerializer.WriteObject(stream, objectToSerialize);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static string Serialize<T>(this T value) where T : class
        {
            var javascriptSerializer = new DataContractJsonSerializer(typeof (T));
            using (var stream = new MemoryStream())
            {
                javascriptSerializer.WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T Deserialize<T>(this Stream stream) where T : class
        {
            var javascriptSerializer = new DataContractJsonSerializer(typeof (T));
            return (T)javascriptSerializer.ReadObject(stream);
        }

        public static T Deserialize<T>(this string str) where T : class
        {
            if (string.IsNullOrEmpty(str)) return default(T);
            var javascriptSerializer = new DataContractJsonSerializer(typeof (T));
            using (var stream = new MemoryStream(Encoding.Unicode.GetBytes(str)))
                return (T)javascriptSerializer.ReadObject(stream);
        }
    }
}
