// Stand-in for the EET server of the Czech Financial Administration (schema v3), which can't be
// reached here. It checks each posted sale as that server does: the WS-Security signature, then PKP
// and BKP, and answers with a new FIK, or with Chyba kod 0 (verification mode), 4 (signature) or
// 5 (codes). Start: mono stubs/bin/Debug/net48/EETServer.exe http://127.0.0.1:8080/
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using EETLibrary;

namespace EETServer
{
    public class Program
    {
        static void Main(string[] args)
        {
            Spustit(args[0]);
            Console.WriteLine("EET stand-in listens on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on the URL prefix and answers each posted sale on a background thread.
        /// </summary>
        public static void Spustit(string APrefix)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(APrefix);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext kontext = listener.GetContext();
                    try
                    {
                        Odpovedet(kontext);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        kontext.Response.StatusCode = 500;
                        kontext.Response.Close();
                    }
                }
            }) { IsBackground = true }.Start();
        }

        static void Odpovedet(HttpListenerContext AKontext)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.Load(AKontext.Request.InputStream);
            XmlNamespaceManager nsm = new XmlNamespaceManager(doc.NameTable);
            nsm.AddNamespace("eet", EETHelper.NS);
            nsm.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            nsm.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
            XmlElement hlavicka = (XmlElement)doc.SelectSingleNode("//eet:Trzba/eet:Hlavicka", nsm);
            XmlElement data = (XmlElement)doc.SelectSingleNode("//eet:Trzba/eet:Data", nsm);
            string pkp = doc.SelectSingleNode("//eet:KontrolniKody/eet:pkp", nsm).InnerText;
            string bkp = doc.SelectSingleNode("//eet:KontrolniKody/eet:bkp", nsm).InnerText;
            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(doc.SelectSingleNode("//wsse:BinarySecurityToken", nsm).InnerText));
            SignedXmlWsu podpis = new SignedXmlWsu(doc);
            podpis.LoadXml((XmlElement)doc.SelectSingleNode("//ds:Signature", nsm));

            string ted = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
            XNamespace eet = EETHelper.NS;
            XElement odpovedHlavicka = new XElement(eet + "Hlavicka", new XAttribute("uuid_zpravy", hlavicka.GetAttribute("uuid_zpravy")));
            XElement vysledek;
            Func<int, string, XElement> chyba = (kod, text) =>
            {
                odpovedHlavicka.Add(new XAttribute("dat_odmit", ted));
                return new XElement(eet + "Chyba", new XAttribute("kod", kod), new XAttribute("test", "true"), text);
            };
            if (!podpis.CheckSignature(cert, true))
            {
                vysledek = chyba(4, "Neplatny podpis SOAP zpravy");
            }
            else if (!PlatneKody(cert, data, pkp, bkp))
            {
                vysledek = chyba(5, "Neplatny kontrolni bezpecnostni kod poplatnika (BKP)");
            }
            else if (hlavicka.GetAttribute("overeni") == "true")
            {
                vysledek = chyba(0, "Datovou zpravu evidovane trzby v overovacim modu se podarilo zpracovat");
            }
            else
            {
                odpovedHlavicka.Add(new XAttribute("bkp", bkp), new XAttribute("dat_prij", ted));
                string fik = Guid.NewGuid() + "-" + new Random().Next(256).ToString("x2");
                vysledek = new XElement(eet + "Potvrzeni", new XAttribute("fik", fik), new XAttribute("test", "true"));
            }

            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            XElement obalka = new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap),
                new XElement(soap + "Body", new XElement(eet + "Odpoved", new XAttribute(XNamespace.Xmlns + "eet", eet), odpovedHlavicka, vysledek)));
            byte[] odpoved = Encoding.UTF8.GetBytes(obalka.ToString(SaveOptions.DisableFormatting));
            AKontext.Response.ContentType = "text/xml; charset=utf-8";
            AKontext.Response.OutputStream.Write(odpoved, 0, odpoved.Length);
            AKontext.Response.Close();
        }

        /// <summary>
        /// PKP must verify with the certificate over the sale's text as sent, and BKP must be the
        /// SHA-1 of the PKP's bytes in five groups of eight upper-case hex digits.
        /// </summary>
        static bool PlatneKody(X509Certificate2 ACert, XmlElement AData, string APKP, string ABKP)
        {
            string text = String.Join("|", new[] { "dic_popl", "id_provoz", "id_pokl", "porad_cis", "dat_trzby", "celk_trzba" }.Select(a => AData.GetAttribute(a)));
            byte[] podpis;
            try
            {
                podpis = Convert.FromBase64String(APKP);
            }
            catch (FormatException)
            {
                return false;
            }
            string hash = BitConverter.ToString(SHA1.Create().ComputeHash(podpis)).Replace("-", "");
            return ACert.GetRSAPublicKey().VerifyData(Encoding.UTF8.GetBytes(text), podpis, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                && ABKP == Regex.Replace(hash, ".{8}(?!$)", "$0-");
        }
    }
}
