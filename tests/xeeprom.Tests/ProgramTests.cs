/*
 * Runs the built xeeprom program as a separate dotnet process against layout and data files
 * written into a temporary folder, then checks what it prints and the EEPROM bytes left on disk.
 * Save writes the input files, Run starts the program in that folder and returns its output, and
 * Stored reads an EEPROM file back as hex. A test that runs the program several times depends on
 * each run reading the files the previous run left.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace xeeprom.Tests
{
    /// <summary>
    /// Each test runs the built program as its own process, as a user does, in a fresh folder that
    /// holds its layouts, its data files and the EEPROM files the device stand-in keeps.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty folder,
        /// created when the instance is constructed.
        /// </summary>
        private readonly String dir = Directory.CreateTempSubdirectory("xeeprom").FullName;

        public void Dispose()
        {
            // The recursive delete also removes the .bin files the program wrote into the folder.
            Directory.Delete(dir, true);
        }

        private void Save(String name, String text)
        {
            File.WriteAllText(Path.Combine(dir, name), text);
        }

        private String Stored(String name)
        {
            // ToHexString gives two uppercase digits per byte with no separators, so bytes 0x12,
            // 0xAB become "12AB", the form the expected strings use.
            return Convert.ToHexString(File.ReadAllBytes(Path.Combine(dir, name)));
        }

        private String Run(params String[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
            // ArgumentList passes each argument to the process as it is, so a value such as
            // Scsi(1,0,0,0) arrives unchanged. The program's dll is taken from the test's own
            // output folder.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "xeeprom.dll"));
            foreach (String arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using Process process = Process.Start(start);
            String output = process.StandardOutput.ReadToEnd();
            String error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            // Every call fails the test on a nonzero exit code, with the error output as the
            // message, including calls whose output is ignored.
            Assert.True(0 == process.ExitCode, error);
            // Turning CRLF into LF lets the expected text use "\n" on every platform.
            return output.Replace("\r\n", "\n");
        }

        // Region A without a checksum, then region B with one.
        private const String TwoRegions =
            "<Card type=\"eeprom\" id=\"2\" length=\"16\" fill=\"00\">" +
            "<A type=\"region\"><P format=\"hex\" length=\"2\" fill=\"00\" retain=\"offset:2\">{0}</P></A>" +
            "<B type=\"region\" checksum=\"true\"><Q format=\"hex\" length=\"2\" fill=\"00\">{1}</Q></B></Card>";

        [Fact]
        public void NoArgumentsAndHelpPrintUsageAndVersionPrintsTheBanner()
        {
            String usage = Run();
            Assert.Contains("Usage: xeeprom [options]", usage);
            Assert.Equal(usage, Run("-help"));
            String version = Run("-version");
            Assert.Contains("xeeprom v1.0.0.0", version);
            Assert.DoesNotContain("Usage", version);
        }

        [Fact]
        public void WriteFillsPadsSetsValuesAndChecksumsAndReportsUnknownNodes()
        {
            // Name "XY" is padded with 20 to 58 59 20 20, and the Id region is filled with 00 to 6
            // bytes. Bytes 6 and 7 keep the card fill FF. Code 12 EE EE at offset 8 is followed by
            // checksum 12, because 0x12+0xEE+0xEE+0x12 is 0x200, which is 0 modulo 256.
            Save("l.xml", "<Card type=\"eeprom\" id=\"1\" length=\"16\" fill=\"FF\">" +
                "<Id type=\"region\" fill=\"00\" length=\"6\"><Name format=\"ascii\" length=\"4\" fill=\"20\">AB</Name></Id>" +
                "<Sum type=\"region\" offset=\"8\" checksum=\"true\">" +
                "<G type=\"group\"><Code format=\"hex\" length=\"3\" fill=\"EE\">12</Code></G></Sum></Card>");
            // The unknown name is reported, but the run still exits with 0 and still writes the
            // other values.
            Assert.Equal("Node Nope not found.\n", Run("-write=l.xml", "Name=XY", "Nope=1"));
            Assert.Equal("585920200000FFFF12EEEE12FFFFFFFF", Stored("eeprom1.bin"));
            // A value longer than its field is cut to the field's length.
            Run("-write=l.xml", "Name=VWXYZ", "Code=1234567890");
            // "1234567890" is cut to 12 34 56. Their sum is 0x9C, so the checksum is 0x100-0x9C =
            // 0x64.
            Assert.Equal("565758590000FFFF12345664FFFFFFFF", Stored("eeprom1.bin"));
        }

        [Fact]
        public void RegionsArePlacedByXPathOffsets()
        {
            // Region A is placed at Ptr*8 = 2*8 = 16. Pos holds the ascii text "12" (31 32), which
            // gives offset 12 for region B.
            Save("l.xml", "<Card type=\"eeprom\" id=\"1\" length=\"24\" fill=\"00\">" +
                "<Hdr type=\"region\"><Ptr format=\"hex\" length=\"1\" fill=\"00\">02</Ptr><Pos format=\"ascii\" length=\"2\" fill=\"00\">12</Pos></Hdr>" +
                "<A type=\"region\" offset=\"xpath:Hdr/Ptr*8\"><X format=\"hex\" length=\"1\" fill=\"00\">AA</X></A>" +
                "<B type=\"region\" offset=\"xpath:Hdr/Pos\"><Y format=\"hex\" length=\"1\" fill=\"00\">BB</Y></B></Card>");
            Run("-write=l.xml");
            Assert.Equal("023132000000000000000000BB000000AA00000000000000", Stored("eeprom1.bin"));
        }

        [Fact]
        public void UpdateKeepsTheBytesReadRetainsOldBytesAndRecomputesChecksums()
        {
            // P keeps whatever bytes are stored at offset 4, not its own text. Region B starts at
            // offset 4, after A's 4 bytes.
            Save("l.xml", "<Card type=\"eeprom\" id=\"1\" length=\"8\" fill=\"00\">" +
                "<A type=\"region\"><P format=\"hex\" length=\"2\" fill=\"00\" retain=\"offset:4\">0000</P>" +
                "<Q format=\"ascii\" length=\"2\" fill=\"00\">ab</Q></A>" +
                "<B type=\"region\" checksum=\"true\"><C format=\"hex\" length=\"1\" fill=\"00\">11</C></B></Card>");
            File.WriteAllBytes(Path.Combine(dir, "eeprom1.bin"), new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            Assert.Equal("", Run("-update=l.xml", "Q=cd"));
            // P took 05 06 from the bytes read and Q became "cd". C is 11 with checksum EF, since
            // 0x11+0xEF = 0x100. Bytes 6 and 7 were outside every field, so the 07 08 that were
            // read stay.
            Assert.Equal("0506636411EF0708", Stored("eeprom1.bin"));
            // A bare -update takes the layout given to -verify=.
            Assert.Equal("/Card/A/P not valid, found '11EF' expected '0000'\n", Run("-verify=l.xml", "-update"));
            Assert.Equal("11EF616211EF0708", Stored("eeprom1.bin"));
        }

        [Fact]
        public void VerifyReportsEachFieldThatDiffersAndABadChecksum()
        {
            Save("l.xml", "<Card type=\"eeprom\" id=\"1\" length=\"8\" fill=\"00\"><R type=\"region\" checksum=\"true\">" +
                "<S format=\"ascii\" length=\"2\" fill=\"00\">OK</S><V format=\"ascii\" length=\"2\" fill=\"00\" volatile=\"true\">ab</V>" +
                "<H format=\"hex\" length=\"2\" fill=\"00\">1234</H><N format=\"ascii\" length=\"1\" fill=\"00\">n</N></R></Card>");
            Assert.Equal("", Run("-write=l.xml", "-verify"));
            // V holds "zz" but is volatile, so it is not reported. 0x01 in N is not ascii. The 0
            // in byte 7 is where R's checksum is stored, and it no longer matches.
            File.WriteAllBytes(Path.Combine(dir, "eeprom1.bin"), new byte[] { (byte)'N', (byte)'O', (byte)'z', (byte)'z', 0x99, 0x34, 0x01, 0 });
            Assert.Equal("/Card/R/S not valid, found 'NO' expected 'OK'\n/Card/R/H not valid, found '9934' expected '1234'\n" +
                "/Card/R/N non-ascii data\nInvalid checksum for region: R\n", Run("-verify=l.xml"));
        }

        [Fact]
        public void DisplayDecodesRegionsGroupsAndFields()
        {
            Save("l.xml", "<Card type=\"eeprom\" id=\"1\" length=\"8\" fill=\"00\"><R type=\"region\"><G type=\"group\">" +
                "<Mode format=\"hex\" length=\"1\" fill=\"00\" name=\"Mode\" enum=\"0:Off,1:On\">01</Mode>" +
                "<T format=\"ascii\" length=\"3\" fill=\"00\">abc</T></G></R>" +
                "<X type=\"region\" offset=\"6\" hide=\"true\"><Y format=\"hex\" length=\"2\" fill=\"00\">7F80</Y></X></Card>");
            // R has length 4: Mode 1 plus T 3, with no checksum byte. Mode is shown by its enum
            // label without an offset. The hidden region X prints no heading, but its field Y is
            // still listed.
            Assert.Equal("\nEEPROM: Card (Length: 8)\n  R (offset: 0, length: 4 )\n  G\n    Mode = On\n    T (offset: 1, length: 3) = 'abc'\n\n\n" +
                "    Y (offset: 6, length: 2) = 7F80\n\n\n", Run("-write=l.xml", "-display"));
        }

        [Fact]
        public void DisplayAfterARegionWithoutChecksumKeepsTheOffset()
        {
            Save("l.xml", String.Format(TwoRegions, "AABB", "CCDD"));
            String shown = Run("-write=l.xml", "-display");
            // A takes bytes 0 and 1, so B starts at 2. Its length of 3 is Q's 2 bytes plus the
            // checksum byte.
            Assert.Contains("  B (offset: 2, length: 3 )\n    Q (offset: 2, length: 2) = CCDD\n", shown);
        }

        [Fact]
        public void VerifyChecksFieldsInAGroupInsideAGroup()
        {
            Save("l.xml", "<Card type=\"eeprom\" id=\"3\" length=\"16\" fill=\"00\"><Info type=\"region\" checksum=\"true\">" +
                "<G type=\"group\"><H type=\"group\"><A format=\"hex\" length=\"2\" fill=\"00\">AABB</A></H>" +
                "<B format=\"ascii\" length=\"4\" fill=\"00\">XY</B></G></Info></Card>");
            Assert.Equal("", Run("-write=l.xml", "-verify"));
            Run("-write=l.xml", "A=1234");
            // The reported path names every group between the region and the field.
            Assert.Equal("/Card/Info/G/H/A not valid, found '1234' expected 'AABB'\n", Run("-verify=l.xml"));
        }

        [Fact]
        public void DataFileIsReadInsteadOfTheDevice()
        {
            Save("l.xml", "<Card type=\"eeprom\" id=\"1\" length=\"4\" fill=\"00\"><T format=\"ascii\" length=\"2\" fill=\"00\">AB</T>" +
                "<H format=\"hex\" length=\"2\" fill=\"00\">0102</H></Card>");
            // Space-separated hex "41 42 01" is filled with 00 to 4 bytes, so T reads as "AB" and
            // H as 0100.
            Save("d.xml", "<EEPROM><Data format=\"hex\" length=\"4\" fill=\"00\">41 42 01</Data></EEPROM>");
            String shown = Run("-verify=l.xml", "-display", "-data=d.xml");
            Assert.Contains("/Card/H not valid, found '0100' expected '0102'\n", shown);
            Assert.Contains("    T (offset: 0, length: 2) = 'AB'\n", shown);
            // Reading from the data file creates no EEPROM file.
            Assert.Empty(Directory.GetFiles(dir, "*.bin"));
        }

        [Fact]
        public void DisplayWithoutLayoutPrintsTheRawTable()
        {
            Save("d.xml", "<EEPROM><Data format=\"hex\" length=\"16\" fill=\"00\">AA BB CC DD 57</Data></EEPROM>");
            // The ascii column shows 57 as 'W' and every other byte here as a space.
            Assert.Contains("0000: AA BB CC DD 57 00 00 00 00 00 00 00 00 00 00 00 |    W           |\n", Run("-display", "-data=d.xml"));
        }

        [Fact]
        public void DeviceAndEepromOptionsChooseWhereToReadAndWrite()
        {
            Save("l.xml", "<Card type=\"eeprom\" id=\"3\" length=\"2\" fill=\"00\"><F format=\"hex\" length=\"2\" fill=\"00\">1234</F></Card>");
            Run("-write=l.xml");
            Run("-write=l.xml", "-device=Scsi(1,0,0,0)", "-eeprom=5", "F=5678");
            // Without -eeprom, the layout's id 3 picks the file. -device and -eeprom=5 choose a
            // different file, so the first file is not changed.
            Assert.Equal("1234", Stored("eeprom3.bin"));
            Assert.Equal("5678", Stored("Scsi(1,0,0,0)eeprom5.bin"));
            Assert.Contains("F (offset: 0, length: 2) = 5678", Run("-display=l.xml", "-device=Scsi(1,0,0,0)", "-eeprom=5"));
        }

        [Fact]
        public void BareVerifyUsesTheDisplayOrUpdateLayout()
        {
            Save("l.xml", String.Format(TwoRegions, "0000", "1234"));
            Run("-write=l.xml");
            Assert.DoesNotContain("not valid", Run("-display=l.xml", "-verify"));
            // With retain offset:2, P takes region B's first bytes, 12 34, and that no longer
            // matches the layout's 0000. The display run reported nothing because it does not
            // rewrite P.
            Assert.Equal("/Card/A/P not valid, found '1234' expected '0000'\n", Run("-update=l.xml", "-verify"));
        }
    }
}
