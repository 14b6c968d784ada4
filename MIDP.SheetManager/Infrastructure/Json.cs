/*
 * Converts between objects and UTF-8 JSON text with DataContractJsonSerializer, and each call
 * builds its own serializer with the object-graph item limit lifted. UnwrapString strips one layer
 * of JSON string quoting, so a message sent as an encoded string can be read as raw JSON text.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace MIDP.SheetManager.Infrastructure
{
    // DataContract/JSON protocol helpers.
    internal static class Json
    {
        internal static string Serialize<T>(T value)
        {
            var serializer = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings
            {
                // Preview payloads can exceed the 65,536-item default.
                MaxItemsInObjectGraph = int.MaxValue
            });

            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        // A message that is itself a quoted JSON string is decoded to its inner text.
        internal static string UnwrapString(string json)
        {
            // Null, empty or whitespace input comes back unchanged rather than throwing.
            if (string.IsNullOrWhiteSpace(json))
            {
                return json;
            }

            string trimmed = json.Trim();
            // For example, "\"{}\"" with outer quotes decodes to {}, while {"type":"x"} is
            // returned trimmed but otherwise as is.
            if (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[trimmed.Length - 1] == '"')
            {
                return Deserialize<string>(trimmed);
            }

            return trimmed;
        }

        internal static T Deserialize<T>(string json)
        {
            // Unlike UnwrapString, this method treats blank input as an error.
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new ArgumentException("The message is empty.", "json");
            }

            var serializer = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings
            {
                MaxItemsInObjectGraph = int.MaxValue
            });

            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)serializer.ReadObject(stream);
            }
        }
    }
}
