/*
 * Posts one stock movement through the native OMO.dll, using settings from UserSettings.xml beside
 * the executable and the item text in mrppolozky.txt. Main calls ZamkniFirmu with args[0] and
 * args[1], then PridajPohybPreCitacku with args[2] and the whole file text, then OdomkniFirmu.
 * CommonServices holds the settings as shared static state. Native status bytes become process
 * exit codes through ErrorCode, and a successful posting returns 3.
 */
using System;
using System.Xml;
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Threading;

namespace Store
{
    class Program
    {
        /// <returns> 10 - zatvorena plocha
        /// 20 - neplatny PLU
        /// 30 - neplatny identifikator sortimentu
        /// 40 - uzival
        /// 50 - neexistuje sklad na tomto pocitaci
        /// 60 - zly kod pohybu
        /// 70 - neexistuje dana meracia jednotka
        /// 80 - vyporiadavanie pohybu
        /// 90 - pridavanie pohybu
        /// 100 - neplatne zaokruhlenie
        /// </returns>
        /// <param name="args">0-stavObdobia,1-republika,2-kodPohybu</param>
        static int Main(string[] args)
        {
            // With sk-SK, a comma as the decimal separator and no group separator, this thread
            // formats 1234.5 as "1234,5".
            CultureInfo customCulture = new CultureInfo("sk-SK");

            Thread.CurrentThread.CurrentCulture = customCulture;
            Thread.CurrentThread.CurrentUICulture = customCulture;
            Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator = ","; 
            Thread.CurrentThread.CurrentUICulture.NumberFormat.NumberDecimalSeparator = ",";
            Thread.CurrentThread.CurrentCulture.NumberFormat.NumberGroupSeparator = "";
            Thread.CurrentThread.CurrentUICulture.NumberFormat.NumberGroupSeparator = "";

            #region Odoslanie pohybu
            XmlDocument doc = new XmlDocument();
            // Settings are read by child position, not by element name, so their order in the file
            // matters. Child 1 is not read. A comment or an extra element before them shifts every
            // index.
            doc.Load(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "UserSettings.xml"));
            CommonServices.ComPort = doc.DocumentElement.ChildNodes[0].InnerText;
            CommonServices.PluNumber = Convert.ToInt32(doc.DocumentElement.ChildNodes[4].InnerText);
            CommonServices.StorePath = doc.DocumentElement.ChildNodes[2].InnerText;
            CommonServices.EcrType = doc.DocumentElement.ChildNodes[3].InnerText;
            CommonServices.MrpPath = doc.DocumentElement.ChildNodes[5].InnerText;
            CommonServices.WholeStorePath = doc.DocumentElement.ChildNodes[6].InnerText;

            FileStream polozky = File.Open(Path.Combine(CommonServices.WholeStorePath, "mrppolozky.txt"), FileMode.Open, FileAccess.Read);
            StreamReader sr = new StreamReader(polozky);

            // FileMode.Create empties log.txt on each run, so it holds only the latest successful
            // posting.
            FileStream mrpLog = File.Open(Path.Combine(CommonServices.WholeStorePath, "log.txt"), FileMode.Create, FileAccess.Write);
            BinaryWriter logWriter = new BinaryWriter(mrpLog);
            byte zamkni = Convert.ToByte(10);
            byte pridaj = Convert.ToByte(10);
            byte odomkni = Convert.ToByte(10);

            // A missing or unparsable args[0] or args[1] throws inside this try, as does a failing
            // native call. Both end in the catch and return 0.
            try { zamkni = Pinvoke.ZamkniFirmu(CommonServices.MrpPath, Convert.ToUInt32(args[0]), Convert.ToByte(args[1])); }
            catch { sr.Close(); polozky.Close(); logWriter.Close(); return 0; }
            // A failed lock ends the run before anything is posted.
            if (zamkni != 0x00) { sr.Close(); polozky.Close(); logWriter.Close(); return ErrorCode(zamkni); }

            // The whole item file goes over as a single ANSI string. The other arguments are fixed
            // at false, 0, "0" and 0. A throw here still unlocks before returning 1.
            try { pridaj = Pinvoke.PridajPohybPreCitacku(false, Convert.ToByte(args[2]), 0, sr.ReadToEnd(), "0", 0); }
            catch { Pinvoke.OdomkniFirmu(); sr.Close(); polozky.Close(); logWriter.Close(); return 1; }

            switch (pridaj)
            {
                // Status 0x00 and 0x07 both count as a successful posting; only these paths write
                // the log. Every path after the lock unlocks the ledger.
                case 0x00:
                case 0x07:
                    try { odomkni = Pinvoke.OdomkniFirmu(); }
                    catch { sr.Close(); polozky.Close(); logWriter.Close(); return 2; }
                    // The log gets three raw status bytes in call order, for example 00 07 00, not
                    // text.
                    logWriter.Write(zamkni);
                    logWriter.Write(pridaj);
                    logWriter.Write(odomkni);
                    logWriter.Close();
                    mrpLog.Close();
                    sr.Close();
                    polozky.Close(); 
                    return 3;
                default: Pinvoke.OdomkniFirmu(); sr.Close(); polozky.Close(); logWriter.Close(); return ErrorCode(pridaj);
            }
            #endregion
        }

        /// <summary>
        /// Turns a native status into an exit code: 0x01 to 0x04 map to 10 to 40, and 0x32 to 0x64
        /// map to their own decimal values, so 0x3C gives 60. Any other status gives 1, the same
        /// code Main returns when posting throws.
        /// </summary>
        private static int ErrorCode(byte status)
        {
            switch (status)
            { 
                case 0x01: return 10;
                case 0x02: return 20;
                case 0x03: return 30;
                case 0x04: return 40;
                case 0x32: return 50;
                case 0x3C: return 60;
                case 0x46: return 70;
                case 0x50: return 80;
                case 0x5A: return 90;
                case 0x64: return 100;
                default: return 1;
            }
        }


    }

    /// <summary>
    /// Stdcall imports from OMO.dll. Each returns a status byte, and string parameters are
    /// marshalled as ANSI.
    /// </summary>
    public static class Pinvoke
    {
        [DllImport("OMO.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern byte ZamkniFirmu([MarshalAs(UnmanagedType.LPStr)] string path, uint sklad, byte verzia);

        [DllImport("OMO.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern byte OdomkniFirmu();

        [DllImport("OMO.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern byte PridajPohybPreCitacku(bool prijemka, byte druhPohybu, uint ico,
            [MarshalAs(UnmanagedType.LPStr)]string polozky, [MarshalAs(UnmanagedType.LPStr)]string cisloPohybu, uint zaokruh);

        /// <summary>
        /// Because agenda is passed by ref, the native side can replace the caller's string.
        /// </summary>
        [DllImport("OMO.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern byte VratHodTxt([MarshalAs(UnmanagedType.AnsiBStr)] ref string agenda, [MarshalAs(UnmanagedType.AnsiBStr)] string mrpPath, [MarshalAs(UnmanagedType.AnsiBStr)]string path);
    }
}
