/*
 * Writes an object to a file with DataContractSerializer and reads it back. The file stream is
 * closed in finally even when serialization throws.
 */
using System.IO;
using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.Utilities
{
    public class ObjectSerializer
    {
        public static void Serialize(string serializedObjectPath, object obj)
        {
            FileStream fileStream = null;
            try
            {
                // The serializer is built from the runtime type, so a derived object is written as
                // its own type. A null object uses the object type.
                DataContractSerializer serializer = new DataContractSerializer(obj?.GetType() ?? typeof(object));
                // FileMode.Create overwrites any existing file.
                fileStream = new FileStream(serializedObjectPath, FileMode.Create);
                serializer.WriteObject(fileStream, obj);
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                    fileStream.Dispose();
                }
            }
        }

        public static T Deserialize<T>(string serializedObjectPath) where T : class
        {
            T contextObj = null;
            FileStream fileStream = null;
            try
            {
                DataContractSerializer serializer = new DataContractSerializer(typeof(T));
                // FileMode.Open throws if the file does not exist.
                fileStream = new FileStream(serializedObjectPath, FileMode.Open);
                // If the object read is not a T, the as cast gives null instead of throwing.
                contextObj = serializer.ReadObject(fileStream) as T;
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                    fileStream.Dispose();
                }
            }

            return contextObj;
        }
    }
}
