/*
 * Checks an XDocument against XML schemas embedded in this assembly. The constructor loads one
 * schema per namespace-table entry from the named manifest resource. Validate first requires the
 * expected root element name, then runs schema validation and reports any failure as a message.
 */
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Collections.Generic;


namespace SAP.VE.FileTransfer
{
    internal class XmlValidator
    {
        private readonly XName _rootElementName;
        private readonly XmlSchemaSet _xmlSchemaSet;

        /// <summary>
        /// Keys are target namespaces and values are manifest resource names; a missing resource
        /// yields a null stream, which makes the StreamReader constructor throw.
        /// </summary>
        public XmlValidator(XName rootElementName, Dictionary<string, string> namespaceTable)
        {
            _rootElementName = rootElementName;

            _xmlSchemaSet = new XmlSchemaSet();
            foreach (var pair in namespaceTable)
            {
                using (Stream stm = Assembly.GetExecutingAssembly().GetManifestResourceStream(pair.Value))
                {
                    using (StreamReader streamReader = new StreamReader(stm))
                    {
                        using (XmlReader xr = XmlReader.Create(streamReader))
                        {
                            _xmlSchemaSet.Add(pair.Key, xr);
                        }
                    }
                }
            }
        }

        public bool Validate(XDocument document, out string validationErrorMessage)
        {
            // Checking the root name first gives a direct message for a document of the wrong kind
            // before any schema check.
            if (document.Root.Name != _rootElementName)
            {
                validationErrorMessage = string.Format(
                    "The xml document is invalid. Expected root element: '{0}', actual root element: '{1}'.",
                    _rootElementName, document.Root.Name);

                return false;
            }


            bool isValid = true;
            string message = null;
            // With a handler supplied, validation does not throw. Every event it receives, warning
            // or error, marks the document invalid, and only the last message is kept.
            document.Validate(_xmlSchemaSet, (o, e) =>
            {
                isValid = false;
                message = e.Message;
            });

            validationErrorMessage = (isValid ? null : string.Format("Invalid xml document: {0}", message));

            return isValid;
        }
    }
}
