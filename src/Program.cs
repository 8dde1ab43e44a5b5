/*
 * Reads an EEPROM image from a device through managedSCSIDevice, or from an XML data file, and
 * writes, verifies or prints it according to an XML layout. Main parses options and name=value
 * overrides, loads the layout documents, reads the current bytes into eepromData and keeps an
 * untouched copy in savedData. It then runs write or update, verify and display in that order on
 * the same buffer. Layouts are trees of region, group and field elements walked by three parallel
 * method families (process*, verify*, display*). Each of these passes a running byte offset
 * through its children and returns the offset after the last byte it covered. Region offsets can
 * be read from other nodes by XPath, which resolves through the RootName that processEEPROM
 * stores.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;

// Standard SCSI includes
using System.Text;
using mSCSIDevice;


namespace xeeprom
{
    /// <summary>
    /// All state is static: Main fills the fields and the helper methods read them, so the class
    /// runs one set of operations per process.
    /// </summary>
    class Program
    {
        // Operations and file names
        static bool writeOp = false;
        /// <summary>
        /// Each operation flag is paired with an optional file name taken from the text after '='
        /// on its option. For verify, display and update, an empty name makes the operation use a
        /// layout loaded for another operation.
        /// </summary>
        static string writeFile = "";
        static bool updateOp = false;
        static string updateFile = "";
        static bool verifyOp = false;
        static string verifyFile = "";
        static bool displayOp = false;
        static string displayFile = "";
        /// <summary>
        /// paramFile is set by -file. dataFile, when set by -data, replaces the device read with an
        /// XML data file.
        /// </summary>
        static string paramFile = "";
        static string dataFile = "";

        // The device and EEPROM to read/write
        static string devName = "";

        /// <summary>
        /// writeDoc is the run's main layout. It is loaded by -write or -update, or borrowed from
        /// the verify or display document when neither gave one, and it supplies the EEPROM size
        /// and id.
        /// </summary>
        static XmlDocument writeDoc = null;
        static XmlDocument updateDoc = null;
        static XmlDocument verifyDoc = null;
        static XmlDocument displayDoc = null;

        /// <summary>
        /// eepromData is the working buffer that every walk works on in place. savedData is its
        /// copy, taken right after reading, and it is the source for fields marked retain during an
        /// update.
        /// </summary>
        static byte[] eepromData = null;
        static byte[] savedData = null;
        /// <summary>
        /// eepromSize stays 0 unless a layout is loaded; the layout then sets the byte count
        /// requested from the device.
        /// </summary>
        static int eepromSize = 0;
        static managedSCSIDevice scsi = null;
        /// <summary>
        /// Holds the element name of the EEPROM node being processed. processEEPROM sets it and
        /// FindNode uses it as a fallback prefix; it stays null until a write or update walk runs.
        /// </summary>
        static string RootName = null;
        
        static void displayVersion()
        {
            // The version number comes from the executing assembly's metadata.
            Assembly assembly = Assembly.GetExecutingAssembly();
            Console.WriteLine("\nCobalt Toolkit, xeeprom v" + assembly.GetName().Version.ToString());
            Console.WriteLine("  Copyright(c) Weltanix 2009\n");
        }

        static void displayUsage()
        {
            displayVersion();
            Console.WriteLine("Usage: xeeprom [options] ");
            Console.WriteLine("  Options: -version              Displays version information");
            Console.WriteLine("           -help                 Displays help information");
            Console.WriteLine("           -device=Scsi(x,x,x,x) Specifies device");
            Console.WriteLine("           -eeprom=<eepromId>    Specifies eeprom id");
            Console.WriteLine("           -write=<filename>     Specifies file to write");
            Console.WriteLine();
        }

        /// <summary>
        /// Prints a hex dump with 16 bytes per row: a four-digit hex offset, the byte values, then
        /// the printable characters between bars. Positions past the end print as "--" in the hex
        /// part and as blanks in the text part. For a 20-byte buffer, the second row, at offset
        /// 0010, shows four bytes followed by twelve "--".
        /// </summary>
        static void DisplayDataBlockAscii(byte[] Data)
        {
            string str;
            int col;

            Console.WriteLine("");
            Console.WriteLine("DATA: 00 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F |      ASCI      |");
            Console.WriteLine("------------------------------------------------------------------------");

            for (int i = 0; i < Data.Length; i += 16)
            {
                str = String.Format("{0,4:X4}:", i);
                Console.Write(str);
                for (col = 0; col < 16; ++col)
                {
                    if ((i + col) >= Data.Length)
                    {
                        Console.Write(" --");
                    }
                    else
                    {
                        str = String.Format(" {0,2:X2}", Data[i + col]);
                        Console.Write(str);
                    }
                }
                Console.Write(" |");
                for (col = 0; col < 16; ++col)
                {
                    // Only 0x20 through 0x7E print as characters; control bytes and bytes above
                    // 0x7E show as a space so the column stays aligned.
                    if (((i + col) >= Data.Length) || (Data[i + col] < 0x20) || (Data[i + col] > 0x7E))
                    {
                        Console.Write(" ");
                    }
                    else
                    {
                        Console.Write(Convert.ToChar(Data[i + col]));
                    }
                }
                Console.WriteLine("|");
            }
        }
        /// <summary>
        /// Returns false at the first byte outside 0x20..0x7E. Zero bytes are accepted, so a field
        /// padded with 00 still counts as ASCII text.
        /// </summary>
        static bool IsAscii(byte[] data, int offset, int length)
        {
            bool ret = true;
            for (int i = 0; i < length;i++ )
            {
                if (data[offset + i] != 0)
                {
                    if ((data[offset + i] < 0x20) || (data[offset + i] > 0x7E))
                    {
                        ret = false;
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Converts a hex string to bytes: it uppercases the string, drops every character that is
        /// not 0-9 or A-F, and reads the remaining digits in pairs. For example, "1a 2B" becomes
        /// "1A2B" and then {0x1A, 0x2B}. An empty string, such as a missing attribute, yields an
        /// empty array, which callers test with Length.
        /// </summary>
        static byte[] ToByteArray(String str)
        {
            StringBuilder tmp = new StringBuilder("");
            char c;
            int idx = 0;

            String str2 = str.ToUpper();
            for (int m = 0; m < str2.Length;m++ )
            {
                c = str2[m];
                if ( ((c >= '0')&&(c <= '9')) || ((c >= 'A')&&(c <= 'F')) )
                {
                    tmp.Append(c);
                }
            }
            // The array is sized to half the digit count, so each byte needs exactly two kept
            // digits.
            byte[] ret = new byte[tmp.Length / 2];
            for(int i = 0; i < tmp.Length; i += 2)
            {
                ret[idx++] = System.Convert.ToByte(tmp.ToString().Substring(i, 2), 16);
            }
            return ret;
        }

        /// <summary>
        /// Resolves a layout path in two tries: first as an absolute path (adding a leading '/'
        /// when missing), then as the same path under "/" + RootName. It returns the first match.
        /// When neither try matches, the indexer on the empty XmlNodeList gives null, which Main
        /// checks before setting an override.
        /// </summary>
        static XmlNode FindNode( XmlDocument doc, String XPath)
        {
            String xpath2 = XPath;

            if (XPath[0] != '/')
            {
                xpath2 = "/" + XPath;
            }
            XmlNodeList nodes = doc.SelectNodes(xpath2);

            if (0 == nodes.Count)
            {
                // While RootName is still null, as it is when Main applies overrides,
                // concatenation treats it as an empty string. So "Serial" becomes "//Serial" and
                // matches a Serial element at any depth.
                xpath2 = "/" + RootName + "/" + XPath;

                nodes = doc.SelectNodes(xpath2);
            }
            return (nodes[0]);
        }

        /// <summary>
        /// Only the attribute's name is lowercased, while attrStr is compared as given, so callers
        /// must pass lowercase names. Returns null when nothing matches or the node has no
        /// attribute collection, as with the declaration and other non-element nodes that the
        /// top-level loops visit.
        /// </summary>
        static XmlAttribute FindAttribute(XmlNode node, String attrStr)
        {
            XmlAttribute ret = null;

            if ( null != node.Attributes )
            {
                foreach (XmlAttribute a in node.Attributes)
                {
                    if (a.Name.ToLower() == attrStr)
                    {
                        ret = a;
                        break;
                    }
                }
            }
            return (ret);
        }

        /// <summary>
        /// Wraps FindAttribute so a missing attribute reads as an empty string; most callers test
        /// for "" to mean the attribute is absent.
        /// </summary>
        static String FindAttributeValue(XmlNode node, String attrStr)
        {
            String ret = "";

            XmlAttribute att = FindAttribute(node, attrStr);
            if (att != null)
            {
                ret = att.Value;
            }
            return (ret);
        }

        /// <summary>
        /// True only for an attribute named format whose value is "hex", with both compared
        /// case-insensitively. processField, verifyField and displayField instead compare the
        /// format value exactly.
        /// </summary>
        static bool IsHexData(XmlNode node)
        {
            bool ret = false;

            if ( null != node.Attributes )
            {
                foreach (XmlAttribute a in node.Attributes)
                {
                    if ((a.Name.ToLower() == "format") && (a.Value.ToLower() == "hex"))
                    {
                        ret = true;
                        break;
                    }
                }
            }
            return (ret);
        }

        /// <summary>
        /// Parses only the first two hex digits left after dropping non-hex characters, so "20"
        /// gives 0x20 and "2030" also gives 0x20. GetValue uses it to turn a fill attribute into
        /// one pad character.
        /// </summary>
        static byte ToByte(String str)
        {
            StringBuilder tmp = new StringBuilder("");
            char c;

            String str2 = str.ToUpper();
            for (int m = 0; m < str2.Length; m++)
            {
                c = str2[m];
                if (((c >= '0') && (c <= '9')) || ((c >= 'A') && (c <= 'F')))
                {
                    tmp.Append(c);
                }
            }

            return Convert.ToByte(tmp.ToString().Substring(0, 2), 16);
        }

        /// <summary>
        /// Attribute and text nodes carry Value directly. An element has a null Value, so its text
        /// is set through its first child, and an element with no text child is left unchanged.
        /// </summary>
        static void SetValue(XmlNode node, String value)
        {
            if (node.Value != null)
            {
                node.Value = value;
            }
            else if (node.HasChildNodes && node.FirstChild.NodeType == XmlNodeType.Text)
            {
                node.FirstChild.Value = value;
            }
        }

        /// <summary>
        /// Renders length bytes starting at offset, as two uppercase hex digits per byte when
        /// format is "hex" and as one char per byte otherwise. For example, bytes {0x01, 0xAB} give
        /// "01AB" in hex.
        /// </summary>
        static String GetEEPROMValue(byte[] eeprom, int offset, int length, String format)
        {
            byte b;

            StringBuilder tmp = new StringBuilder();

            // Handle ascii and hex format for now
            for (int j = 0; j < length; j++)
            {
                b = eeprom[offset + j];
                if (format == "hex")
                {
                    tmp.AppendFormat("{0:X2}", b);
                }
                else
                {
                    tmp.Append(Convert.ToChar(b));
                }
            }
            return tmp.ToString();
        }

        /// <summary>
        /// Returns the node's text normalised to the declared length, so it can be compared with
        /// EEPROM bytes or written over them. The node needs a numeric length attribute, because
        /// Int32.Parse of an empty string throws. Hex values keep only hex digits, uppercased, and
        /// get the fill string appended once per missing byte. ASCII values keep printable
        /// characters and are padded with the character for the fill byte.
        /// </summary>
        static String GetValue(XmlNode node)
        {
            String ret = "";

            if (node.Value != null)
            {
                ret = node.Value;
            }
            else if (node.HasChildNodes && node.FirstChild.NodeType == XmlNodeType.Text)
            {
                ret = node.FirstChild.Value;
            }

            // Scrub fill
            String fillStr = FindAttributeValue(node, "fill");
            int maxLen = Int32.Parse(FindAttributeValue(node, "length"));
            StringBuilder tmp = new StringBuilder("");
            char c;
            int k, m;
            String tmpVal;

            if (IsHexData(node))
            {
                tmpVal = ret.ToUpper();
                for (k = 0; k < tmpVal.Length; k++)
                {
                    c = tmpVal[k];
                    if (((c >= '0') && (c <= '9')) || ((c >= 'A') && (c <= 'F')))
                    {
                        tmp.Append(c);
                    }
                }

                // Fill out to length
                int numByte = maxLen - (tmp.Length / 2);
                // Hex fill is counted in bytes. With length 4, value "12 34" and fill "FF", two
                // digit pairs remain, numByte is 2, and the result is "1234FFFF". A zero or
                // negative count adds nothing, so longer values are not cut here.
                for (m = 0; m < numByte; m++)
                {
                    tmp.Append(fillStr);
                }
            }
            else
            {
                tmpVal = ret;
                for (k = 0; k < tmpVal.Length; k++)
                {
                    c = tmpVal[k];
                    if ((c >= 0x20) && (c <= 0x7E))
                    {
                        tmp.Append(c);
                    }
                }

                // ASCII fill is counted in characters: with length 6, value "ABC" and fill "20",
                // three spaces are appended to give "ABC   ".
                int numByte = maxLen - tmp.Length;
                for (m = 0; m < numByte; m++)
                {
                    tmp.Append(Convert.ToChar(ToByte(fillStr)));
                }
            }
            return tmp.ToString();
        }

        /// <summary>
        /// A region passes when the sum of all its bytes, checksum byte included, has a zero low
        /// byte; this is the counterpart of CalculateChecksum.
        /// </summary>
        static bool VerifyChecksum(byte[] data, int offset, int length)
        {
            bool ret = false;
            int sum = 0;

            for (int i = 0; i < length; i++)
            {
                sum += data[offset + i];
            }
            if ((sum & 0xFF) == 0)
            {
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Sums every byte of the region except the last, which is the checksum slot, and returns
        /// the two's complement of the low byte. For bytes 0x10 and 0x20 the sum is 0x30, which
        /// negated and masked gives 0xD0. Then 0x10 + 0x20 + 0xD0 = 0x100, so VerifyChecksum
        /// passes.
        /// </summary>
        static byte CalculateChecksum(byte[] data, int offset, int length)
        {
            int sum = 0;
            for (int i = 0; i < length-1; i++)
            {
                sum += data[offset + i];
            }
            sum = -(sum & 0xFF);
            return Convert.ToByte(sum & 0xFF);
        }

        /// <summary>
        /// Loads a saved image from an XML file whose root EEPROM element has a Data child. The
        /// text goes through GetValue, so Data needs a length attribute and is padded with its
        /// fill; ToByteArray then converts it pair by pair.
        /// </summary>
        static byte[] ReadEepromDataFile(String filename)
        {
            byte[] ret;

            XmlDocument doc = new XmlDocument();
            // With XmlResolver null, loading does not resolve external DTDs or entities referenced
            // by the file.
            doc.XmlResolver = null;
            doc.Load(filename);

            XmlNode node = doc.SelectSingleNode("EEPROM/Data");
            ret = ToByteArray(GetValue(node));
            return ret;
        }

        /// <summary>
        /// Uses its own managedSCSIDevice instead of the static scsi field. It requests length
        /// bytes, which Main passes as eepromSize, 0 when no layout was loaded.
        /// </summary>
        static byte[] ReadEepromData(String devName, int eeprom, int length)
        {
            managedSCSIDevice scsi = new managedSCSIDevice(devName);
            byte[] ret = new byte[length];

            scsi.ReadEEPROM(eeprom, ret);

            return ret;
        }

        /// <summary>
        /// Reads length and id from the first top-level node with type="eeprom"; with none found
        /// both give 0.
        /// </summary>
        static int GetEEPROMSize(XmlDocument doc)
        {
            int len = 0;

            foreach (XmlNode child in doc.ChildNodes)
            {
                String type = FindAttributeValue(child, "type");
                if ("eeprom" == type)
                {
                    // Process Eeprom
                    len = Convert.ToInt32(FindAttributeValue(child, "length"));
                    break;
                }
            }
            return len;
        }

        /// <summary>
        /// Matches the same first eeprom-typed node that GetEEPROMSize does, so size and id come
        /// from one element.
        /// </summary>
        static int GetEEPROMId(XmlDocument doc)
        {
            int id = 0;

            foreach (XmlNode child in doc.ChildNodes)
            {
                String type = FindAttributeValue(child, "type");
                if ("eeprom" == type)
                {
                    // Process Eeprom
                    id = Convert.ToInt32(FindAttributeValue(child, "id"));
                    break;
                }
            }
            return id;
        }


        /// <summary>
        /// Walks one EEPROM element from offset 0, dispatching each non-comment child by its type
        /// attribute; a missing type counts as a field and unknown types are skipped. Each handler
        /// returns the offset where the next sibling starts. With update false, the first length
        /// bytes are first set to the first fill byte, so a write starts from a known image. With
        /// update true, bytes read from the device stay under anything the layout does not set.
        /// </summary>
        static int processEEPROM(byte[] eeprom, XmlNode node, bool update)
        {
            int offset = 0;

            int length = Convert.ToInt32(FindAttributeValue(node, "length"));
            byte[] fillAry = ToByteArray(FindAttributeValue(node, "fill"));

            // Get the root name so that we can create full path names to sub-nodes later
            RootName = node.Name;

            // Fill in default values
            if (!update)
            {
                // This step reads fillAry[0], so a write layout's EEPROM element needs a fill
                // attribute of at least one byte.
                for (int i = 0; i < length; i++)
                {
                    eeprom[i] = fillAry[0];
                }
            }
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Comment)
                {
                    String type = FindAttributeValue(child, "type");
                    if (type == "")
                    {
                        type = "field";
                    }
                    if ("region" == type)
                    {
                        // Process Region
                        offset = processRegion(eeprom, offset, child, update);
                    }
                    else if ("field" == type)
                    {
                        // Process Fields
                        offset = processField(eeprom, offset, child, update);
                    }
                    else if ("group" == type)
                    {
                        // Process Group
                        offset = processGroup(eeprom, offset, child, update);
                    }
                }
            }
            // The return value is always 0 and callers ignore it.
            return (0);
        }

        /// <summary>
        /// Mirrors processEEPROM without changing the buffer: fields are compared and mismatches
        /// printed, and checksummed regions are checked. RootName is not set here, so it keeps any
        /// value from an earlier write or update walk. In a verify-only run, XPath offsets
        /// therefore resolve through the descendant fallback in FindNode.
        /// </summary>
        static int verifyEEPROM(byte[] eeprom, XmlNode node)
        {
            int offset = 0;

            int length = Convert.ToInt32(FindAttributeValue(node, "length"));
            byte[] fillAry = ToByteArray(FindAttributeValue(node, "fill"));

            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Comment)
                {
                    String type = FindAttributeValue(child, "type");
                    if (type == "")
                    {
                        type = "field";
                    }
                    if ("region" == type)
                    {
                        // Process Region
                        offset = verifyRegion(eeprom, offset, child);
                    }
                    else if ("field" == type)
                    {
                        // Process Fields
                        offset = verifyField(eeprom, offset, child);
                    }
                    else if ("group" == type)
                    {
                        // Process Group
                        offset = verifyGroup(eeprom, offset, child);
                    }
                }
            }
            return (0);
        }

        /// <summary>
        /// Prints a heading for the EEPROM element, then each region, group and field with its
        /// offset and decoded value, walking children the same way as processEEPROM.
        /// </summary>
        static int displayEEPROM(byte[] eeprom, XmlNode node)
        {
            int offset = 0;

            int length = Convert.ToInt32(FindAttributeValue(node, "length"));
            byte[] fillAry = ToByteArray(FindAttributeValue(node, "fill"));

            Console.WriteLine("");
            // Any non-empty hide value, even "false", suppresses the heading, since only absence
            // is tested.
            if ("" == FindAttributeValue(node, "hide"))
            {
                Console.WriteLine("EEPROM: " + node.Name + " (Length: " + length.ToString() + ")");
            }
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Comment)
                {
                    String type = FindAttributeValue(child, "type");
                    if (type == "")
                    {
                        type = "field";
                    }
                    if ("region" == type)
                    {
                        // Process Region
                        offset = displayRegion(eeprom, offset, child);
                    }
                    else if ("group" == type)
                    {
                        // Process Group
                        offset = displayGroup(eeprom, offset, child);
                    }
                    else if ("field" == type)
                    {
                        // Process Fields
                        offset = displayField(eeprom, offset, child);
                    }
                }
            }
            Console.WriteLine("");
            return (0);
        }


        /// <summary>
        /// Computes a region's size from its contents: each field's length, plus the size of each
        /// nested group, plus one byte when a checksum attribute is present. For example, fields of
        /// 4 and 2 bytes under a checksummed region give 7. Children typed region are not counted.
        /// </summary>
        static int FindRegionLength(XmlNode node)
        {
            int length = 0;

            String chkSum = FindAttributeValue(node, "checksum");
            if ("" != (chkSum))
            {
                length = 1;
            }

            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Comment)
                {
                    String type = FindAttributeValue(child, "type");
                    if (type == "")
                    {
                        type = "field";
                    }
                    if ("group" == type)
                    {
                        length += FindRegionLength(child);
                    }
                    else if ("field" == type)
                    {
                        length += Convert.ToInt32(FindAttributeValue(child, "length"));
                    }
                }
            }
            return (length);
        }


        /// <summary>
        /// A declared length wins over the computed one. The chosen size is what processRegion
        /// fills and what the checksum covers.
        /// </summary>
        static int GetRegionSize(XmlNode node)
        {
            int length = 0;

            String lenStr = FindAttributeValue(node, "length");
            if ("" == lenStr)
            {
                length = FindRegionLength(node);
            }
            else
            {
                length = Convert.ToInt32(FindAttributeValue(node, "length"));
            }
            return (length);
        }


        /// <summary>
        /// Returns the region's start. With no offset attribute it is the running offset. Otherwise
        /// it is a decimal number, or, when the attribute begins with "xpath:", a value read from
        /// another node. Strings of six characters or fewer are always parsed as decimal.
        /// </summary>
        static int GetRegionOffset(XmlNode node, int offset)
        {
            int newOffset = offset;
            String offsetStr = FindAttributeValue(node, "offset");

            if ("" != (offsetStr))
            {
                // Check to see if we are using an XPATH
                String Str = offsetStr;

                if (Str.Length > 6)
                {
                    if (Str.Substring(0, 6).ToLower() == "xpath:")
                    {
                        Str = Str.Substring(6);
                        // A trailing "*8" means the referenced node holds a hex count of 8-byte
                        // units: "xpath:Header/Ptr*8" with Ptr reading "02" gives offset 16.
                        // Without it, the node's text is parsed as decimal. The referenced node
                        // goes through GetValue, so it needs a length attribute and its value is
                        // padded before parsing.
                        if (Str.EndsWith("*8"))
                        {
                            Str = Str.Substring(0, Str.Length - 2);
                            XmlNode node1 = FindNode( node.OwnerDocument, Str);
                            newOffset = (Convert.ToInt32(GetValue(node1), 16) * 8);
                        }
                        else
                        {
                            XmlNode node1 = FindNode(node.OwnerDocument, Str);
                            newOffset = Convert.ToInt32(GetValue(node1));
                        }
                    }
                    else
                    {
                        newOffset = Convert.ToInt32(offsetStr);
                    }
                }
                else
                {
                    newOffset = Convert.ToInt32(offsetStr);
                }
            }
            return (newOffset);
        }

        /// <summary>
        /// Groups have no position or size of their own. Children are laid out from the incoming
        /// offset and the offset after the last one is returned, so a group only names a run of
        /// consecutive items.
        /// </summary>
        static int processGroup(byte[] eeprom, int offset, XmlNode node, bool update)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Comment)
                {
                    String type = FindAttributeValue(child, "type");
                    if (type == "")
                    {
                        type = "field";
                    }
                    if ("field" == type)
                    {
                        offset = processField(eeprom, offset, child, update);
                    }
                    else if ("group" == type)
                    {
                        offset = processGroup(eeprom, offset, child, update);
                    }
                    else if ("region" == type)
                    {
                        offset = processRegion(eeprom, offset, child, update);
                    }
                }
            }
            return (offset);
        }

        /// <summary>
        /// Places a region at GetRegionOffset, fills its whole size with the first fill byte on a
        /// write, and lays out its fields and groups from that start. When the region has a
        /// checksum attribute, the checksum goes in the last byte of the size. That step runs after
        /// the children so it covers the values just written. The returned offset is the end of the
        /// children plus one for the checksum byte, so with a computed size the next sibling starts
        /// right after the checksum.
        /// </summary>
        static int processRegion(byte[] eeprom, int offset, XmlNode node, bool update)
        {
            int length = GetRegionSize(node);
            
            byte[] fillAry = ToByteArray(FindAttributeValue(node, "fill"));


            int newOffset = GetRegionOffset(node, offset);
            // A region without fill leaves its bytes alone, since the length of fillAry is tested
            // before any fill byte is read.
            if (!update && (fillAry.Length > 0))
            {
                for (int i = 0; i < length; i++)
                {
                    eeprom[newOffset + i] = fillAry[0];
                }
            }

            offset = newOffset;

            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Comment)
                {
                    String type = FindAttributeValue(child, "type");
                    if (type == "")
                    {
                        type = "field";
                    }
                    if ("field" == type)
                    {
                        offset = processField(eeprom, offset, child, update);
                    }
                    else if ("group" == type)
                    {
                        offset = processGroup(eeprom, offset, child, update);
                    }
                }
            }
            String strChk = FindAttributeValue(node, "checksum");
            if ("" != (strChk))
            {
                eeprom[newOffset + length - 1] = CalculateChecksum(eeprom, newOffset, length);
                offset++;
            }
            return (offset);
        }

        /// <summary>
        /// Walks a region the way processRegion does, checking each field, then checks the checksum
        /// over the region's full size. It prints the region name when the checksum fails. The step
        /// past the checksum byte matches processRegion, so later siblings line up.
        /// </summary>
        static int verifyRegion(byte[] eeprom, int offset, XmlNode node)
        {
            int length = GetRegionSize(node);
            byte[] fillAry = ToByteArray(FindAttributeValue(node, "fill"));

            int newOffset = GetRegionOffset(node, offset);

            offset = newOffset;

            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Comment)
                {
                    String type = FindAttributeValue(child, "type");
                    if (type == "")
                    {
                        type = "field";
                    }
                    if ("field" == type)
                    {
                        offset = verifyField(eeprom, offset, child);
                    }
                    else if ("group" == type)
                    {
                        offset = verifyGroup(eeprom, offset, child);
                    }
                }
            }
            String strChk = FindAttributeValue(node, "checksum");
            if ("" != (strChk))
            {
                if (!VerifyChecksum(eeprom, newOffset, length))
                {
                    Console.WriteLine("Invalid checksum for region: " + node.Name);
                }
                offset++;
            }
            return (offset);
        }


        /// <summary>
        /// Same dispatch as processGroup, comparing instead of writing.
        /// </summary>
        static int verifyGroup(byte[] eeprom, int offset, XmlNode node)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Comment)
                {
                    String type = FindAttributeValue(child, "type");
                    if (type == "")
                    {
                        type = "field";
                    }
                    if ("field" == type)
                    {
                        offset = verifyField(eeprom, offset, child);
                    }
                    else if ("group" == type)
                    {
                        offset = verifyGroup(eeprom, offset, child);
                    }
                    else if ("region" == type)
                    {
                        offset = verifyRegion(eeprom, offset, child);
                    }
                }
            }
            return (offset);
        }

        /// <summary>
        /// Prints the region's name, start and size unless it has a hide attribute, then its fields
        /// and groups; the checksum byte itself is not printed.
        /// </summary>
        static int displayRegion(byte[] eeprom, int offset, XmlNode node)
        {
            int length = GetRegionSize(node);
            byte[] fillAry = ToByteArray(FindAttributeValue(node, "fill"));

            int newOffset = GetRegionOffset(node, offset);
            offset = newOffset;

            if ("" == FindAttributeValue(node, "hide"))
            {
                Console.WriteLine("  " + node.Name + " (offset: " + offset.ToString() + ", length: " + length.ToString() + " )");
            }
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Comment)
                {
                    String type = FindAttributeValue(child, "type");
                    if (type == "")
                    {
                        type = "field";
                    }
                    if ("field" == type)
                    {
                        offset = displayField(eeprom, offset, child);
                    }
                    else if ("group" == type)
                    {
                        offset = displayGroup(eeprom, offset, child);
                    }
                }
            }
            Console.WriteLine("");
            // Display steps one byte past the region only for its checksum byte.
            String strChk = FindAttributeValue(node, "checksum");
            if ("" != (strChk))
            {
                offset++;
            }
            return (offset);
        }

        /// <summary>
        /// Prints the group name and its members in layout order; unlike regions, groups have no
        /// hide check.
        /// </summary>
        static int displayGroup(byte[] eeprom, int offset, XmlNode node)
        {
            Console.WriteLine("  " + node.Name);
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Comment)
                {
                    String type = FindAttributeValue(child, "type");
                    if (type == "")
                    {
                        type = "field";
                    }
                    if ("field" == type)
                    {
                        offset = displayField(eeprom, offset, child);
                    }
                    else if ("group" == type)
                    {
                        offset = displayGroup(eeprom, offset, child);
                    }
                    else if ("region" == type)
                    {
                        offset = displayRegion(eeprom, offset, child);
                    }
                }
            }
            Console.WriteLine("");
            return (offset);
        }

        /// <summary>
        /// Writes one field at offset and returns offset + length, which is the next field's start.
        /// On a write the field is first set to its first fill byte, or to zeros when there is no
        /// fill. On an update the existing bytes stay unless the field supplies a value. A field
        /// with another format or none gets only the fill.
        /// </summary>
        static int processField(byte[] eeprom, int offset, XmlNode node, bool update)
        {
            int length = Convert.ToInt32(FindAttributeValue(node, "length"));
            byte[] fillAry = ToByteArray(FindAttributeValue(node, "fill"));

            // Fill in default values
            if (!update)
            {
                for (int j = 0; j < length; j++)
                {
                    if ((fillAry != null) && (fillAry.Length >= 1))
                    {
                        eeprom[offset + j] = fillAry[0];
                    }
                    else
                    {
                        eeprom[offset + j] = 0;
                    }
                }
            }

            String valStr = GetValue(node);
            // In update mode a retain attribute takes precedence over the value. A retain of the
            // form "offset:N" copies length bytes from savedData at N, so "offset:32" with length
            // 6 restores bytes 32 to 37 as they were read. Any other retain value leaves the field
            // as read. On a write, retain is ignored and the value is used.
            if (update && ("" != FindAttributeValue(node, "retain")))
            {
                String retain = FindAttributeValue(node, "retain");
                if ((retain.Length > 6) && ("offset" == retain.Substring(0, 6)))
                {
                    // Substring(7) skips "offset" and one separator character, so the number must
                    // follow directly after the separator.
                    int offVal = Convert.ToInt32(FindAttributeValue(node, "retain").Substring(7));
                    for (int i = 0; i < length; i++)
                    {
                        eeprom[offset + i] = savedData[offVal + i];
                    }
                }
            }
            else if ("ascii" == FindAttributeValue(node, "format"))
            {
                // Writes at most length characters, each as its character code. GetValue already
                // padded shorter values, so normally exactly length bytes are written.
                for (int i = 0; (i < valStr.Length) && (i < length); i++)
                {
                    eeprom[offset + i] = Convert.ToByte(valStr[i]);
                }
            }
            else if ("hex" == FindAttributeValue(node, "format"))
            {
                // Hex values are parsed in digit pairs, and bytes beyond the field length are
                // dropped.
                byte[] hexData = ToByteArray(valStr);

                for (int i = 0; (i < hexData.Length) && (i < length); i++)
                {
                    eeprom[offset + i] = hexData[i];
                }
            }
            return (offset + length);
        }

        /// <summary>
        /// Maps each byte to the char with the same code, including 0x00 as '\0'. An ASCII field
        /// padded with fill 00 therefore compares equal to a GetValue result padded the same way.
        /// </summary>
        static String ToString(byte[] data, int offset, int length)
        {
            StringBuilder tmp = new StringBuilder();

            for (int i = 0; i < length; i++)
            {
                tmp.Append(Convert.ToChar(data[offset + i]));
            }
            return tmp.ToString();
        }

        /// <summary>
        /// Compares one field with the layout and reports mismatches by XPath; it never changes the
        /// buffer and always advances by the field length. ASCII fields are first checked to be
        /// printable, so binary content is reported as non-ascii rather than as a mismatch. Fields
        /// marked volatile="true" skip the value comparison, but an ASCII volatile field is still
        /// reported when it is not text.
        /// </summary>
        static int verifyField(byte[] eeprom, int offset, XmlNode node)
        {
            // Check to see if we are deriving this value
            String valStr = GetValue(node);
            int length = Convert.ToInt32(FindAttributeValue(node, "length"));
            byte[] fillAry = ToByteArray(FindAttributeValue(node, "fill"));
            bool isVolatile = false;
            if ("true" == FindAttributeValue(node, "volatile"))
            {
                isVolatile = true;
            }

            if ("ascii" == FindAttributeValue(node, "format"))
            {
                String tmpVal = ToString(eeprom, offset, length);
                if (IsAscii(eeprom,offset,length))
                {
                    if (!isVolatile)
                    {
                        if (tmpVal != valStr)
                        {
                            Console.WriteLine(GetXPath(node) + " not valid, found '" + tmpVal + "' expected '" + valStr + "'");
                        }
                    }
                }
                else
                {
                    Console.WriteLine(GetXPath(node) + " non-ascii data");
                }
            }
            else if (("hex" == FindAttributeValue(node, "format")) && (!isVolatile))
            {
                // Both sides are uppercase hex, since GetEEPROMValue formats with X2 and GetValue
                // uppercases. A lowercase value in the layout still matches.
                String hexVal = GetEEPROMValue(eeprom, offset, length, "hex");
                if (hexVal != valStr)
                {
                    Console.WriteLine(GetXPath(node) + " not valid, found '" + hexVal + "' expected '" + valStr + "'");
                }
            }
            return (offset + length);
        }

        /// <summary>
        /// Builds a path such as "/Board/Header/Serial" by prepending each ancestor's name until it
        /// reaches the document node; it is used only in messages.
        /// </summary>
        static String GetXPath(XmlNode node)
        {
            StringBuilder tmp = new StringBuilder();

            tmp.Insert(0, "/"+node.Name);
            while (node.ParentNode != null && node.ParentNode.NodeType != XmlNodeType.Document)
            {
                node = node.ParentNode;
                tmp.Insert(0, "/" + node.Name);
            }
            return tmp.ToString();
        }

        /// <summary>
        /// Looks up value in a list like "0:Off,1:On,2:Auto": entries are split at ',', each pair
        /// at ':', and keys are parsed as decimal. Value 1 gives "On". When no key matches, the
        /// decimal number itself is returned.
        /// </summary>
        static String displayEnum( int value, String enumStr)
        {
            char[] delim = { ',' };
            String[] strVals = enumStr.Split(delim);

            foreach (String str in strVals)
            {
                // delim is reused for the inner split only after the outer Split has run, so the
                // change from ',' to ':' affects just the pairs.
                delim[0] = ':';
                String[] pair = str.Split(delim);
                if (Convert.ToInt32(pair[0]) == value)
                {
                    return (pair[1]);
                }
            }
            return (value.ToString());
        }
        /// <summary>
        /// Prints one field. ASCII fields appear as quoted raw characters. Hex fields appear under
        /// their name attribute when present, or else their element name with offset and length. A
        /// hex field with an enum attribute is read as a big-endian number, so bytes 00 0A give 10
        /// before the lookup. Fields of other formats print nothing but still advance the offset.
        /// </summary>
        static int displayField(byte[] eeprom, int offset, XmlNode node)
        {
            String valStr;
            int length = Convert.ToInt32(FindAttributeValue(node, "length"));

            if ("ascii" == FindAttributeValue(node, "format"))
            {
                valStr = GetEEPROMValue(eeprom, offset, length, "ascii");
                Console.WriteLine("    " + node.Name + " (offset: " + offset.ToString() + ", length: " + length.ToString() + ") = '" + valStr + "'");
            }
            else if ("hex" == FindAttributeValue(node, "format"))
            {
                valStr = GetEEPROMValue(eeprom, offset, length, "hex");
                if ("" != FindAttributeValue(node, "name"))
                {
                    Console.Write("    " + FindAttributeValue(node, "name") + " = ");
                }
                else
                {
                    Console.Write("    " + node.Name + " (offset: " + offset.ToString() + ", length: " + length.ToString() + ") = ");
                }

                if ("" != FindAttributeValue(node, "enum"))
                {
                    Console.WriteLine(displayEnum(Convert.ToInt32(valStr, 16), FindAttributeValue(node, "enum")));
                }
                else
                {
                    Console.WriteLine(valStr);
                }
            }
            return (offset + length);
        }

        /// <summary>
        /// Top-level children include the XML declaration and comments, which read as untyped, so
        /// only elements with type="eeprom" are processed. Every such element is walked against the
        /// same buffer.
        /// </summary>
        static int processWrite(byte[] eeprom, XmlDocument doc)
        {
            foreach (XmlNode child in doc.ChildNodes)
            {
                String type = FindAttributeValue(child, "type");
                if ("eeprom" == type)
                {
                    // Process Eeprom
                    processEEPROM(eeprom, child, false);
                }
            }
            return (0);
        }

        /// <summary>
        /// Same as processWrite but in update mode, so bytes the layout does not touch keep the
        /// values read.
        /// </summary>
        static int processUpdate(byte[] eeprom, XmlDocument doc)
        {
            foreach (XmlNode child in doc.ChildNodes)
            {
                String type = FindAttributeValue(child, "type");
                if ("eeprom" == type)
                {
                    // Process Eeprom
                    processEEPROM(eeprom, child, true);
                }
            }
            return (0);
        }

        static int processVerify(byte[] eeprom, XmlDocument doc)
        {
            foreach (XmlNode child in doc.ChildNodes)
            {
                String type = FindAttributeValue(child, "type");
                if ("eeprom" == type)
                {
                    // Process Eeprom
                    verifyEEPROM(eeprom, child);
                }
            }
            return (0);
        }

        /// <summary>
        /// A null document means no layout is available for display, so the raw buffer is dumped
        /// instead.
        /// </summary>
        static int processDisplay(byte[] eeprom, XmlDocument doc)
        {
            if(null==doc)
            {
                DisplayDataBlockAscii(eeprom);
            }
            else
            {
                foreach (XmlNode child in doc.ChildNodes)
                {
                    String type = FindAttributeValue(child, "type");
                    if ("eeprom" == type)
                    {
                        // Process Eeprom
                        displayEEPROM(eeprom, child);
                    }
                }
            }
            return (0);
        }

        /// <summary>
        /// Runs in fixed phases: parse arguments, load layouts and apply overrides, pick the EEPROM
        /// size and id, read the image, write or update, verify, then display. Verify and display
        /// act on the in-memory buffer after any write or update, not on a fresh read from the
        /// device. Every path that completes returns 0.
        /// </summary>
        static int Main(string[] args)
        {
            int argCnt=0;
            // Arguments without a leading '-' are name=value overrides for layout nodes, with room
            // for 32 of them. They are applied only to the write or update layout.
            String [,] overrides = new String[32,2];
            // -1 means no -eeprom option was given; the id is then taken from the layout's eeprom
            // element.
            int eeprom = -1;
            char[] delim = {'='};

            if (args.Length == 0)
            {
                displayUsage();
                return (0);
            }

            foreach (String s in args)
            {
                String opt = null;
                String opt2 = null;
                // Splitting on '=' keeps only the text between the first and second '=' as the
                // value; an option with no '=' leaves opt2 null.
                String[] split = s.Split(delim);
                opt = split[0];
                if (split.Length >= 2)
                {
                    opt2 = split[1];
                }
                if (opt.StartsWith("-"))
                {
                    opt = opt.Substring(1);
                    switch (opt.ToLower())
                    {
                        case "version":
                            displayVersion();
                            return (0);
                        case "help":
                            displayUsage();
                            return (0);

                        case "device":
                            devName = opt2;
                            break;

                        case "eeprom":
                            // Int32.Parse throws when -eeprom has no value after '='.
                            eeprom = Int32.Parse(opt2);
                            break;

                        case "write":
                            writeOp = true;
                            if (opt2 != null)
                            {
                                writeFile = opt2;
                            }
                            break;

                        case "verify":
                            verifyOp = true;
                            if (opt2 != null)
                            {
                                verifyFile = opt2;
                            }
                            break;

                        case "update":
                            updateOp = true;
                            if (opt2 != null)
                            {
                                updateFile = opt2;
                            }
                            break;

                        case "display":
                            displayOp = true;
                            if (opt2 != null)
                            {
                                displayFile = opt2;
                            }
                            break;

                        case "file":
                            paramFile = opt2;
                            break;

                        case "data":
                            dataFile = opt2;
                            break;

                        // Unrecognised options are ignored.
                        default:
                            break;
                    }
                }
                else
                {
                    overrides[argCnt, 0] = opt;
                    overrides[argCnt, 1] = opt2;
                    argCnt++;
                }
            }

            // Open the device
            scsi = new managedSCSIDevice(devName);

            // Can't do write and update together
            if (updateOp && writeOp)
            {
                // With both -write and -update, the run ends with 0 before any file is loaded or
                // data read.
                return (0);
            }

            if (writeOp)
            {
                // Process parameters
                writeDoc = new XmlDocument();
                writeDoc.XmlResolver = null;
                writeDoc.Load(writeFile);

                // Each override name is resolved with FindNode. Since RootName is still null here,
                // a bare name matches at any depth. A name that matches nothing is reported and
                // skipped.
                for (int i = 0; i < argCnt; i++)
                {
                    XmlNode node = FindNode( writeDoc, overrides[i,0] );
                    if (node != null)
                    {
                        SetValue(node, overrides[i, 1]);
                    }
                    else
                    {
                        Console.WriteLine("Node " + overrides[i,0] + " not found.");
                    }
                }
            }

            if (verifyOp)
            {
                if (verifyFile.Length > 0)
                {
                    verifyDoc = new XmlDocument();
                    verifyDoc.XmlResolver = null;
                    verifyDoc.Load(verifyFile);
                    // A verify file becomes the main layout only when -write gave none. With both,
                    // the verify file supplies the comparisons while size and id come from the
                    // write layout.
                    if (writeDoc == null)
                    {
                        writeDoc = verifyDoc;
                    }
                }
            }

            if (displayOp)
            {
                if (displayFile.Length > 0)
                {
                    displayDoc = new XmlDocument();
                    displayDoc.XmlResolver = null;
                    displayDoc.Load(displayFile);
                    if (writeDoc == null)
                    {
                        writeDoc = displayDoc;
                    }
                }
                else
                {
                    // A bare -display takes the layout loaded so far, which may still be null at
                    // this point.
                    displayDoc = writeDoc;
                }
            }

            if (updateOp)
            {
                // An update file replaces writeDoc, so it decides the EEPROM size and id even when
                // a verify or display file was loaded first.
                if (updateFile.Length > 0)
                {
                    // Process parameters
                    writeDoc = new XmlDocument();
                    writeDoc.XmlResolver = null;
                    writeDoc.Load(updateFile);

                    for (int i = 0; i < argCnt; i++)
                    {
                        XmlNode node = FindNode(writeDoc, overrides[i, 0]);
                        if (node != null)
                        {
                            SetValue(node, overrides[i, 1]);
                        }
                        else
                        {
                            Console.WriteLine("Node " + overrides[i, 0] + " not found.");
                        }
                    }
                    updateDoc = writeDoc;
                }
                else
                {
                    // A bare -update uses whatever layout a verify or display file supplied, since
                    // those fill writeDoc when it is empty; with none, updateDoc is null.
                    updateDoc = writeDoc;
                }
            }

            // A bare -verify takes the layout the run was given, once all the files are loaded
            if (verifyOp && (verifyDoc == null))
            {
                verifyDoc = writeDoc;
            }

            // Get EEPROM size parameters
            if (writeDoc != null)
            {
                // Size and id come only from writeDoc. With no layout, eepromSize stays 0 and
                // eeprom stays as given, or -1.
                eepromSize = GetEEPROMSize(writeDoc);
                if (eeprom == -1)
                {
                    eeprom = GetEEPROMId(writeDoc);
                }
            }

            // Read eeprom contents
            if (dataFile.Length > 0)
            {
                // A data file replaces the device read, and its length rather than the layout's
                // sets the buffer size; a write or update still goes to the device.
                eepromData = ReadEepromDataFile(dataFile);
            }
            else
            {
                eepromData = ReadEepromData(devName, eeprom, eepromSize);
            }
            // The copy must be taken before processWrite or processUpdate change eepromData,
            // because retain fields read the bytes as they were before the update.
            savedData = new byte[eepromData.Length];
            eepromData.CopyTo(savedData,0);

            // Process write 
            if (writeOp)
            {
                // After processing, the whole buffer is sent starting at byte 0.
                processWrite(eepromData, writeDoc);

                // Write Eeprom
                scsi.WriteEEPROM(eeprom, 0, eepromData);
            }
            else if (updateOp)
            {
                processUpdate(eepromData, updateDoc);

                // Write Eeprom
                scsi.WriteEEPROM(eeprom, 0, eepromData);
            }

            if(verifyOp)
            {
               // Verify runs after any write or update, so it checks the buffer as just built
               // rather than bytes read back from the device.
               processVerify(eepromData, verifyDoc);
            }

            if (displayOp)
            {
                // Display uses the display file when one was given, else the run's layout; with no
                // layout at all a raw hex dump is printed.
                processDisplay(eepromData, (displayFile.Length > 0) ? displayDoc : writeDoc);
            }

            return (0);
        }
    }
}
