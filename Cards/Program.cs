/*
 * Sets the thread culture to Slovak with a comma decimal separator and no group separator, then
 * loads positional settings from UserSettings.xml beside the executable into CommonServices. It
 * deletes any existing output file named after the first argument in the store directory. It then
 * calls the native VratHodTxt with that argument and the configured paths, and appends the
 * returned byte, or "Error" if the call throws, to VratHod.txt.
 */
using System.Globalization;
using System.Threading;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml;

namespace Cards
{
    class Program
    {
        static void Main(string[] args)
        {
            CultureInfo ci = new CultureInfo("sk-SK");
            // Both culture properties get the same instance, so the separator changes below apply
            // to each of them.
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;
            Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator = ",";
            Thread.CurrentThread.CurrentUICulture.NumberFormat.NumberDecimalSeparator = ",";
            Thread.CurrentThread.CurrentCulture.NumberFormat.NumberGroupSeparator = "";
            Thread.CurrentThread.CurrentUICulture.NumberFormat.NumberGroupSeparator = "";
            XmlDocument xDoc = new XmlDocument();
            string MyAsmDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            xDoc.Load(Path.Combine(MyAsmDir, "UserSettings.xml"));
            // Settings are picked by child index, not by element name, so the order of elements in
            // the XML decides which value lands where; an XML comment inside the root element
            // would shift every index.
            CommonServices.ComPort = xDoc.DocumentElement.ChildNodes[0].InnerText;
            CommonServices.PluNumber = Convert.ToInt32(xDoc.DocumentElement.ChildNodes[4].InnerText);
            CommonServices.StorePath = xDoc.DocumentElement.ChildNodes[2].InnerText;
            CommonServices.EcrType = xDoc.DocumentElement.ChildNodes[3].InnerText;
            CommonServices.MrpPath = xDoc.DocumentElement.ChildNodes[5].InnerText;
            CommonServices.WholeStorePath = xDoc.DocumentElement.ChildNodes[6].InnerText;

            // Append mode creates VratHod.txt if it is missing, and results from successive runs
            // follow each other with no separator.
            FileStream fs = System.IO.File.Open(Path.Combine(CommonServices.WholeStorePath, "VratHod.txt"), FileMode.Append, FileAccess.Write);
            StreamWriter sw = new StreamWriter(fs);

            // args[0] must be supplied; without it an IndexOutOfRangeException is thrown before
            // the native call.
            if (System.IO.File.Exists(Path.Combine(CommonServices.WholeStorePath, args[0] + ".txt"))) { System.IO.File.Delete(Path.Combine(CommonServices.WholeStorePath, args[0] + ".txt")); }
            // 10 is written only if VratHodTxt returns it, since any exception writes "Error"
            // instead.
            byte rc = System.Convert.ToByte(10);

            String agenda;
            agenda = args[0];
            try
            {
                rc = Pinvoke.VratHodTxt(ref agenda, CommonServices.MrpPath, CommonServices.WholeStorePath);
                sw.Write(rc.ToString());
            }
            catch
            {
                sw.Write("Error");
                Thread.Sleep(100);
            }
            sw.Close();
            fs.Close();
        }
    }

    public static class Pinvoke
    {
        [DllImport("OMO.dll", CharSet = CharSet.Auto)]
        public static extern Byte ZamkniFirmu([MarshalAs(UnmanagedType.LPStr)] string path, uint sklad, Byte verzia);
        [DllImport("OMO.dll", CharSet = CharSet.Auto)]
        public static extern Byte OdomkniFirmu();
        [DllImport("OMO.dll", CharSet = CharSet.Auto)]
        public static extern Byte PridajPohybPreCitacku(bool prijemka, Byte druhPohybu, uint ico, [MarshalAs(UnmanagedType.LPStr)] string polozky, [MarshalAs(UnmanagedType.LPStr)] string cisloPohybu, uint zaokruh);
        /// <summary>
        /// The agenda string is passed by ref as an ANSI BSTR, so the native side may replace it.
        /// </summary>
        [DllImport("OMO.dll", CharSet = CharSet.Auto)]
        public static extern Byte VratHodTxt([MarshalAs(UnmanagedType.AnsiBStr)] ref String agenda, [MarshalAs(UnmanagedType.AnsiBStr)] string mrpPath, [MarshalAs(UnmanagedType.AnsiBStr)] string path);
    }
}
