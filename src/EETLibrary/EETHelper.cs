using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace EETLibrary
{
    /// <summary>
    /// One sale for the EET server (schema v3): its header, data and security codes, and the
    /// signed SOAP message that registers it.
    /// </summary>
    public class EETHelper
    {
        public const string NS = "http://fs.mfcr.cz/eet/schema/v3";
        internal const string WSU = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        const string WSSE = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        const string X509V3 = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3";

        public string URLAddress;
        public X509Certificate2 _certPopl;
        // Milliseconds; the default is that of HttpWebRequest.
        public int Timeout = 100000;
        public Hlavicka Hlavicka = new Hlavicka();
        public Data Data = new Data();
        public string PKP;
        public string BKP;
        public Potvrzeni Potvrzeni;
        public string XMLRequest = String.Empty;
        public string XMLResponse = String.Empty;

        public string GenerateUUID()
        {
            return Guid.NewGuid().ToString();
        }

        public string FormatDate(DateTime ADatum)
        {
            return ADatum.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
        }

        public string FormatMoney(decimal ACastka)
        {
            return ACastka.ToString("0.00", CultureInfo.InvariantCulture);
        }

        public void LoadCertificate(string ACesta, string AHeslo)
        {
            _certPopl = new X509Certificate2(ACesta, AHeslo);
        }

        /// <summary>
        /// PKP is the taxpayer's RSA-SHA256 signature of the sale's text, BKP the SHA-1 of that
        /// signature. Without a certificate both stay null.
        /// </summary>
        public void VypoctiPKPaBKP()
        {
            if (_certPopl == null) return;

            string text = String.Join("|", Data.dic_popl, Data.id_provoz, Data.id_pokl, Data.porad_cis, Data.dat_trzby, Data.celk_trzba);
            byte[] podpis = _certPopl.GetRSAPrivateKey().SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            PKP = Convert.ToBase64String(podpis);
            string hash = BitConverter.ToString(SHA1.Create().ComputeHash(podpis)).Replace("-", "");
            BKP = String.Join("-", Enumerable.Range(0, 5).Select(i => hash.Substring(i * 8, 8)));
        }

        /// <summary>
        /// Signs the sale with WS-Security and posts it to URLAddress. True when the answer holds
        /// a FIK. A WebException is left to the caller.
        /// </summary>
        public bool OdeslaniTrzby()
        {
            Trzba trzba = new Trzba { Hlavicka = Hlavicka, Data = Data, KontrolniKody = new KontrolniKody {
                pkp = new KontrolniKod { digest = "SHA256", cipher = "RSA2048", encoding = "base64", Value = PKP },
                bkp = new KontrolniKod { digest = "SHA1", encoding = "base16", Value = BKP } } };
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", NS);
            StringBuilder telo = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(telo, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                new XmlSerializer(typeof(Trzba)).Serialize(writer, trzba, ns);
            }

            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:wsse=\"" + WSSE + "\" xmlns:wsu=\"" + WSU + "\">"
                + "<soap:Header><wsse:Security soap:mustUnderstand=\"1\"><wsse:BinarySecurityToken wsu:Id=\"Certifikat\" ValueType=\"" + X509V3
                + "\" EncodingType=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary\">"
                + Convert.ToBase64String(_certPopl.RawData) + "</wsse:BinarySecurityToken></wsse:Security></soap:Header>"
                + "<soap:Body wsu:Id=\"Telo\">" + telo + "</soap:Body></soap:Envelope>");

            XmlDocument odkaz = new XmlDocument();
            odkaz.LoadXml("<wsse:SecurityTokenReference xmlns:wsse=\"" + WSSE + "\"><wsse:Reference URI=\"#Certifikat\" ValueType=\"" + X509V3 + "\"/></wsse:SecurityTokenReference>");
            SignedXmlWsu podpis = new SignedXmlWsu(doc);
            podpis.SigningKey = _certPopl.GetRSAPrivateKey();
            podpis.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            podpis.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            Reference reference = new Reference("#Telo");
            reference.AddTransform(new XmlDsigExcC14NTransform());
            reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
            podpis.AddReference(reference);
            podpis.KeyInfo = new KeyInfo();
            podpis.KeyInfo.AddClause(new KeyInfoNode(odkaz.DocumentElement));
            podpis.ComputeSignature();
            doc.GetElementsByTagName("Security", WSSE)[0].AppendChild(doc.ImportNode(podpis.GetXml(), true));
            XMLRequest = doc.OuterXml;

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URLAddress);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers.Add("SOAPAction", "\"http://fs.mfcr.cz/eet/OdeslaniTrzby\"");
            request.Timeout = Timeout;
            byte[] data = Encoding.UTF8.GetBytes(XMLRequest);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                XMLResponse = reader.ReadToEnd();
            }

            XElement potvrzeni = XDocument.Parse(XMLResponse).Descendants(XName.Get("Potvrzeni", NS)).FirstOrDefault();
            if (potvrzeni != null) Potvrzeni = new Potvrzeni { fik = (string)potvrzeni.Attribute("fik") };
            return Potvrzeni != null && !String.IsNullOrEmpty(Potvrzeni.fik);
        }
    }

    /// <summary>
    /// SignedXml finds only Id attributes by itself; WS-Security names its parts with wsu:Id.
    /// </summary>
    public class SignedXmlWsu : SignedXml
    {
        public SignedXmlWsu(XmlDocument ADokument) : base(ADokument)
        {
        }

        public override XmlElement GetIdElement(XmlDocument ADokument, string AId)
        {
            XmlNamespaceManager nsm = new XmlNamespaceManager(ADokument.NameTable);
            nsm.AddNamespace("wsu", EETHelper.WSU);
            return base.GetIdElement(ADokument, AId) ?? (XmlElement)ADokument.SelectSingleNode("//*[@wsu:Id='" + AId + "']", nsm);
        }
    }

    [XmlRoot(Namespace = EETHelper.NS)]
    public class Trzba
    {
        public Hlavicka Hlavicka;
        public Data Data;
        public KontrolniKody KontrolniKody;
    }

    public class Hlavicka
    {
        [XmlAttribute] public string uuid_zpravy, dat_odesl;
        [XmlAttribute] public bool prvni_zaslani, overeni;
        [XmlIgnore] public bool overeniSpecified;
    }

    /// <summary>
    /// Amounts are sent as text in the EET form; one whose Specified flag is false is left out.
    /// </summary>
    public class Data
    {
        [XmlAttribute] public string dic_popl, dic_poverujiciho, id_pokl, porad_cis, dat_trzby, celk_trzba;
        [XmlAttribute] public int id_provoz, rezim;
        [XmlAttribute] public string urceno_cerp_zuct, cerp_zuct, cest_sluz, zakl_dan1, dan1, zakl_dan2, dan2, zakl_dan3, dan3, zakl_nepodl_dph, pouzit_zboz1, pouzit_zboz2, pouzit_zboz3;
        [XmlIgnore] public bool urceno_cerp_zuctSpecified, cerp_zuctSpecified, cest_sluzSpecified, zakl_dan1Specified, dan1Specified, zakl_dan2Specified, dan2Specified,
            zakl_dan3Specified, dan3Specified, zakl_nepodl_dphSpecified, pouzit_zboz1Specified, pouzit_zboz2Specified, pouzit_zboz3Specified;
    }

    public class KontrolniKody
    {
        public KontrolniKod pkp, bkp;
    }

    public class KontrolniKod
    {
        [XmlAttribute] public string digest, cipher, encoding;
        [XmlText] public string Value;
    }

    public class Potvrzeni
    {
        public string fik;
    }
}
