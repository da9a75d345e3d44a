/*
 * SOAP client proxy for the catalog web service (a WCF ClientService.svc on a basic HTTP binding).
 * Its one operation, GetCatalogGamesByProductID, sends a list of product IDs and gets back the
 * catalog's Game records for those IDs. The URL starts as the application setting and callers may
 * replace it. ExtendedUnit is the data class of Game.ExtendedUnits.
 */
namespace Telvovo.Core.ClientGameService {
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;

    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="BasicHttpBinding_IClientService", Namespace="http://tempuri.org/")]
    public partial class ClientService : System.Web.Services.Protocols.SoapHttpClientProtocol {

        /// <summary>
        /// The URL comes from the Telvovo_Core_ClientGameService_ClientService setting.
        /// </summary>
        public ClientService() {
            this.Url = global::Telvovo.Core.Properties.Settings.Default.Telvovo_Core_ClientGameService_ClientService;
        }

        /// <summary>
        /// Returns the catalog games whose IDs are in productIDs; IDs the catalog does not know
        /// are left out, so the result may be shorter than the request or empty. A service fault
        /// comes back as SoapException and a transport failure as WebException.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/IClientService/GetCatalogGamesByProductID", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlArrayAttribute(IsNullable=true)]
        [return: System.Xml.Serialization.XmlArrayItemAttribute(Namespace="http://schemas.datacontract.org/2004/07/Phoenix.Models.UI")]
        public Game[] GetCatalogGamesByProductID([System.Xml.Serialization.XmlArrayAttribute(IsNullable=true)] [System.Xml.Serialization.XmlArrayItemAttribute(Namespace="http://schemas.microsoft.com/2003/10/Serialization/Arrays")] int[] productIDs) {
            object[] results = this.Invoke("GetCatalogGamesByProductID", new object[] {
                        productIDs});
            return ((Game[])(results[0]));
        }
    }

    /// <summary>
    /// One entry of Game.ExtendedUnits. No caller reads its contents, so it carries no members;
    /// the elements the service sends inside it are skipped when the response is read.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/Phoenix.Models.UI")]
    public partial class ExtendedUnit {
    }
}
