/*
 * Fills an About window whose XAML binds every label to this window's own properties, each read
 * once when its OneTime binding is first evaluated. Each text property first reads an attribute of
 * the executing assembly through reflection. When that yields an empty string, it falls back to an
 * XPath lookup in the XmlDataProvider resource declared in the window's XAML. The lookup document
 * is fetched from the resources once and cached in xmlDoc. Description also lists the chip models
 * held by the owner window, so the dialog must be built through the public constructor with an
 * IOMux.MainWindow as parent.
 */
using System;
using System.Windows;
using System.Windows.Navigation;
using System.Diagnostics;
using System.IO;
using System.Windows.Markup;
using System.Xml;
using System.Reflection;
using System.Windows.Data;

namespace Utils
{
    public partial class WPFAboutBox : Window
    {
        #region Private Constants

        /// <summary>
        /// Each name serves twice: as the public property read from the matching assembly attribute
        /// (for example AssemblyTitleAttribute.Title) and as the element name in the XML fallback.
        /// </summary>
        private const string propertyNameTitle = "Title";
        private const string propertyNameDescription = "Description";
        private const string propertyNameProduct = "Product";
        private const string propertyNameCopyright = "Copyright";
        private const string propertyNameCompany = "Company";

        private const string xPathRoot = "ApplicationInfo/";
        private const string xPathTitle = xPathRoot + propertyNameTitle;
        private const string xPathVersion = xPathRoot + "Version";
        private const string xPathDescription = xPathRoot + propertyNameDescription;
        private const string xPathProduct = xPathRoot + propertyNameProduct;
        private const string xPathCopyright = xPathRoot + propertyNameCopyright;
        private const string xPathCompany = xPathRoot + propertyNameCompany;
        private const string xPathLink = xPathRoot + "Link";
        private const string xPathLinkUri = xPathLink + "/@Uri";

        #endregion
        /// <summary>
        /// Set lazily by ResourceXmlDocument and stays null until the resource is found.
        /// </summary>
        private XmlDocument xmlDoc;

        /// <summary>
        /// InitializeComponent builds the XAML tree, which sets DataContext to the window itself so
        /// the bindings read the properties below.
        /// </summary>
        protected WPFAboutBox()
          : base()
        {
            this.InitializeComponent();
        }

        #region Public Constructors

        /// <summary>
        /// Owner both centres the dialog (WindowStartupLocation is CenterOwner) and supplies the
        /// chip list that Description reads.
        /// </summary>
        public WPFAboutBox(Window parent)
          : this()
        {
            this.Owner = parent;
        }

        #endregion

        /// <summary>
        /// Opens the link with the shell's default handler for the URI instead of navigating inside
        /// the window; Handled is set only when a non-empty URI was launched.
        /// </summary>
        private void hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            if (e.Uri != null
              && !string.IsNullOrEmpty(e.Uri.OriginalString))
            {
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
                e.Handled = true;
            }
        }

        #region Public Properties

        public string ProductTitle
        {
            get
            {
                string strProductTitle = this.CalculatePropertyValue<AssemblyTitleAttribute>(propertyNameTitle, xPathTitle);
                // If AssemblyTitle attribute is not defined in AssemblyInfo, then
                // by default, use the assembly executable's file name
                if (string.IsNullOrEmpty(strProductTitle))
                {
                    // CodeBase is a file URI, and GetFileNameWithoutExtension keeps only its last
                    // segment without the extension; the result is then prefixed, e.g. a title of
                    // "IOMux" gives "About IOMux".
                    strProductTitle = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
                }

                return "About " + strProductTitle;
            }
        }

        public string Version
        {
            get
            {
                string strVersion = string.Empty;

                // Can't use CalculatePropertyValue as AssemblyVersionAttribute does not have a field/field that is 'Version'
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                if (version != null)
                {
                    strVersion = version.ToString();
                }
                // If assembly version attributes are not defined in AssemblyInfo, then
                // by default, use the logical resource string as defined in the
                // WPFAboutBox.xaml resource dictionary file.
                else
                {
                    strVersion = GetLogicalResourceString(xPathVersion);
                }

                return strVersion;
            }
        }

        public string Description
        {
            get
            {
                string strDescription = this.CalculatePropertyValue<AssemblyDescriptionAttribute>(propertyNameDescription, xPathDescription);

                // A blank line and a header follow the attribute text.
                strDescription += "\r\n\r\nSupported devices and related documents:\r\n";
                // The chips come from the owner window in ChipDataDictionary's value order. Each
                // one adds an indented line of the form four spaces, description, two tabs,
                // version, CRLF.
                foreach (EVDERIA.ChipModel chipData in ((IOMux.MainWindow)Owner).ChipDataDictionary.Values)
                {
                    strDescription += String.Format("    {0}\t\t{1}\r\n", chipData.Description, chipData.Version); 
                }

                return strDescription;
            }
        }

        public string Product
        {
            get
            {
                return this.CalculatePropertyValue<AssemblyProductAttribute>(propertyNameProduct, xPathProduct);
            }
        }

        public string Copyright
        {
            get
            {
                return this.CalculatePropertyValue<AssemblyCopyrightAttribute>(propertyNameCopyright, xPathCopyright);
            }
        }

        public string Company
        {
            get
            {
                return this.CalculatePropertyValue<AssemblyCompanyAttribute>(propertyNameCompany, xPathCompany);
            }
        }
        public string LinkText
        {
            get
            {
                return GetLogicalResourceString(xPathLink);
            }
        }

        public string LinkUri
        {
            get
            {
                return GetLogicalResourceString(xPathLinkUri);
            }
        }

        #endregion
        #region Private - Property Helpers

        /// <summary>
        /// Reads the public instance property named propertyName from the first attribute of type T
        /// on the executing assembly, so propertyName must name a property of T. For T =
        /// AssemblyCompanyAttribute and "Company" this returns the company string. A missing
        /// attribute or an empty value falls through to the XML lookup with xpathQuery.
        /// </summary>
        private string CalculatePropertyValue<T>(string propertyName, string xpathQuery)
        {
            string strVal = string.Empty;

            object[] objectAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(T), false);
            if (objectAttributes.Length > 0)
            {
                T attribute = (T)objectAttributes[0];

                PropertyInfo propInfo = attribute.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
                if (propInfo != null)
                {
                    strVal = propInfo.GetValue(objectAttributes[0], null) as string;
                }
            }

            // If assembly info attributes are not defined in AssemblyInfo, then
            // by default, use the logical resource string as defined in the
            // WPFAboutBox.xaml resource dictionary file.
            if (strVal == string.Empty)
            {
                strVal = GetLogicalResourceString(xpathQuery);
            }

            return strVal;
        }

        #endregion

        #region Private - Logical Resource File Accessors

        #region Private Properties

        /// <summary>
        /// The document is cached only once it is found, so a failed lookup is retried on the next
        /// call. IsAsynchronous is false in the XAML, so the inline XData is loaded synchronously
        /// rather than on a background thread.
        /// </summary>
        protected virtual XmlDocument ResourceXmlDocument
        {
            get
            {
                if (xmlDoc == null)
                {
                    // Find an instance of the Xml Data provider as defined in the 
                    // resource dictionary file.
                    XmlDataProvider xdp = TryFindResource("aboutProvider") as XmlDataProvider;
                    if (xdp != null)
                    {
                        // Get the xmlDocument instance.
                        xmlDoc = xdp.Document;
                    }
                }
                return xmlDoc;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Get a string value of a logical resource as defined in 
        /// the WPFAboutBox.xaml resource dictionary file.
        /// </summary>
        /// <param name="xpathQuery">the path in the xml file to retrieve the element</param>
        /// <returns>resource string</returns>
        protected virtual string GetLogicalResourceString(string xpathQuery)
        {
            string strLogicalResource = string.Empty;

            XmlDocument xDoc = this.ResourceXmlDocument;

            if (xDoc != null)
            {
                // Use XPath syntax to select a particular node.
                XmlNode element = xDoc.SelectSingleNode(xpathQuery);
                if (element != null)
                {
                    // If node is an attribute node, then get the node value.
                    if (element is XmlAttribute)
                    {
                        strLogicalResource = element.Value;
                    }
                        // Otherwise, get the node's inner text.
                    else
                    {
                        strLogicalResource = element.InnerText;
                    }
                }
            }
            return strLogicalResource;
        }

        #endregion

        #endregion
  }
}
