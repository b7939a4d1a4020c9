// Plays the cash register's part: creates ZpracovaniTrzby as the register does through COM.
// Given a sale XML file it registers the sale and prints each value that comes back; given no
// file it prints the current user's usable certificates.
using System;
using System.IO;
using EETHook;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            ZpracovaniTrzby zpracovani = new ZpracovaniTrzby();
            string vratka = String.Empty;
            if (args.Length == 0)
            {
                Console.WriteLine(zpracovani.VratitXMLUlozisteCert(ref vratka));
                return;
            }

            string request = "", response = "", fik = "", pkp = "", bkp = "", uuid = "", servisniData = "", casovyLimit = "";
            vratka = zpracovani.ZpracovatPozadavek(File.ReadAllText(args[0]), ref request, ref response, ref fik, ref pkp, ref bkp, ref uuid, ref servisniData, ref casovyLimit);
            Console.WriteLine("vratka: " + vratka);
            Console.WriteLine("VratkaUUID: " + uuid);
            Console.WriteLine("VratkaPKP: " + pkp);
            Console.WriteLine("VratkaBKP: " + bkp);
            Console.WriteLine("VratkaFIK: " + fik);
            Console.WriteLine("VratkaPrekrocenCasovyLimit: " + casovyLimit);
            Console.WriteLine("VratkaServisniData: " + servisniData);
            Console.WriteLine("VratkaRequest:\n" + request);
            Console.WriteLine("VratkaResponse:\n" + response);
        }
    }
}
