/*
 * Drives a target board's loader and a framed register link over either a USB bulk driver (native
 * lmusbdll.dll calls) or a serial port, chosen once by init. init must run before Open, since it
 * stores the port, the mode flag and the interface GUIDs. SendCommPwdData sends a random 64-byte
 * block and derives the 16-bit CommPassword from it. SendCPUBootData, WriteData and DcsmUnlock
 * then XOR their payloads with that password. Bulk data goes in 64-byte USB or 32-byte serial
 * chunks, often echo-checked on the first byte. FlashCmd, Read_N, Write_N and ReadDevID build
 * CRC-terminated requests in the shared TxBuff and parse replies from the shared RxBuff, so calls
 * must not overlap.
 */
using System;
using System.IO.Ports;
using System.Security;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace SOLRADEX_Firmware_Update_Tool
{
    class HCT_USB
    {
        /// <summary>
        /// Shared request buffer: the framed commands build into it, and WriteData sends its first
        /// Length bytes, so callers fill it before WriteData.
        /// </summary>
        public byte[] TxBuff = new byte[1024];
        /// <summary>
        /// Shared reply buffer for every read; it is not cleared between calls except in ReadDevID,
        /// so a short reply leaves older bytes in place.
        /// </summary>
        public byte[] RxBuff = new byte[1024];
        public byte station;
        /// <summary>
        /// Nonzero while a USB handle is open; IsOpen reads it in USB mode, and the serial path
        /// never touches it.
        /// </summary>
        public int iOpenDevice;
        /// <summary>
        /// Length of the chunk or frame being sent; each send method overwrites it, so its value is
        /// only meaningful inside the current call.
        /// </summary>
        public short TxLen;
        /// <summary>
        /// Set by SendCommPwdData; while it is still 0 the XOR scrambling in SendCPUBootData,
        /// WriteData and DcsmUnlock leaves bytes unchanged.
        /// </summary>
        public UInt16 CommPassword;
        /// <summary>
        /// One generator shared by SendRandomData and SendCommPwdData.
        /// </summary>
        Random Rand = new Random();

        public IntPtr hUSB;
        public SerialPort hCOM;
        public bool bUseUSB;
        public Guid GUID_DEVINTERFACE_LUMINARY_BULK;
        public Guid GUID_DEVINTERFACE_A3_BOOT_BULK;

        /// <summary>
        /// Passed as the read timeout where a reply is awaited with no time limit.
        /// </summary>
        public const UInt32 INFINITE = 0xFFFFFFFF;
        public const uint ERROR_SUCCESS = 0x00000000;

        /// <summary>
        /// Returns a device handle; Open treats IntPtr.Zero as failure to open.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("lmusbdll.dll",
            ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr InitializeDevice(UInt16 usVID, UInt16 usPID, ref Guid lpGUID, ref bool pbDriverInstalled);

        /// <summary>
        /// Returns 0 on success, as every caller tests; pulRead receives the byte count, the
        /// timeout is in milliseconds, and hBreak is always passed as IntPtr.Zero here.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("lmusbdll.dll",
            ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern uint ReadUSBPacket(IntPtr hHandle, [In]byte[] pcBuffer, UInt32 ulSize, ref uint pulRead, UInt32 ulTimeoutMs, IntPtr hBreak);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("lmusbdll.dll",
            ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Boolean WriteUSBPacket(IntPtr hHandle, [Out]byte[] pcBuffer, UInt32 ulSize, ref uint pulWritten);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("lmusbdll.dll",
            ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Boolean TerminateDevice(IntPtr hHandle);

        /// <summary>
        /// Appends the CRC-16 used by Modbus RTU (reflected polynomial 0xA001, start 0xFFFF) at
        /// data[len] low byte then data[len+1] high byte. The buffer must have two free bytes past
        /// len, and callers add 2 to their length afterwards. The len++ only changes the local
        /// copy.
        /// </summary>
        internal void App_CRC(byte[] data, int len)
        {
            UInt16 wCRC = 0xffff;
            for (int i = 0; i < len; i++)
            {
                wCRC ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    if ((wCRC & 0x01) == 0x01)
                    {
                        wCRC = (UInt16)((wCRC >> 1) ^ 0xa001);
                    }
                    else
                    {
                        wCRC >>= 1;
                    }
                }
            }
            data[len++] = (byte)(wCRC & 0xFF);
            data[len] = (byte)(wCRC >> 8);
            return;
        }
        private void App_LRC(byte[] data, int len)
        {
            int i;
            byte bCheckSum = 0;
            string TxString = System.Text.Encoding.ASCII.GetString(data);
            for (i = 1; i < (len - 1); i += 2)
            {
                bCheckSum += System.Convert.ToByte(TxString.Substring(i, 2), 16);
            }
            bCheckSum = (byte)(~bCheckSum);
            bCheckSum++;
            string str_sum = string.Format("{0:X2}", bCheckSum);
            byte[] bArrT = System.Text.Encoding.Default.GetBytes(str_sum);
            data[len] = bArrT[0];
            data[len + 1] = bArrT[1];
            data[len + 2] = (byte)13;   //CR
            data[len + 3] = (byte)10;   //LF
            return;
        }
        /// <summary>
        /// Packs group into the high byte and twice the index into the low byte. Example: Grp 3,
        /// Idx 5 gives 0x0300 | 0x000A = 0x030A. An Idx above 127 carries into the group bits, and
        /// group bits above 8 are lost by the UInt16 cast.
        /// </summary>
        public UInt16 GetAdr(int Grp, int Idx)
        {
            UInt16 iAddr;
            iAddr = (UInt16)((Grp << 8) | (Idx << 1));
            return iAddr;
        }

        /// <summary>
        /// Only stores settings; nothing is opened here. Open later uses the boot GUID only.
        /// </summary>
        public void init(byte sta, SerialPort COM, bool useUSB)
        {
            station = sta;
            hUSB = IntPtr.Zero;
            hCOM = COM;
            bUseUSB = useUSB;
            GUID_DEVINTERFACE_LUMINARY_BULK = new Guid("{60AF7269-95E6-4780-83C7-E0F73186FD22}");
            GUID_DEVINTERFACE_A3_BOOT_BULK = new Guid("{D17C772B-AF45-4041-9979-AAFE96BF6398}");
        }

        /// <summary>
        /// USB mode opens the bulk interface by vendor/product ID and the boot GUID and records the
        /// result in iOpenDevice. Serial mode opens the port only if it is closed, so a repeated
        /// call still returns true.
        /// </summary>
        public bool Open()
        {
            try
            {
                if (bUseUSB)
                {
                    bool pbDriverInstalled = false;
                    hUSB = InitializeDevice(0x1CBE, 0x00FF, ref GUID_DEVINTERFACE_A3_BOOT_BULK, ref pbDriverInstalled);
                    if (hUSB != IntPtr.Zero)
                    {
                        iOpenDevice = 1;
                        return true;
                    }
                    iOpenDevice = 0;
                    return false;
                }
                else
                {
                    try
                    {
                        if (!hCOM.IsOpen) hCOM.Open();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message.ToString());
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("HCT_USB::Open: " + ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// In USB mode iOpenDevice is cleared only when TerminateDevice succeeds; hUSB keeps its
        /// old value either way. In serial mode a port that is already closed counts as success.
        /// </summary>
        public bool Close()
        {
            try
            {
                if (bUseUSB)
                {
                    bool r = TerminateDevice(hUSB);
                    if (r)
                        iOpenDevice = 0;
                    return r;
                }
                else
                {
                    try
                    {
                        if (hCOM.IsOpen)
                            hCOM.Close();
                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("HCT_USB::Close: " + ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// USB mode relies on the flag kept by Open and Close rather than querying the driver.
        /// </summary>
        public bool IsOpen()
        {
            if (bUseUSB)
                return (iOpenDevice == 0) ? false : true;
            else
                return hCOM.IsOpen;
        }

        /// <summary>
        /// Streams a built-in byte image picked by CPU_No; any number not listed, such as 3 or 4,
        /// falls to the default image. The loop stops at the first failed chunk. An empty image
        /// skips the loop and returns false, since bStatus starts false.
        /// </summary>
        public bool SendCPUBootData(int CPU_No)
        {
            uint ulWritten = 0;
            bool bStatus = false;
            uint totalsize = 0;
            uint ulRead = 0;
            IntPtr hBreak = IntPtr.Zero;

            try
            {
                // First pass only reads the image length; the second switch below must use the
                // same mapping so the copied bytes match this total.
                switch (CPU_No)
                {
                    case 1:
                        totalsize = (uint)CPU1_Only_Flash.CPU1_Only_Flash_Prog.Length;
                        break;
                    case 2:
                        totalsize = (uint)CPU1_for_CPU2_Flash.CPU1_for_CPU2_Flash_Prog.Length;
                        break;
                    case 5:
                        totalsize = (uint)CPU1_NORMAL.CPU1_NORMAL_Prog.Length;
                        break;
                    case 6:
                        totalsize = (uint)CPU1_DFU.CPU1_DFU_Prog.Length;
                        break;
                    case 7:
                        totalsize = (uint)CPU2_Flash.CPU2_Flash_Prog.Length;
                        break;
                    case 8:
                        totalsize = (uint)CPU2_DFU_Flash.CPU2_DFU_Flash_Prog.Length;
                        break;
                    case 9:
                        totalsize = (uint)CPU1_VERIFY.CPU1_VERIFY_Prog.Length;
                        break;
                    case 10:
                        totalsize = (uint)CPU2_VERIFY.CPU2_VERIFY_Prog.Length;
                        break;
                    case 11:
                        totalsize = (uint)CPU1_Recover.CPU1_Recover_Prog.Length;
                        break;
                    case 12:
                        totalsize = (uint)CPU1_SectA.CPU1_SectorA_Prog.Length;
                        break;
                    case 13:
                        totalsize = (uint)CPU1_ProgAll.CPU1_ProgAll_Prog.Length;
                        break;
                    case 14:
                        totalsize = (uint)CPU1_VerifyAll.CPU1_VerifyAll_Prog.Length;
                        break;
                    default:
                        totalsize = (uint)CPU1_Dual_Flash.CPU1_Dual_Flash_Prog.Length;
                        break;
                }

                uint offset = 0;
                byte[] TxData = new byte[64];

                // Chunk size is 64 bytes over USB and 32 over serial. Example: a 100-byte image
                // over serial goes as 32, 32, 32 and 4 bytes at offsets 0, 32, 64 and 96.
                while (totalsize > 0)
                {
                    if (bUseUSB)
                    {
                        if (totalsize >= 64)
                            TxLen = 64;
                        else
                            TxLen = (short)totalsize;
                    }
                    else
                    {
                        if (totalsize >= 32)
                            TxLen = 32;
                        else
                            TxLen = (short)totalsize;
                    }

                    switch (CPU_No)
                    {
                        case 1:
                            Array.Copy(CPU1_Only_Flash.CPU1_Only_Flash_Prog, offset, TxData, 0, TxLen);
                            break;
                        case 2:
                            Array.Copy(CPU1_for_CPU2_Flash.CPU1_for_CPU2_Flash_Prog, offset, TxData, 0, TxLen);
                            break;
                        case 5:
                            Array.Copy(CPU1_NORMAL.CPU1_NORMAL_Prog, offset, TxData, 0, TxLen);
                            break;
                        case 6:
                            Array.Copy(CPU1_DFU.CPU1_DFU_Prog, offset, TxData, 0, TxLen);
                            break;
                        case 7:
                            Array.Copy(CPU2_Flash.CPU2_Flash_Prog, offset, TxData, 0, TxLen);
                            break;
                        case 8:
                            Array.Copy(CPU2_DFU_Flash.CPU2_DFU_Flash_Prog, offset, TxData, 0, TxLen);
                            break;
                        case 9:
                            Array.Copy(CPU1_VERIFY.CPU1_VERIFY_Prog, offset, TxData, 0, TxLen);
                            break;
                        case 10:
                            Array.Copy(CPU2_VERIFY.CPU2_VERIFY_Prog, offset, TxData, 0, TxLen);
                            break;
                        case 11:
                            Array.Copy(CPU1_Recover.CPU1_Recover_Prog, offset, TxData, 0, TxLen);
                            break;
                        case 12:
                            Array.Copy(CPU1_SectA.CPU1_SectorA_Prog, offset, TxData, 0, TxLen);
                            break;
                        case 13:
                            Array.Copy(CPU1_ProgAll.CPU1_ProgAll_Prog, offset, TxData, 0, TxLen);
                            break;
                        case 14:
                            Array.Copy(CPU1_VerifyAll.CPU1_VerifyAll_Prog, offset, TxData, 0, TxLen);
                            break;
                        default:
                            Array.Copy(CPU1_Dual_Flash.CPU1_Dual_Flash_Prog, offset, TxData, 0, TxLen);
                            break;
                    }

                    // Even positions are XORed with the password's low byte and odd positions with
                    // its high byte. Chunk sizes are even, so i % 2 matches the byte's parity in
                    // the whole image. Example: password 0x1234, byte 0xAB at an even position
                    // becomes 0xAB ^ 0x34 = 0x9F.
                    byte[] TxCommPass = new byte[2];
                    TxCommPass[0] = (byte)(CommPassword & 0x00FF);
                    TxCommPass[1] = (byte)((CommPassword >> 8) & 0x00FF);
                    for (int i = 0; i < TxLen; i++)
                    {
                        TxData[i] = (byte)(TxData[i] ^ TxCommPass[i % 2]);
                    }

                    if (bUseUSB)
                    {
                        bStatus = WriteUSBPacket(hUSB, TxData, (uint)TxLen, ref ulWritten);
                        // Only images 8 and 10 over USB, and image 7 over serial, wait for a reply
                        // per chunk. The reply's first byte must equal the first scrambled byte
                        // just sent.
                        if (CPU_No == 8 || CPU_No == 10)
                        {
                            bStatus = bStatus && (ReadUSBPacket(hUSB, RxBuff, 64, ref ulRead, INFINITE, hBreak) == 0);
                            bStatus = bStatus && (RxBuff[0] == TxData[0]);
                        }
                    }
                    else
                    {
                        try
                        {
                            hCOM.Write(TxData, 0, TxLen);
                            bStatus = true;
                            if (CPU_No == 7)
                            {
                                hCOM.Read(RxBuff, 0, 64);
                                if (RxBuff[0] == TxData[0]) bStatus = true;
                                else bStatus = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message.ToString());
                            bStatus = false;
                        }
                    }

                    if (bStatus == false) break;
                    totalsize -= (uint)TxLen;
                    offset += (uint)TxLen;
                    // A 1 ms pause separates consecutive chunks.
                    System.Threading.Thread.Sleep(1);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("HCT_USB::SendCPUBootData: " + ex.ToString());
                bStatus = false;
            }
            return bStatus;
        }

        /// <summary>
        /// Fills length bytes from Rand.Next(0, 255), which yields 0 to 254, and redraws any 0xAA,
        /// so 0xAA never appears in the data. USB sends everything as one packet and checks the
        /// echo of the first byte. Serial only writes and returns true without reading.
        /// </summary>
        public bool SendRandomData(uint length)
        {
            uint ulRead = 0;
            IntPtr hBreak = IntPtr.Zero;

            byte[] TxData = new byte[length];
            int i = 0;

            try
            {
                while (i < length)
                {
                    TxData[i] = (byte)Rand.Next(0, 255);
                    if (TxData[i] != 0xAA) i++;
                }

                uint dummy = 0;
                if (bUseUSB)
                    return (WriteUSBPacket(hUSB, TxData, length, ref dummy) &&
                        ReadUSBPacket(hUSB, RxBuff, 64, ref ulRead, INFINITE, hBreak) == 0
                        && (RxBuff[0] == TxData[0]));
                else
                {
                    try
                    {
                        hCOM.Write(TxData, 0, (int)length);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message.ToString());
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("HCT_USB::SendRandomData: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Draws 64 random bytes until the derived password is not 0x08AA. The block is sent
        /// unscrambled in one 64-byte USB chunk or two 32-byte serial chunks, each echo-checked on
        /// its first byte. The password itself is never sent separately.
        /// </summary>
        public bool SendCommPwdData()
        {
            uint ulWritten = 0, ulRead = 0;
            IntPtr hBreak = IntPtr.Zero;
            byte[] GenBytes = new byte[64];     //随机数
            byte[] TxData = new byte[64];
            uint TxLength = 64;
            uint txsize = 0;
            bool bStatus = false;

            try
            {
                do
                {
                    Rand.NextBytes(GenBytes);
                    if ((GenBytes[22] & 0x1F) == 0x16)  //以第23个(2字节)字的后五位=0x16为初始位置进行加密，防止选在大于30(sector size)，导致无法通讯
                        GenBytes[22]++;
                    // The low five bits of byte 22 select one of 32 little-endian words in the
                    // block. Example: byte 22 = 0x05 selects bytes 10 and 11, and 0x34, 0x12 there
                    // give 0x1234. After the 0x16 skip above, a 0x36 becomes 0x37 and selects
                    // bytes 46 and 47. Index 31 reaches bytes 62 and 63, still inside the block.
                    CommPassword = (UInt16)((GenBytes[(GenBytes[22] & 0x1F) * 2]) + (GenBytes[(GenBytes[22] & 0x1F) * 2 + 1]) * 256);
                }
                while (CommPassword == 0x8AA);  //解密密码 = 0x08AA
                // TxLength counts what is left of the 64-byte block and txsize is the offset into
                // GenBytes, so USB finishes in one pass and serial in two.
                while (TxLength > 0)
                {
                    if (bUseUSB)
                    {
                        TxLen = 64;
                        Array.Copy(GenBytes, txsize, TxData, 0, TxLen);
                        bStatus = WriteUSBPacket(hUSB, TxData, (uint)TxLen, ref ulWritten);
                        bStatus = bStatus && (ReadUSBPacket(hUSB, RxBuff, 64, ref ulRead, INFINITE, hBreak) == 0);
                        bStatus = bStatus && (RxBuff[0] == TxData[0]);
                    }
                    else
                    {
                        TxLen = 32;
                        Array.Copy(GenBytes, txsize, TxData, 0, TxLen);
                        try
                        {
                            hCOM.Write(TxData, 0, TxLen);
                            hCOM.Read(RxBuff, 0, 64);
                            if (RxBuff[0] == TxData[0]) bStatus = true;
                            else bStatus = false;
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message.ToString());
                            bStatus = false;
                        }
                    }
                    if (bStatus == false)
                        break;
                    TxLength -= (uint)TxLen;
                    txsize += (uint)TxLen;
                    System.Threading.Thread.Sleep(1);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("HCT_USB::SendCommPwdData: " + ex.ToString());
                return false;
            }
            return bStatus;
        }

        /// <summary>
        /// Builds a fixed 16-byte sequence of eight constant pairs, each pair XORed with the
        /// password's low then high byte. It sends the sequence once and succeeds only if the
        /// reply's first byte equals the first scrambled byte. It uses CommPassword as it stands,
        /// so SendCommPwdData must have set it first for the sequence to carry that password.
        /// </summary>
        public bool DcsmUnlock()
        {
            uint ulWritten = 0, ulRead = 0;
            IntPtr hBreak = IntPtr.Zero;
            byte[] DcsmSeq = new byte[16];
            byte[] PWD = new byte[2];

            PWD[0] = (byte)(CommPassword & 0x00FF);
            PWD[1] = (byte)((CommPassword >> 8) & 0x00FF);

            DcsmSeq[0] = (byte)(0x55 ^ PWD[0]);
            DcsmSeq[1] = (byte)(0x55 ^ PWD[1]);
            DcsmSeq[2] = (byte)(0xAA ^ PWD[0]);
            DcsmSeq[3] = (byte)(0xAA ^ PWD[1]);
            DcsmSeq[4] = (byte)(0xAA ^ PWD[0]);
            DcsmSeq[5] = (byte)(0xAA ^ PWD[1]);
            DcsmSeq[6] = (byte)(0xDD ^ PWD[0]);
            DcsmSeq[7] = (byte)(0xDD ^ PWD[1]);
            DcsmSeq[8] = (byte)(0xBB ^ PWD[0]);
            DcsmSeq[9] = (byte)(0xBB ^ PWD[1]);
            DcsmSeq[10] = (byte)(0x33 ^ PWD[0]);
            DcsmSeq[11] = (byte)(0x33 ^ PWD[1]);
            DcsmSeq[12] = (byte)(0x44 ^ PWD[0]);
            DcsmSeq[13] = (byte)(0x44 ^ PWD[1]);
            DcsmSeq[14] = (byte)(0x99 ^ PWD[0]);
            DcsmSeq[15] = (byte)(0x99 ^ PWD[1]);

            // The USB read has no timeout, and the serial read returns whatever has arrived, up to
            // 64 bytes.
            if (bUseUSB)
                return (WriteUSBPacket(hUSB, DcsmSeq, 16, ref ulWritten) &&
                    ReadUSBPacket(hUSB, RxBuff, 64, ref ulRead, INFINITE, hBreak) == 0
                    && (RxBuff[0] == DcsmSeq[0]));
            else
            {
                try
                {
                    hCOM.Write(DcsmSeq, 0, 16);
                    hCOM.Read(RxBuff, 0, 64);
                    if (RxBuff[0] == DcsmSeq[0])
                        return true;
                    else
                        return false;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message.ToString());
                    return false;
                }
            }
        }

        /// <summary>
        /// Sends the first Length bytes of TxBuff, scrambled with the password into a separate
        /// 64-byte chunk buffer so TxBuff keeps its plain bytes. Length 0 skips the loop and
        /// returns false, and a Length past 1024 makes Array.Copy throw, which is reported and
        /// returns false.
        /// </summary>
        public bool WriteData(UInt32 Length, bool bRead)
        {
            uint ulWritten = 0;
            bool bStatus = false;
            uint ulRead = 0;
            IntPtr hBreak = IntPtr.Zero;
            uint totalsize = Length, offset = 0;
            byte[] TxData = new byte[64];
            byte[] TxCommPass = new byte[2];

            TxCommPass[0] = (byte)(CommPassword & 0x00FF);
            TxCommPass[1] = (byte)((CommPassword >> 8) & 0x00FF);

            try
            {
                while (totalsize > 0)
                {
                    if (bUseUSB)
                    {
                        if (totalsize >= 64)
                            TxLen = 64;
                        else
                            TxLen = (short)totalsize;
                    }
                    else
                    {
                        if (totalsize >= 32)
                            TxLen = 32;
                        else
                            TxLen = (short)totalsize;
                    }

                    Array.Copy(TxBuff, offset, TxData, 0, TxLen);
                    for (int i = 0; i < TxLen; i++)
                    {
                        TxData[i] = (byte)(TxData[i] ^ TxCommPass[i % 2]);
                    }

                    if (bUseUSB)
                        bStatus = WriteUSBPacket(hUSB, TxData, (uint)TxLen, ref ulWritten);
                    else
                    {
                        try
                        {
                            // A serial write error returns at once, without the echo check or any
                            // further chunks.
                            hCOM.Write(TxData, 0, TxLen);
                            bStatus = true;
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message.ToString());
                            return false;
                        }
                    }

                    // With bRead set, each chunk waits for a reply whose first byte equals that
                    // chunk's first scrambled byte; without it, only the write result counts.
                    if (bRead)
                    {
                        if (bUseUSB)
                        {
                            bStatus = bStatus && (ReadUSBPacket(hUSB, RxBuff, 64, ref ulRead, INFINITE, hBreak) == 0);
                            bStatus = bStatus && (RxBuff[0] == TxData[0]);
                        }
                        else
                        {
                            try
                            {
                                ulRead = (uint)hCOM.Read(RxBuff, 0, 64);
                                if (RxBuff[0] == TxData[0]) bStatus = true;
                                else bStatus = false;
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show(ex.Message.ToString());
                                bStatus = false;
                            }
                        }
                    }

                    if (bStatus == false) break;
                    totalsize -= (uint)TxLen;
                    offset += (uint)TxLen;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("HCT_USB::WriteData: " + ex.ToString());
                return false;
            }
            return bStatus;
        }

        /// <summary>
        /// Returns the number of bytes placed in RxBuff (at most 64), or -1 on a driver error or
        /// exception. The USB read waits without limit.
        /// </summary>
        public int ReadData()
        {
            UInt32 rxcount = 0;
            try
            {
                if (bUseUSB)
                {
                    IntPtr hBreak = IntPtr.Zero;
                    uint result = ReadUSBPacket(hUSB, RxBuff, 64, ref rxcount, INFINITE, hBreak);
                    if (result != 0)
                        return -1;
                    else
                        return (int)rxcount;
                }
                else
                {
                    try
                    {
                        return hCOM.Read(RxBuff, 0, 64);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message.ToString());
                        return -1;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("HCT_USB::ReadData: " + ex.ToString());
                return (-1);
            }
        }

        /// <summary>
        /// Sends a 6-byte frame: station, 0x77, 0, the low byte of SetCmd, then the CRC. Success
        /// means reply byte 4 equals 0x77.
        /// </summary>
        public bool FlashCmd(int SetCmd)
        {
            UInt32 ulWritten = 0, ulRead = 0;
            IntPtr hBreak = IntPtr.Zero;

            TxLen = 0;
            TxBuff[TxLen++] = station;
            TxBuff[TxLen++] = (byte)0x77;
            TxBuff[TxLen++] = 0;
            TxBuff[TxLen++] = (byte)SetCmd;

            App_CRC(TxBuff, TxLen);
            TxLen += 2;

            try
            {
                if (bUseUSB)
                {
                    if (!WriteUSBPacket(hUSB, TxBuff, (uint)TxLen, ref ulWritten))
                        return false;
                    if (ReadUSBPacket(hUSB, RxBuff, 256, ref ulRead, INFINITE, hBreak) != 0)
                        return false;
                }
                else
                {
                    // Serial waits 5 ms, then takes whatever a single Read returns, up to 256
                    // bytes. The reply check below then inspects RxBuff at fixed positions.
                    hCOM.Write(TxBuff, 0, TxLen);
                    System.Threading.Thread.Sleep(5);
                    ulRead = (uint)hCOM.Read(RxBuff, 0, 256);
                }

                if (RxBuff[4] == 0x77)
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Send Flash Cmd Error : " + ex.Message.ToString());
                return (false);
            }
        }

        /// <summary>
        /// Sends an 8-byte request laid out like a Modbus RTU read: station, 0x03, address and
        /// register count both high byte first, then the CRC. USB replies get a 300 ms timeout.
        /// </summary>
        public bool Read_N(int Grp, int Idx, UInt16 Data_no, Int16[] pVal)
        {
            int i;

            UInt32 ulWritten = 0, ulRead = 0;
            IntPtr hBreast = IntPtr.Zero;

            UInt16 Addr = GetAdr(Grp, Idx);

            TxLen = 0;
            TxBuff[TxLen++] = station;
            TxBuff[TxLen++] = (byte)0x03;
            TxBuff[TxLen++] = (byte)(Addr >> 8);
            TxBuff[TxLen++] = (byte)Addr;
            TxBuff[TxLen++] = (byte)(Data_no >> 8);
            TxBuff[TxLen++] = (byte)Data_no;

            App_CRC(TxBuff, TxLen);
            TxLen += 2;

            try
            {
                if (bUseUSB)
                {
                    if (!WriteUSBPacket(hUSB, TxBuff, (uint)TxLen, ref ulWritten))
                        return false;
                    if (ReadUSBPacket(hUSB, RxBuff, 256, ref ulRead, 300, hBreast) != 0)
                        return false;
                }
                else
                {
                    hCOM.Write(TxBuff, 0, TxLen);
                    System.Threading.Thread.Sleep(5);
                    ulRead = (uint)hCOM.Read(RxBuff, 0, 256);
                }

                // Values are decoded high byte first, starting at reply byte 7. Example: bytes
                // 0x01, 0x2C there give 300. pVal is filled before the function-code check, so it
                // changes even when the call returns false. A pVal shorter than Data_no throws and
                // is reported as an error.
                for (i = 0; i < Data_no; i++)
                    pVal[i] = (Int16)(RxBuff[8 + i * 2] + (RxBuff[7 + i * 2] << 8));

                if (RxBuff[5] == 0x03)
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Comm Read Address " + Addr.ToString() + " Error," + ex.Message.ToString());
                return (false);
            }
        }
        /// <summary>
        /// Builds station, 0x10, address, register count, a byte count, the values high byte first,
        /// and the CRC. Example: Data_no 2 gives byte count 4 and a 13-byte frame. The byte count
        /// is Data_no &lt;&lt; 1 cut to one byte, so it only fits up to 127 registers.
        /// </summary>
        public bool Write_N(int Grp, int Idx, UInt16 Data_no, Int16[] pVal)
        {
            int i;
            UInt32 ulWritten = 0, ulRead = 0;
            IntPtr hBreast = IntPtr.Zero;
            UInt16 Addr;

            Addr = GetAdr(Grp, Idx);
            TxLen = 0;
            TxBuff[TxLen++] = station;
            TxBuff[TxLen++] = (byte)0x10;
            TxBuff[TxLen++] = (byte)(Addr >> 8);
            TxBuff[TxLen++] = (byte)Addr;
            TxBuff[TxLen++] = (byte)(Data_no >> 8);
            TxBuff[TxLen++] = (byte)Data_no;
            TxBuff[TxLen++] = (byte)(Data_no << 1);
            for (i = 0; i < Data_no; i++)
            {
                TxBuff[TxLen++] = (byte)(pVal[i] >> 8);
                TxBuff[TxLen++] = (byte)pVal[i];
            }

            App_CRC(TxBuff, TxLen);
            TxLen += 2;

            try
            {
                if (bUseUSB)
                {
                    if (!WriteUSBPacket(hUSB, TxBuff, (uint)TxLen, ref ulWritten))
                        return false;
                    if (ReadUSBPacket(hUSB, RxBuff, 256, ref ulRead, 300, hBreast) != 0)
                        return false;
                }
                else
                {
                    hCOM.Write(TxBuff, 0, TxLen);
                    System.Threading.Thread.Sleep(5);
                    ulRead = (uint)hCOM.Read(RxBuff, 0, 256);
                }

                // pVal is overwritten with reply bytes from position 6 onward, so after the call
                // it no longer holds the values that were sent.
                for (i = 0; i < Data_no; i++)
                    pVal[i] = (Int16)(RxBuff[7 + i * 2] + (RxBuff[6 + i * 2] << 8));

                if (RxBuff[5] == 0x10)
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Comm Write Address " + Addr.ToString() + " Error" + ex.Message.ToString());
                return (false);
            }
        }

        /// <summary>
        /// Clearing RxBuff first means a missing or short reply leaves zeros, so the check on byte
        /// 5 cannot match a previous call's reply. The request is a fixed 6-byte body plus CRC.
        /// Only pVal[0] is written, from reply bytes 11 (high) and 12 (low).
        /// </summary>
        public bool ReadDevID(Int16[] pVal)
        {
            UInt32 ulWritten = 0, ulRead = 0;
            IntPtr hBreast = IntPtr.Zero;

            Array.Clear(RxBuff, 0, RxBuff.Length);
            TxLen = 0;
            TxBuff[TxLen++] = station;
            TxBuff[TxLen++] = 0x67;
            TxBuff[TxLen++] = 0x00;
            TxBuff[TxLen++] = 0x12;
            TxBuff[TxLen++] = 0x00;
            TxBuff[TxLen++] = 0x03;

            App_CRC(TxBuff, TxLen);
            TxLen += 2;

            try
            {
                if (bUseUSB)
                {
                    if (!WriteUSBPacket(hUSB, TxBuff, (uint)TxLen, ref ulWritten))
                        return false;
                    if (ReadUSBPacket(hUSB, RxBuff, 256, ref ulRead, 300, hBreast) != 0)
                        return false;
                }
                else
                {
                    hCOM.Write(TxBuff, 0, TxLen);
                    System.Threading.Thread.Sleep(5);
                    ulRead = (uint)hCOM.Read(RxBuff, 0, 256);
                }

                pVal[0] = (Int16)(RxBuff[12] + (RxBuff[11] << 8));

                if (RxBuff[5] == 0x67)
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("HCT_USB::ReadDevID: " + ex.Message.ToString());
                return (false);
            }
        }

        public bool DownLoad_RTU(UInt16 area, int ofst, Int16 nNo, Int16[] pVal, int AreaOfs)
        {
            return true;
        }

        public bool Write_C_ASCII(UInt16 addr, UInt16 pVal)
        {
            return true;
        }
    }
}
