/*
 * Writes and reads any type as indented XML files with XmlSerializer, and Configuration uses it
 * for its settings file.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Bridetia.Ralvovik.Listener.Controller.Config
{
    public static class Serializer
    {
        public static void Serialize<T>(T data, string file)
        {
            XmlTextWriter textWriter = null;
            try
            {
                XmlSerializer xmlFormatter = new XmlSerializer(typeof(T));
                // Encoding.Unicode writes UTF-16, and the file is overwritten if it exists.
                textWriter = new XmlTextWriter(file, Encoding.Unicode);
                textWriter.Formatting = Formatting.Indented;
                xmlFormatter.Serialize(textWriter, data);
            }
            catch (Exception)
            {
                // Any failure ends the call silently, and the finally block still closes the
                // writer.
                return;
            }
            finally
            {
                if (textWriter != null)
                    textWriter.Close();
            }
        }

        public static T Deserialize<T>(string file)
        {
            XmlTextReader textReader = null;
            object obj = null;
            try
            {
                // A missing file or any read or parse error leaves obj null, so the caller gets
                // null for reference types instead of an exception.
                if (File.Exists(file))
                {
                    XmlSerializer xmlFormatter = new XmlSerializer(typeof(T));
                    textReader = new XmlTextReader(file);
                    obj = xmlFormatter.Deserialize(textReader);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (textReader != null)
                    textReader.Close();
            }
            return (T) obj;
        }
    }
}
