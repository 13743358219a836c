/*
 * Static helpers shared by a Windows Forms application. They convert between comma- or
 * space-separated number lists, hex text and ASCII, search byte arrays, query the network (ping,
 * host name, local IPv4 addresses), extract embedded resources to disk, detect designer mode, and
 * save or load a user table as XML. IsLegalSoftware decides whether the program may run: it checks
 * the activation license first, otherwise opens a USB key through NT158App, verifies its data and
 * closes it. OpenUsbDog must run before VerifyUsbDogData, because verification reads the handle
 * and data block that opening stores in static fields. LoadParams and SaveParams both work on the
 * same static dctUsers dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using OBDAFEN.ActivationControls;
using NT.Net.App;
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Sockets;
using System.ComponentModel;

namespace OBDAFEN.PubVarFuncs
{
    /// <summary>
    /// Alignment values that ConvertToTextAligns produces from the names held in dctAlignment.
    /// </summary>
    public enum TextAlign { Left, Center, Right }

    /// <summary>
    /// Notification data whose Msg, Data and Ex are set only through the constructor and are
    /// read-only to everyone else.
    /// </summary>
    public class vmTcpIpNotifyEventArgs : EventArgs
    {
        public enum MsgType { RecvData, SentData, Error, Except };
        public MsgType Msg { get; private set; }
        public object Data { get; private set; }
        public Exception Ex { get; private set; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public vmTcpIpNotifyEventArgs(MsgType Msg, object data = null, Exception e = null)
        {
            this.Msg = Msg; Data = data; Ex = e;
        }
    }

    public class vmPubVarFuncs
    {
        /// <summary>
        /// Splits on commas and maps each piece through dctAlignment by exact, case-sensitive name,
        /// so "Left,Right" gives [Left, Right]. Any unknown piece makes the whole result null
        /// rather than a partial array, including an empty piece from "Left,,Right" or a padded one
        /// such as " Center".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TextAlign[] ConvertToTextAligns(string aligns)
        {
            string[] keys = dctAlignment.Keys.ToArray();
            List<TextAlign> list = new List<TextAlign>();
            string[] values = aligns.Split(new char[1]
            {
            ','
            });
            for (int i = 0; i < values.Length; i++)
            {
                string name = values[i];
                if (!keys.Contains(name))
                {
                    return null;
                }
                // The key check above guarantees exactly one matching entry, which Single
                // requires.
                list.Add(dctAlignment.Where((x) => x.Key == name).Select((s) => s.Value).Single<TextAlign>());
            }
            return list.ToArray();
        }

        /// <summary>
        /// Lowercase hex padded to two digits: 10 gives "0x0a" and 255 gives "0xff".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string HexByte(byte B)
        {
            string text = Convert.ToString(B, 16);
            if (text.Length < 2)
            {
                text = "0" + text;
            }
            return "0x" + text;
        }

        /// <summary>
        /// Pads to four lowercase digits: 300 is "12c", which becomes "0x012c".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string HexWord(ushort W)
        {
            string text = Convert.ToString(W, 16);
            while (text.Length < 4)
            {
                text = "0" + text;
            }
            return "0x" + text;
        }

        /// <summary>
        /// Each comma-separated piece that parses as an int becomes uppercase hex cut to its first
        /// four digits, so 70000 (hex 11170) gives "1117" and -1 (FFFFFFFF) gives "FFFF". Pieces
        /// that do not parse are copied unchanged, so "10,255,x" gives "A FF x".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string StringValuesToHexString(string s)
        {
            if (s.Length == 0)
            {
                return "";
            }
            string text = "";
            string[] array = s.Split(new char[1]
            {
            ','
            });
            foreach (string value in array)
            {
                int result;
                if (int.TryParse(value, out result))
                {
                    string hex = Convert.ToString(result, 16).ToUpper();
                    if (hex.Length > 4)
                    {
                        hex = hex.Substring(0, 4);
                    }
                    text = text + " " + hex;
                }
                else
                {
                    text = text + " " + value;
                }
            }
            // Every piece was added with a leading space, so Substring(1) removes the first one.
            return (text.Length <= 0) ? text : text.Substring(1);
        }

        /// <summary>
        /// Reads each comma-separated piece as hex and writes it in decimal, so "A,FF" gives "10
        /// 255". At the first piece that fails to convert, the error is logged and the decimals
        /// built so far are returned: "A,zz,1" gives "10".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string HexStringValuesToString(string s)
        {
            if (s.Length == 0)
            {
                return "";
            }
            string text = "";
            try
            {
                string[] array = s.Split(new char[1]
                {
                ','
                });
                foreach (string value in array)
                {
                    text = text + " " + Convert.ToInt32(value, 16).ToString();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(s + " convert err,Msg:" + ex.Message);
            }
            return (text.Length <= 0) ? text : text.Substring(1);
        }

        /// <summary>
        /// Expects space-separated tokens of exactly two hex digits; repeated spaces are dropped by
        /// RemoveEmptyEntries. "48 69" decodes as ASCII to "Hi", while any malformed token makes
        /// the whole result empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string HexStringToString(string hs)
        {
            string[] array = hs.Split(new char[1]
            {
            ' '
            }, StringSplitOptions.RemoveEmptyEntries);
            byte[] bytes = new byte[array.Length];
            for (int i = 0; i < array.Length; i++)
            {
                // The \z anchor matches only at the very end of the token, so a token with a
                // trailing newline is rejected, which $ would have allowed.
                if (!Regex.IsMatch(array[i], @"^[A-Fa-f0-9]{2}\z"))
                {
                    return "";
                }
                bytes[i] = Convert.ToByte(array[i], 16);
            }
            return Encoding.ASCII.GetString(bytes);
        }

        /// <summary>
        /// Encodes as ASCII, where characters outside the range become '?', then formats the bytes
        /// through BytesToHexString.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string StringToHexString(string s, bool bUseSpace)
        {
            if (s.Length == 0)
            {
                return "";
            }
            byte[] bytes = Encoding.ASCII.GetBytes(s);
            return BytesToHexString(bytes, bUseSpace);
        }

        /// <summary>
        /// Writes two uppercase digits per byte: {0x0A, 0xFF} gives "0A FF" with bUseSpace and
        /// "0AFF" without it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string BytesToHexString(byte[] b, bool bUseSpace)
        {
            if (b.Length == 0)
            {
                return "";
            }
            string text = "";
            if (bUseSpace)
            {
                for (int i = 0; i < b.Length; i++)
                {
                    text = text + " " + b[i].ToString("X2");
                }
                return (text.Length == 0) ? "" : text.Substring(1);
            }
            for (int j = 0; j < b.Length; j++)
            {
                text += b[j].ToString("X2");
            }
            return text;
        }

        /// <summary>
        /// Writes each comma-separated integer with at least four uppercase hex digits, and an
        /// unparseable piece as "FFFF". Wider values are not cut, so 70000 gives "11170" and -1
        /// gives "FFFFFFFF". An empty input gives "FFFF".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Int16ToHexString(string val)
        {
            string[] array = val.Split(new char[1]
            {
            ','
            });
            if (array.Length == 0)
            {
                return "";
            }
            string text = "";
            for (int i = 0; i < array.Length; i++)
            {
                int result = 0;
                if (int.TryParse(array[i], out result))
                {
                    text = text + " " + result.ToString("X4");
                }
                else
                {
                    text += " FFFF";
                }
            }
            return (text == "") ? "" : text.Substring(1);
        }

        /// <summary>
        /// Same scheme with eight digits: "1,-1,a" gives "00000001 FFFFFFFF FFFFFFFF".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Int32ToHexString(string val)
        {
            string[] array = val.Split(new char[1]
            {
            ','
            });
            if (array.Length == 0)
            {
                return "";
            }
            string text = "";
            for (int i = 0; i < array.Length; i++)
            {
                int result = 0;
                if (int.TryParse(array[i], out result))
                {
                    text = text + " " + result.ToString("X8");
                }
                else
                {
                    text += " FFFFFFFF";
                }
            }
            return (text == "") ? "" : text.Substring(1);
        }

        /// <summary>
        /// Sends one ping with a 1000 ms timeout and measures usedTime by wall clock around Send. A
        /// timeout returns false with usedTime near 1000, while a bad address or an exception
        /// returns false with usedTime 0. The finally block disposes the Ping on every path.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsNetGood(string ipAddr, out int usedTime)
        {
            Ping ping = new Ping();
            usedTime = 0;
            try
            {
                IPAddress ipAddress = IPAddress.Parse(ipAddr);
                DateTime now = DateTime.Now;
                PingReply pingReply = ping.Send(ipAddress, 1000);
                usedTime = (int)(DateTime.Now - now).TotalMilliseconds;
                return pingReply.Status == IPStatus.Success;
            }
            catch
            {
                return false;
            }
            finally
            {
                ping.Dispose();
            }
        }

        /// <summary>
        /// Brute-force search for the first position where seg occurs in data. For data {1,2,3,2,3}
        /// and seg {2,3} the result is 1. An empty seg returns 0, and a seg longer than data skips
        /// the loop and returns -1.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int IndexOf(byte[] data, byte[] seg)
        {
            if (seg.Length == 0)
            {
                return 0;
            }
            bool match = false;
            for (int i = 0; i < data.Length - seg.Length + 1; i++)
            {
                match = true;
                int j = 0;
                int k = i;
                while (j < seg.Length)
                {
                    if (data[k] != seg[j])
                    {
                        match = false;
                        break;
                    }
                    j++;
                    k++;
                }
                if (match)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Each NT158App call returning nonzero stops the sequence with false. The order is: find
        /// keys of type dogTypeName into dogHandles, log in to the first one, turn its LED on, read
        /// dogDataLength bytes of file 0 into dogData, and decrypt that buffer. Only after all of
        /// these succeed is dogOpened set.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool OpenUsbDog()
        {
            long num = 0L;
            num = NT158App.NT158Find(dogTypeName, out dogHandles, ref dogCount);
            if (num != 0L)
            {
                return false;
            }
            long u3Pass = 0L;
            long u3ID = 0L;
            long u4Group = 0L;
            long u4ProdID = 0L;
            num = NT158App.NT158Login(dogHandles[0], u3Pass, u3ID, u4Group, u4ProdID);
            if (num != 0L)
            {
                return false;
            }
            NT158App.NT158Led(dogHandles[0], 1L);
            dogData = new byte[dogDataLength];
            num = NT158App.NT158ReadFile(dogHandles[0], 0L, 0L, dogData);
            if (num != 0L)
            {
                return false;
            }
            num = NT158App.NT158TriDesDecrypt(dogHandles[0], dogData);
            if (num != 0L)
            {
                return false;
            }
            dogOpened = true;
            return true;
        }

        /// <summary>
        /// If the key was never opened, use is allowed only while the executing assembly's last
        /// write time is at most 90 days old. Otherwise a 40-byte block from file 1 is read and
        /// decrypted, and it passes only if its first byte is 86 and its text contains the trimmed
        /// text of dogData.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool VerifyUsbDogData()
        {
            if (!dogOpened)
            {
                DateTime lastWriteTime = File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location);
                if ((DateTime.Now - lastWriteTime).TotalDays > 90.0)
                    return false;
                else
                    return true;
            }
            long num = 40L;
            byte[] array = new byte[num];
            long num2 = NT158App.NT158ReadFile(dogHandles[0], 1L, 0L, array);
            if (num2 != 0L)
            {
                return false;
            }
            num2 = NT158App.NT158TriDesDecrypt(dogHandles[0], array);
            if (num2 != 0L || array[0] != 86)
            {
                return false;
            }
            string @string = Encoding.ASCII.GetString(dogData, 0, dogData.Length);
            string string2 = Encoding.ASCII.GetString(array);
            if ((string2.IndexOf(@string.Trim())) < 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Turns the LED off and logs out only when the first handle is nonzero; the handles
        /// themselves are left as they are.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CloseUsbDog()
        {
            if ((dogHandles[0] != 0L))
            {
                NT158App.NT158Led(dogHandles[0], 0L);
                NT158App.NT158Logout(dogHandles[0]);
            }
        }

        // Returns Value
        //  -1   使用 USBKEY, 加密锁类型不符或者加密锁内容不符合, 或者软件使用天数已经大于90天
        //   0   使用 USBKEY, 加密锁验证成功, 可用
        //   1   使用 激活码, 激活码未过期
        //   2   使用 激活码, 激活码永久

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int IsLegalSoftware(out int dayleft)
        {
            // Starts at -1, so a run with no valid license and no working key is refused. When a
            // License object exists, its trial result overwrites the key result, so a verified key
            // together with an expired activation still returns -1.
            int returnValue = -1;
            dayleft = 0;

            if (!vmLicenseVerification.IsValid)
            {
                if (OpenUsbDog())
                {
                    if (VerifyUsbDogData())
                        returnValue = 0;
                    else
                        returnValue = -1;
                    // Reached only after a successful open, so a failed open never calls logout.
                    CloseUsbDog();
                }


                // 激活码验证开始
                if (vmLicenseVerification.License != null)
                {

                    DateTime dt = vmLicenseVerification.License.CreateDateTime;
                    // Days counts whole elapsed days: created 10 days ago gives 20 and returns 1,
                    // while 30 or more days gives 0 or less and returns -1.
                    dayleft = 30 - (DateTime.Now - dt).Days;

                    if (dayleft <= 0)
                        returnValue = -1;
                    else
                        returnValue = 1;
                }

            }
            else
            {
                returnValue = 2;    // 激活码, 永久
            }
            return returnValue;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetHostName()
        {
            return Dns.GetHostName();
        }
        /// <summary>
        /// The loopback address always comes first, followed by every non-IPv6 address that DNS
        /// returns for this host's own name. A DNS failure throws to the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string[] GetLocalIP()
        {
            List<string> result = new List<string>();
            result.Add("127.0.0.1");
            string hostName = Dns.GetHostName();

            IPHostEntry ips = Dns.GetHostEntry(hostName);
            foreach (IPAddress address in ips.AddressList)
            {
                if (address.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    continue;
                }
                result.Add(address.ToString());
            }
            return result.ToArray();
        }
        /// <summary>
        /// Returns true without writing when the file exists and overwrite is false. Resource names
        /// of the calling assembly are matched case-insensitively by substring, and if several
        /// match, the last one read wins. With NoInlining, GetCallingAssembly reports the assembly
        /// that called this method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ExtractNativeFile(string resourceName, string dstfile, bool overwrite)
        {
            if (!overwrite && File.Exists(dstfile))
            {
                return true;
            }
            string[] manifestResourceNames = Assembly.GetCallingAssembly().GetManifestResourceNames();
            byte[] data = null;
            string upperName = resourceName.ToUpper();
            for (int i = 0; i < manifestResourceNames.Length; i++)
            {
                if (manifestResourceNames[i].ToUpper().Contains(upperName))
                {
                    using (Stream stream = Assembly.GetCallingAssembly().GetManifestResourceStream(manifestResourceNames[i]))
                    {
                        data = new byte[stream.Length];
                        stream.Read(data, 0, data.Length);
                    }
                }
            }
            if (data == null)
            {
                return false;
            }
            try
            {
                using (FileStream fileStream = new FileStream(dstfile, FileMode.Create))
                {
                    fileStream.Write(data, 0, data.Length);
                    fileStream.Flush();
                }
            }
            catch (IOException ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
            // Polls up to 20 times, about 100 ms apart, until the file exists with the expected
            // length, giving roughly two seconds at most. A file that never reaches that length
            // returns false.
            for (int j = 0; j < 20; j++)
            {
                try
                {
                    if (File.Exists(dstfile) && new FileInfo(dstfile).Length == data.Length)
                    {
                        return true;
                    }
                    System.Threading.Thread.Sleep(100);
                }
                catch (IOException)
                {
                    System.Threading.Thread.Sleep(10);
                }
            }
            return false;
        }
        /// <summary>
        /// True when LicenseManager reports design time, or when any control up the Parent chain
        /// has a site in design mode. Walking the chain covers nested controls whose own site is
        /// null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsDesignerHosted(Control control)
        {
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                return true;
            }
            Control current = control;
            while (current != null)
            {
                if (current.Site != null && current.Site.DesignMode)
                {
                    return true;
                }
                current = current.Parent;
            }
            return false;
        }
        // Env
        public static Dictionary<string, TextAlign> dctAlignment = new Dictionary<string, TextAlign>()
        {
            { "Left", TextAlign.Left },{ "Center", TextAlign.Center },{ "Right", TextAlign.Right }
        };

        /// <summary>
        /// Maps XML element names to their text; filled by LoadParams and written out by
        /// SaveParams.
        /// </summary>
        public static Dictionary<string, string> dctUsers = new Dictionary<string, string>();

        /// <summary>
        /// State shared by the key methods: NT158Find fills dogHandles, and only index 0 is ever
        /// used.
        /// </summary>
        static long[] dogHandles = new long[8];
        static long dogCount = 0;
        /// <summary>
        /// Both blocks read from the key are 40 bytes long.
        /// </summary>
        static int dogDataLength = 40;
        static byte[] dogData;
        /// <summary>
        /// Set only by OpenUsbDog and never cleared here, so after one successful open
        /// VerifyUsbDogData always reads the key.
        /// </summary>
        static bool dogOpened = false;
        static string dogTypeName = "*386";

        public static string[] strUserLevels;

        /// <summary>
        /// Copies each child of every &lt;Users&gt; element under the root into dctUsers. An
        /// existing key is kept rather than replaced, so the first value seen wins across repeated
        /// loads. A parse error logs the message and returns false, and entries added before the
        /// error stay in the dictionary.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool LoadParams(string path)
        {
            if (!File.Exists(path))
                return false;

            try
            {
                XElement userxml = XElement.Load(path);
                IEnumerable<XElement> uiset = from element in userxml.Elements("Users") select element;
                foreach (XElement xitem in uiset)
                {
                    IEnumerable<XElement> UiList = xitem.Elements();


                    foreach (XElement subitem in UiList)
                    {
                        if (!dctUsers.ContainsKey(subitem.Name.LocalName))
                            dctUsers.Add(subitem.Name.LocalName, subitem.Value);
                    }
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes Root/Users with one element per dctUsers entry, named by its key, so names read
        /// by LoadParams round-trip. A key that is not a valid XML name throws out of
        /// WriteElementString; otherwise the method returns true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SaveParams(string path)
        {
            XmlTextWriter ut = new XmlTextWriter(path, null);
            ut.Formatting = Formatting.Indented;

            ut.WriteStartDocument(false);
            ut.WriteStartElement("Root");

            ut.WriteStartElement("Users");
            foreach (KeyValuePair<string, string> kvp in dctUsers)
            {
                ut.WriteElementString(kvp.Key, kvp.Value);
            }
            ut.WriteEndElement();

            ut.WriteEndElement();
            ut.Flush();
            ut.Close();
            return true;
        }
    }
}
