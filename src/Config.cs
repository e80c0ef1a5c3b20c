using System;
using System.Collections.Generic;
using System.IO;

namespace SolteVan
{
    /// <summary>Dateien und Adressen des Programms.</summary>
    internal static class Const
    {
        public static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "soltevan");
        public static readonly string ConfigFile = Path.Combine(DataDir, "config.txt");
        public static readonly string StatusFile = Path.Combine(DataDir, "status.txt");
        public static readonly string LogFile = Path.Combine(DataDir, "soltevan.log");
        public static readonly string CertDir = Path.Combine(DataDir, "zertifikat");
        public const string RegisterUrl = "https://ddns-service.example/registrieren";
        public const string DefaultServer = "https://ddns-service.example:8443";
    }

    /// <summary>Gespeicherte Einstellungen (Key=Value-Datei in Const.ConfigFile).</summary>
    internal class Config
    {
        public const int MinPasswordLength = 10;

        public string Server = Const.DefaultServer;
        public string Hostname = "", Username = "", Password = "";
        /// <summary>"pc", "router" or "ha".</summary>
        public string Mode = "";
        public bool SendIPv6, CertEnabled, CertStore;
        public string HaUrl = "";

        public bool IsComplete
        {
            get { return Hostname.Length > 0 && Username.Length > 0 && Password.Length > 0; }
        }

        public static Config Load()
        {
            Dictionary<string, string> d = Util.ReadKv(Const.ConfigFile);
            var c = new Config();
            if (Util.Get(d, "Server").Length > 0) c.Server = Util.Get(d, "Server");
            c.Hostname = Util.Get(d, "Hostname");
            c.Username = Util.Get(d, "Username");
            c.Password = Util.Get(d, "Password");
            c.Mode = Util.Get(d, "Mode");
            c.SendIPv6 = Util.Get(d, "SendIPv6") == "1";
            c.CertEnabled = Util.Get(d, "CertEnabled") == "1";
            c.CertStore = Util.Get(d, "CertStore") == "1";
            c.HaUrl = Util.Get(d, "HaUrl");
            return c;
        }

        public void Save()
        {
            var d = new Dictionary<string, string>();
            d["Server"] = Server;
            d["Hostname"] = Hostname;
            d["Username"] = Username;
            d["Password"] = Password;
            d["Mode"] = Mode;
            d["SendIPv6"] = SendIPv6 ? "1" : "0";
            d["CertEnabled"] = CertEnabled ? "1" : "0";
            d["CertStore"] = CertStore ? "1" : "0";
            d["HaUrl"] = HaUrl;
            Util.WriteKv(Const.ConfigFile, d);
        }
    }
}
