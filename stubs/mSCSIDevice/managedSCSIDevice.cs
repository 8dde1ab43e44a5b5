// Stand-in for the SCSI device library: it does not talk to a device. Each EEPROM is kept as a
// file in the working directory, named from the device name and the EEPROM id (for example
// "eeprom1.bin", or "Scsi(0,0,0,0)eeprom1.bin" with -device=Scsi(0,0,0,0)), so a later run reads
// what an earlier run wrote.
using System;
using System.IO;

namespace mSCSIDevice
{
    public class managedSCSIDevice
    {
        private String devName;

        public managedSCSIDevice(String devName)
        {
            this.devName = devName;
        }

        private String FileName(int eeprom)
        {
            return devName + "eeprom" + eeprom + ".bin";
        }

        /// <summary>
        /// Fills data with the stored bytes; an EEPROM never written leaves data as it is.
        /// </summary>
        public void ReadEEPROM(int eeprom, byte[] data)
        {
            if (File.Exists(FileName(eeprom)))
            {
                byte[] stored = File.ReadAllBytes(FileName(eeprom));
                Array.Copy(stored, data, Math.Min(stored.Length, data.Length));
            }
        }

        public void WriteEEPROM(int eeprom, int offset, byte[] data)
        {
            byte[] stored = new byte[0];
            if (File.Exists(FileName(eeprom)))
            {
                stored = File.ReadAllBytes(FileName(eeprom));
            }
            if (stored.Length < offset + data.Length)
            {
                Array.Resize(ref stored, offset + data.Length);
            }
            data.CopyTo(stored, offset);
            File.WriteAllBytes(FileName(eeprom), stored);
        }
    }
}
