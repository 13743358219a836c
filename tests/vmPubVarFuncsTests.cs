/*
 * Unit tests for the vmPubVarFuncs helpers, run through their own Main. Several tests change
 * shared static state (Console.Out, the dctUsers dictionary and the activation licence), so
 * parallel runs are turned off and each such test restores that state in a finally block. The
 * tests pin down edge behaviour: what comes back for bad input, empty input and missing files, and
 * how days left follow from a licence's age.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using System.Xml.Linq;
using OBDAFEN.ActivationControls;
using Xunit;
using Xunit.Runner.InProc.SystemConsole;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OBDAFEN.PubVarFuncs.Tests
{
    public class vmPubVarFuncsTests
    {
        // Runs the tests without ConsoleRunner.Run's exit watchdog, whose timer can crash Mono as it shuts down
        static int Main(string[] args)
        {
            using (ConsoleRunner runner = new ConsoleRunner(args))
            {
                // Blocks on the async entry point so its result becomes the process exit code.
                return runner.EntryPoint().GetAwaiter().GetResult();
            }
        }

        [Fact]
        public void ConvertToTextAligns_MapsNames_NullForUnknown()
        {
            // A single unknown name makes the whole result null rather than a shorter array.
            Assert.Equal(new[] { TextAlign.Left, TextAlign.Center, TextAlign.Right }, vmPubVarFuncs.ConvertToTextAligns("Left,Center,Right"));
            Assert.Null(vmPubVarFuncs.ConvertToTextAligns("Left,Top"));
        }

        [Fact]
        public void HexByte_HexWord_PadWithZeros()
        {
            // Output is lowercase with a 0x prefix and a fixed width: 15 gives two digits and 255
            // gives four.
            Assert.Equal("0x0f", vmPubVarFuncs.HexByte(15));
            Assert.Equal("0x00ff", vmPubVarFuncs.HexWord(255));
        }

        [Fact]
        public void DecimalValuesToHex_KeepOrMarkBadValues()
        {
            // Decimal entries become uppercase hex with no padding; an entry that does not parse,
            // like x, is copied through as it stands.
            Assert.Equal("A FF", vmPubVarFuncs.StringValuesToHexString("10,255"));
            Assert.Equal("A x", vmPubVarFuncs.StringValuesToHexString("10,x"));
            Assert.Equal("", vmPubVarFuncs.StringValuesToHexString(""));
            Assert.Equal("000A 00FF", vmPubVarFuncs.Int16ToHexString("10,255"));
            // In the fixed-width forms a bad entry becomes all F digits, which is -1 in that
            // width.
            Assert.Equal("000A FFFF", vmPubVarFuncs.Int16ToHexString("10,x"));
            Assert.Equal("0000000A 000000FF", vmPubVarFuncs.Int32ToHexString("10,255"));
            Assert.Equal("0000000A FFFFFFFF", vmPubVarFuncs.Int32ToHexString("10,x"));
        }

        [Fact]
        public void HexStringValuesToString_StopsAtBadValue()
        {
            Assert.Equal("10 255", vmPubVarFuncs.HexStringValuesToString("A,FF"));
            // Console.Out is swapped for a buffer to catch the message the converter prints on
            // failure, and restored in finally so later tests write to the real console.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Conversion stops at ZZ: the value before it is kept and FF after it is dropped.
                Assert.Equal("10", vmPubVarFuncs.HexStringValuesToString("A,ZZ,FF"));
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("A,ZZ,FF convert err,Msg:", output.ToString());
        }

        [Fact]
        public void HexDump_RoundTrips_EmptyForBadPair()
        {
            Assert.Equal("4F 42 44", vmPubVarFuncs.StringToHexString("OBD", true));
            Assert.Equal("4F4244", vmPubVarFuncs.BytesToHexString(new byte[] { 0x4F, 0x42, 0x44 }, false));
            Assert.Equal("OBD", vmPubVarFuncs.HexStringToString("4F 42 44"));
            // A non-hex pair, or a three-digit group like 4F4, makes the whole decode empty rather
            // than partial.
            Assert.Equal("", vmPubVarFuncs.HexStringToString("4F ZZ 44"));
            Assert.Equal("", vmPubVarFuncs.HexStringToString("4F4 42"));
        }

        [Fact]
        public void IndexOf_FirstMatch_MinusOneWhenAbsent_ZeroForEmpty()
        {
            byte[] data = { 1, 2, 3, 2, 3 };
            // The pattern {2,3} occurs at 1 and at 3, and the first start is returned.
            Assert.Equal(1, vmPubVarFuncs.IndexOf(data, new byte[] { 2, 3 }));
            Assert.Equal(2, vmPubVarFuncs.IndexOf(data, new byte[] { 3, 2, 3 }));
            Assert.Equal(-1, vmPubVarFuncs.IndexOf(data, new byte[] { 3, 1 }));
            // An empty pattern matches at index 0.
            Assert.Equal(0, vmPubVarFuncs.IndexOf(data, new byte[0]));
        }

        [Fact]
        public void IsNetGood_LoopbackAnswers_BadAddressFails()
        {
            int usedTime;
            // Loopback needs no outside network; the elapsed time is checked only to be
            // non-negative.
            Assert.True(vmPubVarFuncs.IsNetGood("127.0.0.1", out usedTime));
            Assert.True(usedTime >= 0);
            // An unparsable address yields false rather than an exception.
            Assert.False(vmPubVarFuncs.IsNetGood("not an address", out usedTime));
        }

        [Fact]
        public void HostNameAndLocalIP_LoopbackFirst_NoIPv6()
        {
            Assert.Equal(Dns.GetHostName(), vmPubVarFuncs.GetHostName());
            string[] ips = vmPubVarFuncs.GetLocalIP();
            // Loopback comes first, and no entry holds a colon, so IPv6 addresses are left out.
            Assert.Equal("127.0.0.1", ips[0]);
            Assert.DoesNotContain(ips, ip => ip.Contains(":"));
        }

        [Fact]
        public void ExtractNativeFile_WritesResource_KeepsExisting_FalseWhenMissing()
        {
            // GetTempFileName creates the file, so the target already exists before the first
            // extraction.
            string file = Path.GetTempFileName();
            try
            {
                // Resource names match without regard to case: VMNATIVE.BIN and vmNative.bin reach
                // the same resource, whose content is OBD.
                Assert.True(vmPubVarFuncs.ExtractNativeFile("VMNATIVE.BIN", file, true));
                Assert.Equal("OBD", File.ReadAllText(file));
                File.WriteAllText(file, "kept");
                // With overwrite false an existing file is left untouched, yet the call still
                // reports true.
                Assert.True(vmPubVarFuncs.ExtractNativeFile("vmNative.bin", file, false));
                Assert.Equal("kept", File.ReadAllText(file));
                Assert.False(vmPubVarFuncs.ExtractNativeFile("vmAbsent.bin", file, true));
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Minimal site that reports design mode and offers no container or services.
        /// </summary>
        class vmDesignSite : ISite
        {
            public IComponent Component { get; set; }
            public IContainer Container { get { return null; } }
            public bool DesignMode { get { return true; } }
            public string Name { get; set; }
            public object GetService(Type serviceType) { return null; }
        }

        [Fact]
        public void IsDesignerHosted_TrueOnlyUnderDesignSite()
        {
            using (Control parent = new Control())
            using (Control child = new Control())
            {
                parent.Controls.Add(child);
                Assert.False(vmPubVarFuncs.IsDesignerHosted(child));
                parent.Site = new vmDesignSite { Component = parent };
                // Only the parent carries the site, yet the child reports true, so the check looks
                // up the parent chain.
                Assert.True(vmPubVarFuncs.IsDesignerHosted(child));
                parent.Site = null;
            }
        }

        [Fact]
        public void SaveAndLoadParams_KeepUsersAsXml()
        {
            string file = Path.GetTempFileName();
            // dctUsers is shared static state, so a copy is taken here and put back in finally.
            var saved = vmPubVarFuncs.dctUsers.ToDictionary(x => x.Key, x => x.Value);
            try
            {
                vmPubVarFuncs.dctUsers.Clear();
                vmPubVarFuncs.dctUsers.Add("admin", "1");
                Assert.True(vmPubVarFuncs.SaveParams(file));
                // The file is XML with a Users element holding one child per user name, whose text
                // is the value.
                Assert.Equal("1", XElement.Load(file).Element("Users").Element("admin").Value);

                vmPubVarFuncs.dctUsers.Clear();
                vmPubVarFuncs.dctUsers.Add("admin", "2");
                // Loading keeps a key already present: admin stays 2, and the file's 1 only comes
                // back once the dictionary is empty.
                Assert.True(vmPubVarFuncs.LoadParams(file));
                Assert.Equal("2", vmPubVarFuncs.dctUsers["admin"]);
                vmPubVarFuncs.dctUsers.Clear();
                Assert.True(vmPubVarFuncs.LoadParams(file));
                Assert.Equal("1", vmPubVarFuncs.dctUsers["admin"]);

                File.Delete(file);
                Assert.False(vmPubVarFuncs.LoadParams(file));
            }
            finally
            {
                // The file may already be gone; File.Delete does not throw for a missing path.
                File.Delete(file);
                vmPubVarFuncs.dctUsers.Clear();
                foreach (var kvp in saved)
                {
                    vmPubVarFuncs.dctUsers.Add(kvp.Key, kvp.Value);
                }
            }
        }

        [Fact]
        public void IsLegalSoftware_NoDongle_TrialLicenceCountsThirtyDays()
        {
            int dayleft;
            try
            {
                // With no dongle and no licence the check returns -1 with 0 days left.
                Assert.Equal(-1, vmPubVarFuncs.IsLegalSoftware(out dayleft));
                Assert.Equal(0, dayleft);
                vmPubVarFuncs.CloseUsbDog();

                vmLicenseVerification.License = new vmLicense { CreateDateTime = DateTime.Now.AddDays(-10) };
                Assert.Equal(1, vmPubVarFuncs.IsLegalSoftware(out dayleft));
                // A licence created 10 days ago gives result 1 and leaves 30 - 10 = 20 days.
                Assert.Equal(20, dayleft);

                vmLicenseVerification.License.CreateDateTime = DateTime.Now.AddDays(-31);
                // At 31 days the licence is past the 30-day window and the result falls back to
                // -1.
                Assert.Equal(-1, vmPubVarFuncs.IsLegalSoftware(out dayleft));
            }
            finally
            {
                // Clears the licence so later tests again see none.
                vmLicenseVerification.License = null;
            }
        }
    }
}
