/*
 * Validates SEPA direct-debit XML, given as a file path or as a string, against the ISO 20022
 * pain.008.001.02 schema embedded in the assembly. Every schema warning or error is appended to
 * one shared message text. When reading finishes, that text is handed to MostraResultados
 * subscribers as the event sender. Each call clears the text first, so results from one run never
 * carry over to the next.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using Faturacao.Helpers;
using ServiceStack;
using Faturacao.DBASE.Services.Agendas;

namespace Faturacao.Services
{
    public class SEPAValidator
    {
        private string Mensagem;

        ISynchronizeInvoke EventSyncInvoke { get; set; }
        public event EventHandler MostraResultados;

        public SEPAValidator()
        {
            this.Mensagem = "";
        }

        /// <summary>
        /// The accumulated message is passed as the sender. When EventSyncInvoke is set, the
        /// handler runs through its Invoke; otherwise it is called directly. With no subscribers
        /// nothing happens.
        /// </summary>
        private void RaiseEvent(EventArgs e)
        {
            var handler = MostraResultados;
            if (handler == null) return;

            if (EventSyncInvoke == null)
                handler(Mensagem, e);
            else
                EventSyncInvoke.Invoke(handler, new object[] { Mensagem, e });
        }

        public void ValidarSEPA(string XmlPath)
        {
            // The schema is read from embedded text and registered under its own target namespace.
            // Documents in any other namespace are not checked against it.
            string SEPAXmlSchema = Utils.LoadEmbeddedText("pain.008.001.02.xsd", Encoding.Default);

            XmlDocument MyXmlDocument = new XmlDocument();
            MyXmlDocument.LoadXml(SEPAXmlSchema);

            XmlReader MyXmlReader = new XmlNodeReader(MyXmlDocument);

            this.Mensagem = "";

            XmlReaderSettings settings = new XmlReaderSettings();

            // Add the schema to the collection.
            settings.Schemas.Add("urn:iso:std:iso:20022:tech:xsd:pain.008.001.02", MyXmlReader);
            // Document type declarations in the file are skipped rather than processed or
            // rejected.
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.ValidationType = ValidationType.Schema;
            // Warnings are reported as well as errors, so both reach the handler.
            settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
            settings.ValidationEventHandler += new ValidationEventHandler(SettingsValidationEventHandler);

            // The reader is disposed when the file is read, or when reading throws.
            using (XmlReader MyValReader = XmlReader.Create(XmlPath, settings))
            {
                // Parse the XML file using XmlReader.
                while (MyValReader.Read())
                {
                }
            }

            // An empty message at this point means no warnings or errors were found.
            this.RaiseEvent(EventArgs.Empty);
        }

        public void ValidarSEPA_XML(string Xml)
        {
            string SEPAXmlSchema = Utils.LoadEmbeddedText("pain.008.001.02.xsd", Encoding.Default);

            XmlDocument MyXmlDocument = new XmlDocument();
            MyXmlDocument.LoadXml(SEPAXmlSchema);

            XmlReader MyXmlReader = new XmlNodeReader(MyXmlDocument);

            this.Mensagem = "";

            XmlReaderSettings settings = new XmlReaderSettings();

            // Add the schema to the collection.
            settings.Schemas.Add("urn:iso:std:iso:20022:tech:xsd:pain.008.001.02", MyXmlReader);
            settings.ValidationType = ValidationType.Schema;
            settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
            settings.ValidationEventHandler += new ValidationEventHandler(SettingsValidationEventHandler);

            XmlDocument MyXml = new XmlDocument();
            // Parsing into a document first makes badly formed XML throw before validation starts,
            // and the event is then not raised.
            MyXml.LoadXml(Xml);

            XmlReader MyValReader = XmlReader.Create(new StringReader(Xml), settings);

            // Parse the XML using XmlReader.
            while (MyValReader.Read())
            {
            }

            this.RaiseEvent(EventArgs.Empty);
        }

        private void SettingsValidationEventHandler(object sender, ValidationEventArgs e)
        {
            // Every entry is followed by the line number taken from the exception carried in the
            // event arguments.
            if (e.Severity == XmlSeverityType.Warning)
            {
                Mensagem += "Aviso: " + e.Message + "\r\n";
                Mensagem += "Linha: " + e.Exception.LineNumber + "\r\n";
            }
            else if (e.Severity == XmlSeverityType.Error)
            {
                Mensagem += "Erro: " + e.Message + "\r\n";
                Mensagem += "Linha: " + e.Exception.LineNumber + "\r\n";
            }
        }
    }
}
