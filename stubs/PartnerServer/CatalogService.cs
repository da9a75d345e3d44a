/*
 * Part of the stand-in for the partner's servers (see Program.cs): stands in for the catalog web
 * service (a WCF ClientService.svc on a basic HTTP binding, SOAP 1.1) and its one operation the
 * client calls, GetCatalogGamesByProductID. The request's product IDs are looked up in catalog.xml
 * in the site folder ({SERVER} replaced as in served .xml files); the response lists the catalog's
 * games for the IDs that exist, in the order asked, each once, in the data-contract form: each
 * Game's members in name order in the Phoenix.Models.UI namespace, items of string/int lists in the
 * serialization Arrays namespace. A request that is not this operation gets a SOAP fault (HTTP 500).
 *
 * catalog.xml: <Catalog><Game><ProductID>1</ProductID><ProductName>..</ProductName>...</Game>...</Catalog>
 * with the Game members as child elements (no namespace); a member with nil="true" is sent as nil.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace PartnerServer
{
    class CatalogService
    {
        const string CatalogFile = "catalog.xml";
        const string OperationName = "GetCatalogGamesByProductID";
        const string OperationAction = "http://tempuri.org/IClientService/GetCatalogGamesByProductID";

        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Service = "http://tempuri.org/";
        static readonly XNamespace Data = "http://schemas.datacontract.org/2004/07/Phoenix.Models.UI";
        static readonly XNamespace Arrays = "http://schemas.microsoft.com/2003/10/Serialization/Arrays";
        static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
        static readonly HashSet<string> PrimitiveItemNames = new HashSet<string> { "string", "int", "long", "boolean", "double", "decimal" };

        readonly SiteFiles _site;

        public CatalogService(SiteFiles site)
        {
            _site = site;
        }

        public string Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string contentType = request.ContentType ?? "";
            if (!contentType.StartsWith("text/xml", StringComparison.OrdinalIgnoreCase))
            {
                response.StatusCode = 415;
                response.ContentLength64 = 0;
                return "not a SOAP 1.1 request (Content-Type " + contentType + ")";
            }

            string action = (request.Headers["SOAPAction"] ?? "").Trim().Trim('"');
            if (action != OperationAction)
                return SendFault(response, "Client", "The action '" + action + "' is not supported by this service.");

            List<int> ids;
            try
            {
                XDocument requestDoc;
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
                {
                    requestDoc = XDocument.Load(reader);
                }
                ids = ReadProductIDs(requestDoc);
            }
            catch (Exception ex) when (ex is XmlException || ex is FormatException || ex is OverflowException || ex is InvalidDataException)
            {
                return SendFault(response, "Client", "The request could not be read: " + ex.Message);
            }

            Dictionary<int, XElement> catalog;
            try
            {
                catalog = LoadCatalog();
            }
            catch (Exception ex)
            {
                return SendFault(response, "Server", "The catalog is not available: " + ex.Message);
            }

            var found = ids.Distinct().Where(catalog.ContainsKey).ToList();
            var result = new XElement(Service + "GetCatalogGamesByProductIDResult",
                new XAttribute(XNamespace.Xmlns + "a", Data.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "i", Xsi.NamespaceName),
                found.Select(id => ToDataContract(catalog[id])));
            var envelope = new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", Soap.NamespaceName),
                new XElement(Soap + "Body",
                    new XElement(Service + "GetCatalogGamesByProductIDResponse",
                        new XAttribute("xmlns", Service.NamespaceName),
                        result)));
            Send(response, 200, envelope);
            return string.Format("{0}([{1}]) -> [{2}]", OperationName, string.Join(",", ids), string.Join(",", found));
        }

        /// <summary>
        /// The int items of the operation's productIDs parameter; an absent or nil list is empty.
        /// </summary>
        static List<int> ReadProductIDs(XDocument requestDoc)
        {
            XElement body = requestDoc.Root != null && requestDoc.Root.Name == Soap + "Envelope"
                ? requestDoc.Root.Element(Soap + "Body") : null;
            if (body == null)
                throw new InvalidDataException("no SOAP 1.1 envelope and body");
            XElement operation = body.Element(Service + OperationName);
            if (operation == null)
                throw new InvalidDataException("the body holds no " + Service + OperationName);
            var ids = new List<int>();
            XElement list = operation.Element(Service + "productIDs");
            if (list == null)
                return ids;
            foreach (XElement item in list.Elements())
            {
                if (item.Name != Arrays + "int")
                    throw new InvalidDataException("unexpected element " + item.Name + " in productIDs");
                ids.Add(XmlConvert.ToInt32(item.Value.Trim()));
            }
            return ids;
        }

        Dictionary<int, XElement> LoadCatalog()
        {
            string path = Path.Combine(_site.Root, CatalogFile);
            bool hadToken;
            XDocument doc = XDocument.Parse(_site.ReadServedText(path, out hadToken));
            var games = new Dictionary<int, XElement>();
            foreach (XElement game in doc.Root.Elements("Game"))
            {
                XElement id = game.Element("ProductID");
                if (id == null)
                    throw new InvalidDataException("a Game in " + CatalogFile + " has no ProductID");
                int productID = XmlConvert.ToInt32(id.Value.Trim());
                if (!games.ContainsKey(productID))
                    games.Add(productID, game);
            }
            return games;
        }

        /// <summary>
        /// A catalog Game as the data contract serializer writes it: members ordered by name.
        /// </summary>
        static XElement ToDataContract(XElement game)
        {
            return new XElement(Data + "Game",
                game.Elements()
                    .OrderBy(member => member.Name.LocalName, StringComparer.Ordinal)
                    .Select(ConvertMember));
        }

        static XElement ConvertMember(XElement member)
        {
            // Items of a list of strings or numbers belong to the Arrays namespace.
            XNamespace ns = PrimitiveItemNames.Contains(member.Name.LocalName) ? Arrays : Data;
            var converted = new XElement(ns + member.Name.LocalName);
            if ((string)member.Attribute("nil") == "true")
            {
                converted.Add(new XAttribute(Xsi + "nil", "true"));
            }
            else if (member.HasElements)
            {
                converted.Add(member.Elements().Select(ConvertMember));
            }
            else
            {
                converted.Value = member.Value;
            }
            return converted;
        }

        static string SendFault(HttpListenerResponse response, string code, string message)
        {
            var envelope = new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", Soap.NamespaceName),
                new XElement(Soap + "Body",
                    new XElement(Soap + "Fault",
                        new XElement("faultcode", "s:" + code),
                        new XElement("faultstring", message))));
            Send(response, 500, envelope);
            return "fault: " + message;
        }

        static void Send(HttpListenerResponse response, int status, XElement envelope)
        {
            byte[] bytes;
            using (var buffer = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(buffer, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                {
                    envelope.Save(writer);
                }
                bytes = buffer.ToArray();
            }
            response.StatusCode = status;
            response.ContentType = "text/xml; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
