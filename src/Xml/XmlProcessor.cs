namespace Sap.Plc.Common.Utilities.Xml
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Serialization;
    using System.Text;
    using System.Xml;
    using Sap.Plc.Common.Utilities.Extensions;
    using Sap.Plc.Common.Utilities.Logger;

    /// <summary>
    /// Converts between objects and XML text with DataContractSerializer, logging any failure
    /// before rethrowing it unchanged.
    /// </summary>
    public class XmlProcessor
    {
		private static readonly ILogger log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The whole string is encoded as UTF-8 before reading, so the input must already be text,
        /// not a byte stream with its own encoding.
        /// </summary>
        public T Deserialize<T>(string xmlString)
            where T : class
        {
            try
            {
                var serializer = new DataContractSerializer(typeof(T));

                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(xmlString)))
                using (var reader = new XmlTextReader(stream))
                {
                    // SAST suppression: Avoid Dynamic Code: DTD Processing. 
                    // Reason: From MSDN: Caution We do not recommend setting DtdProcessing to Parse with XmlTextReader because this can lead to a security vulnerability if the reader is resolving external references. 
                    // Therefore, do not use XmlTextReader to parse XML from untrusted input. Source: [https://docs.microsoft.com/en-us/dotnet/api/system.xml.xmltextreader.dtdprocessing]
                    reader.DtdProcessing = DtdProcessing.Prohibit;
                    return (T)serializer.ReadObject(reader);
                }
            }
            catch (Exception ex)
            {
                log.Error("Error deserializing into object of type " + typeof(T), ex);
                // A bare throw keeps the original stack trace; callers decide whether a bad
                // document is fatal.
                throw;
            }
        }

        /// <summary>
        /// Writes indented UTF-8 XML without an XML declaration, so the result can be stored as-is
        /// and read back by Deserialize.
        /// </summary>
        public string Serialize(object obj)
        {
            // Checked outside the try so that a null argument is not logged as a serialization
            // error.
            obj.ThrowIfNull(nameof(obj));

            try
            {
                var serializer = new DataContractSerializer(obj.GetType());
                var settings = new XmlWriterSettings
                {
                    OmitXmlDeclaration = true,
                    NamespaceHandling = NamespaceHandling.OmitDuplicates,
                    Indent = true,
                    Encoding = Encoding.UTF8
                };

                using (var stream = new MemoryStream())
                using (var writer = XmlWriter.Create(stream, settings))
                {
                    serializer.WriteObject(writer, obj);
                    // Flush before reading the buffer, otherwise the last buffered elements would
                    // be missing from the returned text.
                    writer.Flush();
                    return Encoding.UTF8.GetString(stream.ToArray());
                }
            }
            catch (Exception ex)
            {
                log.Error("Error serializing object of type " + obj.GetType(), ex);
                throw;
            }
        }
    }
}
