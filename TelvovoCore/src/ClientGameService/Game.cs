namespace Telvovo.Core.ClientGameService {
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.1")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/Phoenix.Models.UI")]
    public partial class Game {
        
        private long archiveSizeField;
        
        private bool archiveSizeFieldSpecified;
        
        private string boxShotUrlField;
        
        private string errorMessageField;
        
        private ExtendedUnit[] extendedUnitsField;
        
        private string externalSKUField;
        
        private string fullDescField;
        
        private string fullPurchasePriceField;
        
        private bool hasErrorField;
        
        private bool hasErrorFieldSpecified;
        
        private string largeBoxShotUrlField;
        
        private int minDiskFreeField;
        
        private bool minDiskFreeFieldSpecified;
        
        private int minRAMField;
        
        private bool minRAMFieldSpecified;
        
        private int minVideoRAMField;
        
        private bool minVideoRAMFieldSpecified;
        
        private int preCachePercentField;
        
        private bool preCachePercentFieldSpecified;
        
        private long preCacheSizeField;
        
        private bool preCacheSizeFieldSpecified;
        
        private int productIDField;
        
        private bool productIDFieldSpecified;
        
        private string productNameField;
        
        private string[] productScreenShotsField;
        
        private string productTypeField;
        
        private string publisherField;
        
        private int recDiskFreeField;
        
        private bool recDiskFreeFieldSpecified;
        
        private int recRAMField;
        
        private bool recRAMFieldSpecified;
        
        private int recVideoRAMField;
        
        private bool recVideoRAMFieldSpecified;
        
        private string releaseDateField;
        
        private string shortDescField;
        
        private string supportedOSsDisplayField;
        
        private string urlSafeProductNameField;
        
        public GameStatus Status { get; set; }
        
        public long BytesDownloaded { get; set; }

        public int PercentComplete { get; set; }

        public bool IsPrecached { get; set; }

        public override string ToString()
        {
            return ProductName;
        }

        /// <remarks/>
        public long ArchiveSize {
            get {
                return this.archiveSizeField;
            }
            set {
                this.archiveSizeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ArchiveSizeSpecified {
            get {
                return this.archiveSizeFieldSpecified;
            }
            set {
                this.archiveSizeFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string BoxShotUrl {
            get {
                return this.boxShotUrlField;
            }
            set {
                this.boxShotUrlField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string ErrorMessage {
            get {
                return this.errorMessageField;
            }
            set {
                this.errorMessageField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayAttribute(IsNullable=true)]
        public ExtendedUnit[] ExtendedUnits {
            get {
                return this.extendedUnitsField;
            }
            set {
                this.extendedUnitsField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string ExternalSKU {
            get {
                return this.externalSKUField;
            }
            set {
                this.externalSKUField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string FullDesc {
            get {
                return this.fullDescField;
            }
            set {
                this.fullDescField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string FullPurchasePrice {
            get {
                return this.fullPurchasePriceField;
            }
            set {
                this.fullPurchasePriceField = value;
            }
        }
        
        /// <remarks/>
        public bool HasError {
            get {
                return this.hasErrorField;
            }
            set {
                this.hasErrorField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool HasErrorSpecified {
            get {
                return this.hasErrorFieldSpecified;
            }
            set {
                this.hasErrorFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string LargeBoxShotUrl {
            get {
                return this.largeBoxShotUrlField;
            }
            set {
                this.largeBoxShotUrlField = value;
            }
        }
        
        /// <remarks/>
        public int MinDiskFree {
            get {
                return this.minDiskFreeField;
            }
            set {
                this.minDiskFreeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool MinDiskFreeSpecified {
            get {
                return this.minDiskFreeFieldSpecified;
            }
            set {
                this.minDiskFreeFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public int MinRAM {
            get {
                return this.minRAMField;
            }
            set {
                this.minRAMField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool MinRAMSpecified {
            get {
                return this.minRAMFieldSpecified;
            }
            set {
                this.minRAMFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public int MinVideoRAM {
            get {
                return this.minVideoRAMField;
            }
            set {
                this.minVideoRAMField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool MinVideoRAMSpecified {
            get {
                return this.minVideoRAMFieldSpecified;
            }
            set {
                this.minVideoRAMFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public int PreCachePercent {
            get {
                return this.preCachePercentField;
            }
            set {
                this.preCachePercentField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool PreCachePercentSpecified {
            get {
                return this.preCachePercentFieldSpecified;
            }
            set {
                this.preCachePercentFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public long PreCacheSize {
            get {
                return this.preCacheSizeField;
            }
            set {
                this.preCacheSizeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool PreCacheSizeSpecified {
            get {
                return this.preCacheSizeFieldSpecified;
            }
            set {
                this.preCacheSizeFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public int ProductID {
            get {
                return this.productIDField;
            }
            set {
                this.productIDField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ProductIDSpecified {
            get {
                return this.productIDFieldSpecified;
            }
            set {
                this.productIDFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string ProductName {
            get {
                return this.productNameField;
            }
            set {
                this.productNameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayAttribute(IsNullable=true)]
        [System.Xml.Serialization.XmlArrayItemAttribute(Namespace="http://schemas.microsoft.com/2003/10/Serialization/Arrays")]
        public string[] ProductScreenShots {
            get {
                return this.productScreenShotsField;
            }
            set {
                this.productScreenShotsField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string ProductType {
            get {
                return this.productTypeField;
            }
            set {
                this.productTypeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string Publisher {
            get {
                return this.publisherField;
            }
            set {
                this.publisherField = value;
            }
        }
        
        /// <remarks/>
        public int RecDiskFree {
            get {
                return this.recDiskFreeField;
            }
            set {
                this.recDiskFreeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool RecDiskFreeSpecified {
            get {
                return this.recDiskFreeFieldSpecified;
            }
            set {
                this.recDiskFreeFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public int RecRAM {
            get {
                return this.recRAMField;
            }
            set {
                this.recRAMField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool RecRAMSpecified {
            get {
                return this.recRAMFieldSpecified;
            }
            set {
                this.recRAMFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public int RecVideoRAM {
            get {
                return this.recVideoRAMField;
            }
            set {
                this.recVideoRAMField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool RecVideoRAMSpecified {
            get {
                return this.recVideoRAMFieldSpecified;
            }
            set {
                this.recVideoRAMFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string ReleaseDate {
            get {
                return this.releaseDateField;
            }
            set {
                this.releaseDateField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string ShortDesc {
            get {
                return this.shortDescField;
            }
            set {
                this.shortDescField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string SupportedOSsDisplay {
            get {
                return this.supportedOSsDisplayField;
            }
            set {
                this.supportedOSsDisplayField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string UrlSafeProductName {
            get {
                return this.urlSafeProductNameField;
            }
            set {
                this.urlSafeProductNameField = value;
            }
        }
    }
}
