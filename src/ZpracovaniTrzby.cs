/*
 * Reads one record, given as an XML string whose values are attributes of the /trzba/data element,
 * into a fresh EETLibrary.EETHelper. It computes the record's PKP and BKP values, sends it unless
 * offline mode is set, and returns the results to a COM caller through ref string parameters.
 * ZpracovatPozadavek reads every attribute through ZiskejHodnotuAtributu and takes the certificate
 * either from the current user's store via NacistCertifikatUloziste or from a file. It fills the
 * header and data fields before calling VypoctiPKPaBKP and OdeslaniTrzby. Only WebException is
 * caught there, so parse and certificate errors reach the caller. VratitXMLUlozisteCert stands
 * apart: it lists the store's certificates that have private keys as indented XML.
 */
using System;
using System.Windows.Forms;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Linq;
using System.IO;
using System.Text;
using System.Globalization;


namespace EETHook
{
    /// <summary>
    /// Makes the class visible to COM, so a COM client can create it and get several outputs back
    /// through the ref string parameters.
    /// </summary>
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class ZpracovaniTrzby
    {
        private EETLibrary.EETHelper eet;

        /// <summary>
        /// Apart from the timeout flag, a ref output is written only when its value becomes
        /// available. Any output that is not reached keeps whatever the caller passed in.
        /// </summary>
        public string ZpracovatPozadavek(string AXmlDatovaVeta,ref string VratkaRequest, ref string VratkaResponse, ref string VratkaFIK, ref string VratkaPKP, ref string VratkaBKP, ref string VratkaUUID, ref string VratkaServisniData, ref string VratkaPrekrocenCasovyLimit)
        {
            string vratka = String.Empty;
            bool prvek = false;
            
            bool prvniZaslani = false;
            bool offlineRezim = false;
            string requestXMLdata = String.Empty;
            string responseXMLdata = String.Empty;
            string urceni = String.Empty;
            string stringData = String.Empty;
            string zdrojCertifikat = String.Empty;
            string certifikatCesta = String.Empty;
            string certifikatHeslo = String.Empty;
            string stringAktualnihoDatetimu = String.Empty;

            try
            {
                // Reset first so that the flag reads "true" only when this call hits a timeout.
                VratkaPrekrocenCasovyLimit = "false";
                XmlDocument xmlDoc = new XmlDocument();
                // Malformed XML throws XmlException here. That exception is not a WebException, so
                // it propagates out of the method.
                xmlDoc.LoadXml(AXmlDatovaVeta);
                // Is null when the document has no /trzba/data element. Every later
                // ZiskejHodnotuAtributu call then fails on that null node.
                XmlNode rootUzel = xmlDoc.SelectSingleNode("/trzba/data");

                eet = new EETLibrary.EETHelper();


                //plnění EET služby z dodaného XML sample
                stringData = null;
                ZiskejHodnotuAtributu(ref rootUzel, "server_url", ref stringData);
                eet.URLAddress = stringData;

                stringData = null;
                // If the attribute is missing or is not "true" or "false" (case-insensitive),
                // offlineRezim stays false and the record is sent.
                if (prvek = ZiskejHodnotuAtributu(ref rootUzel, "offline_rezim", ref stringData))
                {
                    bool.TryParse(stringData, out offlineRezim);
                }
               
                // "0" takes the certificate from the current user's store by thumbprint and "1"
                // loads it from a file. If the attribute is missing, zdrojCertifikat becomes null
                // and neither branch sets a certificate.
                if (prvek = ZiskejHodnotuAtributu(ref rootUzel, "zdroj_certifikat", ref zdrojCertifikat))
                  if (zdrojCertifikat=="0")
                  {
                            stringData = null;
                            // Cleared before the lookup, so a missing otisk_krypto attribute
                            // leaves no store certificate set. A thumbprint that matches nothing
                            // throws from NacistCertifikatUloziste.
                            eet._certPopl = null;
                            if (prvek = ZiskejHodnotuAtributu(ref rootUzel, "otisk_krypto", ref stringData))
                            {
                               eet._certPopl = NacistCertifikatUloziste(stringData);  
                            }
                   }

               if (zdrojCertifikat == "1")
               {
                   certifikatCesta = null;
                   ZiskejHodnotuAtributu(ref rootUzel, "certifikat_cesta", ref certifikatCesta);

                   certifikatHeslo = null;
                   ZiskejHodnotuAtributu(ref rootUzel, "certifikat_heslo", ref certifikatHeslo);
                  
                   // A missing certifikat_cesta or certifikat_heslo attribute is passed on as
                   // null.
                   eet.LoadCertificate(certifikatCesta, certifikatHeslo);
               }
    

                // A new message id is made for every call, including a repeated send of the same
                // record. It is returned at once, so the caller has it even if later steps fail.
                eet.Hlavicka.uuid_zpravy = eet.GenerateUUID();
                VratkaUUID = eet.Hlavicka.uuid_zpravy;

                ZiskejHodnotuAtributu(ref rootUzel, "dat_odesl", ref stringAktualnihoDatetimu);
                // dat_odesl is required. If it is missing, DateTime.Parse receives null and
                // throws, and that exception is not caught here.
                eet.Hlavicka.dat_odesl = eet.FormatDate(DateTime.Parse(stringAktualnihoDatetimu));

                stringData = null;
                prvek=ZiskejHodnotuAtributu(ref rootUzel, "prvni_zaslani", ref stringData);
                // A missing or unparsable value makes TryParse yield false, so the header defaults
                // to prvni_zaslani = false.
                bool.TryParse(stringData, out prvniZaslani);
                eet.Hlavicka.prvni_zaslani = prvniZaslani;

                stringData = null;
                
                if (prvek = ZiskejHodnotuAtributu(ref rootUzel, "overeni", ref stringData))
                {
                    bool.TryParse(stringData, out prvniZaslani);
                    eet.Hlavicka.overeniSpecified = prvniZaslani;
                    eet.Hlavicka.overeni = prvniZaslani;
                }
                else eet.Hlavicka.overeniSpecified = false;


                stringData = null;
                if (prvek = ZiskejHodnotuAtributu(ref rootUzel, "timeout_limit", ref stringData))
                {
                    // Int32.Parse throws on a non-numeric value. Without the attribute, the
                    // helper's own Timeout value is kept.
                    eet.Timeout = Int32.Parse(stringData);
                }

                stringData = null;
                if (prvek = ZiskejHodnotuAtributu(ref rootUzel, "dic_popl", ref stringData))
                {
                    eet.Data.dic_popl = stringData;
                }
                stringData = null;
                if (prvek = ZiskejHodnotuAtributu(ref rootUzel, "dic_poverujiciho", ref stringData))
                {
                    eet.Data.dic_poverujiciho = stringData;    
                }
               
                stringData = null;
                if (prvek = ZiskejHodnotuAtributu(ref rootUzel, "id_provoz", ref stringData))
                {
                    eet.Data.id_provoz = Int32.Parse(stringData);  
                }
               
                stringData = null;
                if (prvek = ZiskejHodnotuAtributu(ref rootUzel, "id_pokl", ref stringData))
                {
                    eet.Data.id_pokl = stringData;    
                }
               
                stringData = null;
                if (prvek = ZiskejHodnotuAtributu(ref rootUzel, "porad_cis", ref stringData))
                {
                    eet.Data.porad_cis = stringData;
                }

                stringData = null;
                prvek=ZiskejHodnotuAtributu(ref rootUzel, "rezim", ref stringData);
                // rezim is required. A missing attribute passes null to Int32.Parse, which throws
                // ArgumentNullException.
                eet.Data.rezim = Int32.Parse(stringData);
              
                stringData = null;
                if (prvek = ZiskejHodnotuAtributu(ref rootUzel, "dat_trzby", ref stringData))
                {
                    // Parsed with the machine's current culture, unlike the money attributes
                    // below.
                    eet.Data.dat_trzby = eet.FormatDate(DateTime.Parse(stringData)); 
                }
                
                stringData = null;
                if (prvek = ZiskejHodnotuAtributu(ref rootUzel, "celk_trzba", ref stringData))
                {
                    // Money attributes are written with a decimal dot, whatever the machine's
                    // culture.
                    eet.Data.celk_trzba = eet.FormatMoney(Decimal.Parse(stringData, CultureInfo.InvariantCulture));  
                }
                
                stringData = null;
                if (prvek = ZiskejHodnotuAtributu(ref rootUzel, "urceno_cerp_zuct", ref stringData))
                {
                    // Each optional amount sets its paired Specified flag to true only when the
                    // attribute is present. When absent, the flag is set to false explicitly
                    // instead of keeping the default of the new helper. For example, an attribute
                    // value of "1234.50" parses as 1234.50 on any culture.
                    eet.Data.urceno_cerp_zuct = eet.FormatMoney(Decimal.Parse(stringData, CultureInfo.InvariantCulture));
                    eet.Data.urceno_cerp_zuctSpecified = true;
                }
                else eet.Data.urceno_cerp_zuctSpecified = false;
               
                stringData = null;
                if (prvek = ZiskejHodnotuAtributu(ref rootUzel, "cerp_zuct", ref stringData))
                {
                    eet.Data.cerp_zuct = eet.FormatMoney(Decimal.Parse(stringData, CultureInfo.InvariantCulture));
                    eet.Data.cerp_zuctSpecified = true;
                }
                else eet.Data.cerp_zuctSpecified = false;
               
                stringData = null;
                if (prvek = ZiskejHodnotuAtributu(ref rootUzel, "cest_sluz", ref stringData))
                {
                    eet.Data.cest_sluz = eet.FormatMoney(Decimal.Parse(stringData, CultureInfo.InvariantCulture));
                    eet.Data.cest_sluzSpecified = true;
                }
                else eet.Data.cest_sluzSpecified = false;
                
                stringData = null;
                if (prvek=ZiskejHodnotuAtributu(ref rootUzel, "zakl_dan1", ref stringData))
                {
                    eet.Data.zakl_dan1 = eet.FormatMoney(Decimal.Parse(stringData, CultureInfo.InvariantCulture));
                    eet.Data.zakl_dan1Specified = true;
                }
                else eet.Data.zakl_dan1Specified = false;    
                
                stringData = null;
                if (prvek = ZiskejHodnotuAtributu(ref rootUzel, "dan1", ref stringData))
                {
                    eet.Data.dan1 = eet.FormatMoney(Decimal.Parse(stringData, CultureInfo.InvariantCulture)); 
                    eet.Data.dan1Specified = true;
                }
                else eet.Data.dan1Specified = false;
                
                stringData = null;
                if (prvek=ZiskejHodnotuAtributu(ref rootUzel, "zakl_dan2", ref stringData))
                {
                    eet.Data.zakl_dan2 = eet.FormatMoney(Decimal.Parse(stringData, CultureInfo.InvariantCulture));  
                    eet.Data.zakl_dan2Specified = true;
                }
                else eet.Data.zakl_dan2Specified = false;
                
                stringData = null;
                if (prvek = ZiskejHodnotuAtributu(ref rootUzel, "dan2", ref stringData))
                {
                    eet.Data.dan2 = eet.FormatMoney(Decimal.Parse(stringData, CultureInfo.InvariantCulture));  
                    eet.Data.dan2Specified = true;
                }
                else eet.Data.dan2Specified = false;
               
                stringData = null;
                if (prvek = ZiskejHodnotuAtributu(ref rootUzel, "zakl_dan3", ref stringData))
                {
                    eet.Data.zakl_dan3 = eet.FormatMoney(Decimal.Parse(stringData, CultureInfo.InvariantCulture));
                    eet.Data.zakl_dan3Specified = true; 
                }
                else eet.Data.zakl_dan3Specified = false;
                
                stringData = null;
                if (prvek=ZiskejHodnotuAtributu(ref rootUzel, "dan3", ref stringData))
                {
                    eet.Data.dan3 = eet.FormatMoney(Decimal.Parse(stringData, CultureInfo.InvariantCulture)); 
                    eet.Data.dan3Specified = true;
                }
                else eet.Data.dan3Specified = false;
                
                stringData = null;
                if (prvek = ZiskejHodnotuAtributu(ref rootUzel, "zakl_nepodl_dph", ref stringData))
                {
                    eet.Data.zakl_nepodl_dph = eet.FormatMoney(Decimal.Parse(stringData, CultureInfo.InvariantCulture));
                    eet.Data.zakl_nepodl_dphSpecified = true;
                }
                else eet.Data.zakl_nepodl_dphSpecified = false;
                
                stringData = null;
                if (prvek = ZiskejHodnotuAtributu(ref rootUzel, "pouzit_zboz1", ref stringData))
                {
                    eet.Data.pouzit_zboz1 = eet.FormatMoney(Decimal.Parse(stringData, CultureInfo.InvariantCulture));  
                    eet.Data.pouzit_zboz1Specified = true;
                }
                else eet.Data.pouzit_zboz1Specified = false;
                
                stringData = null;
                if (prvek = ZiskejHodnotuAtributu(ref rootUzel, "pouzit_zboz2", ref stringData))
                {
                    eet.Data.pouzit_zboz2 = eet.FormatMoney(Decimal.Parse(stringData, CultureInfo.InvariantCulture));   
                    eet.Data.pouzit_zboz2Specified = true;
                }
                else eet.Data.pouzit_zboz2Specified = false;
               
                stringData = null;
                if (prvek = ZiskejHodnotuAtributu(ref rootUzel, "pouzit_zboz3", ref stringData))
                {
                    eet.Data.pouzit_zboz3 = eet.FormatMoney(Decimal.Parse(stringData, CultureInfo.InvariantCulture));    
                    eet.Data.pouzit_zboz3Specified = true;
                }
                else eet.Data.pouzit_zboz3Specified = false;
               
                // urceni is never reassigned after its declaration, so the method returns
                // String.Empty.
                vratka = urceni;
                // Runs only after every header and data field above has been assigned. PKP and BKP
                // are copied out only when both are non-null.
                eet.VypoctiPKPaBKP();


                if ((eet.PKP != null) && (eet.BKP != null))
                {
                    VratkaPKP = eet.PKP;
                    VratkaBKP = eet.BKP;
                }


                // In offline mode nothing is sent and VratkaFIK is left untouched. Online, the FIK
                // is copied only when OdeslaniTrzby returns true.
                if (!offlineRezim)
                {
                    if (eet.OdeslaniTrzby())
                    {
                        VratkaFIK = eet.Potvrzeni.fik;
                    }
                }

                //XML pro Request
                if (!String.IsNullOrEmpty(eet.XMLRequest))
                {
                    // Round-tripping through XDocument re-serializes the XML with indentation. A
                    // null or empty string is passed through as is, because parsing it would
                    // throw.
                    VratkaRequest = XDocument.Parse(eet.XMLRequest).ToString();
                }
                else VratkaRequest = eet.XMLRequest;

                //XML pro Response
                if (!String.IsNullOrEmpty(eet.XMLResponse))
                {
                    VratkaResponse = XDocument.Parse(eet.XMLResponse).ToString();
                }
                else VratkaResponse = eet.XMLResponse;
            }
            catch (WebException webEx)
            {
                // Only a timeout sets VratkaPrekrocenCasovyLimit to "true". Any other WebException
                // shows its message and leaves the flag "false". In both cases the message also
                // goes to VratkaServisniData.
                if(webEx.Status==WebExceptionStatus.Timeout)
                {
                    // MessageBox.Show blocks the calling thread until the user closes the dialog.
                    MessageBox.Show(webEx.Message);
                    VratkaServisniData = webEx.Message;
                    VratkaPrekrocenCasovyLimit = "true";
                }

                else MessageBox.Show(webEx.Message);

                VratkaServisniData = webEx.Message;
                
            }
            return vratka;
        }

        /// <summary>
        /// Returns true and the attribute's text when the attribute exists, even if that text is
        /// empty. Otherwise it returns false and sets the output to null. Callers rely on the null
        /// to reset stringData. Anode must be an XmlElement, because a null or non-element node
        /// makes element null and HasAttribute throws.
        /// </summary>
        public bool ZiskejHodnotuAtributu(ref XmlNode Anode, string ANazevAtribut, ref string AHodnotaAtributu)
        {
            XmlElement element = null;
            element = Anode as XmlElement;
            if (element.HasAttribute(ANazevAtribut))
            {
              AHodnotaAtributu = Anode.Attributes[ANazevAtribut].Value;
              return true;   
            }
            else
            { 
              AHodnotaAtributu = null;
              return false; 
            }
        }

        /// <summary>
        /// Searches the current user's personal store for a certificate whose SHA-1 hash string
        /// equals the given thumbprint, ignoring case. For example, "ab12…" matches a stored
        /// "AB12…". A match without a private key is skipped and the search continues. If nothing
        /// fits, the method throws with the thumbprint in the message, so it never returns null.
        /// </summary>
        public X509Certificate2 NacistCertifikatUloziste(string AOtiskCertifikatu)
        {
            X509Certificate2 certPopl = null;
            try
            {
                X509Store store = new X509Store(StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection collection = store.Certificates;
                foreach (X509Certificate2 certifikatStoreMS in collection)
		        {
                    // Reset on every pass so that certPopl is non-null after the loop only if a
                    // break happened.
                    certPopl = null;
                    if (String.Compare(certifikatStoreMS.GetCertHashString(), AOtiskCertifikatu, true)==0) 
                    {
                            if (certifikatStoreMS.HasPrivateKey)
                            {
                                certPopl = certifikatStoreMS;
                                break;
                            }
                    }
                }
                if (certPopl == null) throw new Exception("Nepodařilo se nalézt žádný použitelný certifikát poplatníka s kryptografickým otiskem souboru: \"" + AOtiskCertifikatu + "\".");
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return certPopl;
        }

        /// <summary>
        /// Builds root/certifikaty/certifikat elements, one for each certificate in the current
        /// user's store that has a private key. Each element carries the subject, expiration date,
        /// issuer, serial number and hash as attributes. The cert_hash attribute holds the same
        /// thumbprint string that NacistCertifikatUloziste compares, so a client can pass it back
        /// as otisk_krypto.
        /// </summary>
        public string VratitXMLUlozisteCert(ref string Vratka)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            // Indenting puts each certificate element on its own line, and NewLineOnAttributes
            // also splits its five attributes onto separate lines.
            settings.NewLineOnAttributes = true;
            settings.Encoding = Encoding.UTF8;

            StringBuilder sb = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(sb, settings))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("root");
          
                X509Certificate2 certPopl = null;
                bool nalezen = false;
                try
                {
                    X509Store store = new X509Store(StoreLocation.CurrentUser);
                    store.Open(OpenFlags.ReadOnly);
                    X509Certificate2Collection collection = store.Certificates;
                    writer.WriteStartElement("certifikaty");
                    foreach (X509Certificate2 certifikatStoreMS in collection)
                    {
                        certPopl = null;
                        // Certificates without a private key are left out of the list.
                        if (certifikatStoreMS.HasPrivateKey)
                        {
                                certPopl = certifikatStoreMS;
                                nalezen = true;
                                
                                writer.WriteStartElement("certifikat");
                                writer.WriteStartAttribute("subject");
                                writer.WriteValue(certPopl.Subject);
                                writer.WriteEndAttribute();
                                writer.WriteStartAttribute("expiration_date");
                                writer.WriteValue(certPopl.GetExpirationDateString());
                                writer.WriteEndAttribute();
                                writer.WriteStartAttribute("issuer");
                                writer.WriteValue(certPopl.Issuer);
                                writer.WriteEndAttribute();
                                writer.WriteStartAttribute("serial_number");
                                writer.WriteValue(certPopl.SerialNumber);
                                writer.WriteEndAttribute();
                                writer.WriteStartAttribute("cert_hash");
                                writer.WriteValue(certPopl.GetCertHashString());
                                writer.WriteEndAttribute();
                                writer.WriteEndElement();
                        }
                    }
                    // When no certificate qualifies, the exception leaves the using block, so the
                    // caller gets the exception instead of a partly written document.
                    if (!nalezen) throw new Exception("Nepodařilo se nalézt žádný použitelný certifikát poplatníka s kryptografickým otiskem souboru: \"x\".");
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                // Closes certifikaty, and the next WriteEndElement closes root.
                // WriteStartElement("certifikaty") is inside the try, so these run only on
                // success.
                writer.WriteEndElement();

                writer.WriteEndElement();
                
                writer.WriteEndDocument();
            }

            // The writer is disposed when the using block ends, which flushes its output into sb
            // before the string is read.
            return sb.ToString(); 
        }      
    }
}
