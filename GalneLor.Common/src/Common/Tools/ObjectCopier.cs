using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace GalneLor.Common.Tools
{
    /// <summary>
    /// Deep copies of [Serializable] objects, through binary serialization.
    /// </summary>
    public static class ObjectCopier
    {
        public static T Clone<T>(T source)
        {
            using (var stream = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(stream, source);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }
    }
}
