/*
 * Writes a binary file into target memory from address 0 through the JLinkARM native library, one
 * 32-bit word at a time, then reads it back to compare. Main passes the single path argument to
 * BinFileLoad, which calls JlinkConnecting to open the probe, connect, halt the core and set the
 * shared DeviceIs_Connect flag. The file is packed into words, and three passes follow, all going
 * through Jlink_MemCtl32: zero-writing a range a little longer than the image, writing the image,
 * and reading it back. Jlink_MemCtl32 refuses every access while DeviceIs_Connect is false, so a
 * failed connection surfaces at the first write and ends in BinFileLoadFailed.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace ConsoleApplication1
{
    class Program
    {
        /// <summary>
        /// Shared connection state: set only by JlinkConnecting after the check read, cleared
        /// wherever the library is closed, and read by Jlink_MemCtl32 and by JlinkConnecting's
        /// early return.
        /// </summary>
        public static bool DeviceIs_Connect = false;

        /// <summary>
        /// Every import loads the same library from the relative path ./bin/JLinkARM.dll; this
        /// first group uses the Winapi calling convention.
        /// </summary>
        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void JLINKARM_Open();

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void JLINKARM_Close();

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool JLINKARM_IsOpen();

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern ushort JLINKARM_GetSpeed();

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void JLINKARM_SetSpeed(uint speed);

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void JLINKARM_SetMaxSpeed();

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool JLINKARM_Halt();

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool JLINKARM_IsHalted();

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void JLINKARM_Go();

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool JLINKARM_IsConnected();
        /// <summary>
        /// Called by JlinkConnecting with the argument 1 just after the connect call; the returned
        /// value is not checked.
        /// </summary>
        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern uint JLINK_TIF_Select(uint tif);

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool JLINK_Connect();
        
        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool JLINKARM_Connect();

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern uint JLINKARM_GetSN();

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern uint JLINKARM_GetId();

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern uint JLINKARM_GetDLLVersion();

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern uint JLINKARM_GetHardwareVersion();

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern uint JLINKARM_ReadDCC(uint buff, uint len, int timeout);

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern uint JLINKARM_WriteDCC(uint buff, uint len, int timeout);

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern uint JLINKARM_ReadDCCFast(uint buff, uint len, int timeout);

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern uint JLINKARM_WriteDCCFast(uint buff, uint len, int timeout);

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern uint JLINKARM_WaitDCCRead(int timeout);

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern uint JLINKARM_ExecCommand(byte com, uint a, uint b);

        /// <summary>
        /// The single-word write and the memory-read imports are declared with the Cdecl calling
        /// convention, unlike the control functions above.
        /// </summary>
        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void JLINKARM_WriteU8(uint addr, byte dat);

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void JLINKARM_WriteU16(uint addr, ushort dat);

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void JLINKARM_WriteU32(uint addr, uint dat);

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern uint JLINKARM_ReadMemU8(uint addr, uint leng, ref byte buf, ref byte status);

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern uint JLINKARM_ReadMemU16(uint addr, uint leng, ref ushort buf, ref byte status);

        /// <summary>
        /// Jlink_MemCtl32 and Jlink_CheckConnect pass a single uint by ref with leng 1, so the
        /// library fills exactly that one variable.
        /// </summary>
        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern uint JLINKARM_ReadMemU32(uint addr, uint leng, ref uint buf, ref byte status);
        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void JLINKARM_ReadMem(uint addr, uint leng, ref byte buf);

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void JLINKARM_ReadMemHW(uint addr, uint leng, ref byte buf);

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void JLINK_ReadMemU8(uint addr, uint leng, ref byte buf, ref byte status);

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern uint JLINK_GetMemZones(uint a, uint b);

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void JLINKARM_Reset();

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool JLINKARM_Step();

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool JLINKARM_ClrError();

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern uint JLINKARM_GetVoltage();
        
        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void JLINKARM_SetBP(uint index, uint addr) ;


        /// <summary>
        /// These private imports fill a caller-supplied byte array marshalled as an unmanaged
        /// array, so the array must already be large enough for what the library writes.
        /// </summary>
        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern void JLINKARM_GetFeatureString([Out, MarshalAs(UnmanagedType.LPArray)]byte[] oBuffer);

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern void JLINKARM_GetOEMString([Out, MarshalAs(UnmanagedType.LPArray)]byte[] oBuffer);

        [DllImport("./bin/JLinkARM.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern StringBuilder JLINKARM_GetCompileDateTime();


        /// <summary>
        /// Blocks the calling thread for ms milliseconds.
        /// </summary>
        public static void JLINKARM_Sleep(int ms)
        {
            System.Threading.Thread.Sleep(ms);
        }

        /// <summary>
        /// Exactly one argument starts a load; zero arguments print a prompt, and two or more fall
        /// through both checks and do nothing.
        /// </summary>
        private static void Main(string[] args)
        {

            if (args.Length == 0)
            {
                Console.WriteLine("Please Input File Path!");
            }
            if (args.Length == 1)
            {
                string binFilePath = args[0];
                Console.WriteLine("Input File Path:" + args[0]);
                BinFileLoad(binFilePath);
            }


        }
        /// <summary>
        /// Performs one 32-bit access: with read true it fills data from addr, otherwise it writes
        /// data to addr. It returns false only when DeviceIs_Connect is false; the status byte from
        /// the read is not inspected, so a failed transfer still returns true. After each access
        /// the core is halted again if it is found running.
        /// </summary>
        private static bool Jlink_MemCtl32(bool read, uint addr, ref uint data, uint len)
        {
            byte status = 0;

            if (DeviceIs_Connect)
            {
                if (read == true)
                {
                    JLINKARM_ReadMemU32(addr, len, ref data, ref status);
                    if (!JLINKARM_IsHalted())
                    {
                        JLINKARM_Halt();
                    }
                }
                else
                {
                    // data is passed by ref for both directions, which lets BinFileLoad hand in
                    // wBuf[i] directly when writing.
                    JLINKARM_WriteU32(addr, data);
                    if (!JLINKARM_IsHalted())
                    {
                        JLINKARM_Halt();
                    }
                }
            }
            else
            {
                Console.WriteLine("Please connect Jlink ！", "Error");
                return false;
            }

            return true;
        }
        /// <summary>
        /// Prints the failure line and, if the library is open, closes it and clears
        /// DeviceIs_Connect, so the next JlinkConnecting call does a full reconnect.
        /// </summary>
        private static void BinFileLoadFailed()
        {

            Console.WriteLine("plan:Fail !");
            if (JLINKARM_IsOpen())
            {
                JLINKARM_Close();
                DeviceIs_Connect = false;

            }
        }
        /// <summary>
        /// Reads the word at address 0 and halts the core if needed, then returns true regardless
        /// of the read's status, so JlinkConnecting's else branch is not reached through this
        /// method.
        /// </summary>
        private static bool Jlink_CheckConnect()
        {
            uint temp = 0;
            byte status = 0;

            JLINKARM_ReadMemU32(0x00000000,  1, ref temp, ref status);
            if (!JLINKARM_IsHalted())
            {
                JLINKARM_Halt();
            }

            return true;
        }
        /// <summary>
        /// Returns at once only when the library reports a connection and DeviceIs_Connect is
        /// already true. Otherwise it opens the library if needed, connects, calls the interface
        /// selection and maximum speed setup, halts the core and sets the flag. If opening fails it
        /// prints a message and returns with the flag still false, so BinFileLoad carries on and
        /// fails at its first Jlink_MemCtl32 call.
        /// </summary>
        private static void JlinkConnecting()
        {
            if (JLINKARM_IsConnected() && (DeviceIs_Connect == true))
            {
                return;
            }
            if (!JLINKARM_IsOpen())
            {
                JLINKARM_Open();
            }
            if (JLINKARM_IsOpen())
            {
                JLINK_Connect();
            }
            else
            {
                Console.WriteLine("Unable to open Jlink ！ ", "Error");
                return;
            }
            JLINK_TIF_Select(1);
            JLINKARM_SetMaxSpeed();
            if (!JLINKARM_IsHalted())
            {
                JLINKARM_Halt();
            }
            if (Jlink_CheckConnect())
            {
                DeviceIs_Connect = true;

            }
            else
                Console.WriteLine("Abnormal jlink read ！\r\n Please check the Contex-M3", "Error");

        }

        /// <summary>
        /// Reads the whole file into memory, then runs the zero-write, program and verify passes
        /// over consecutive words starting at staddr. Any failed access or mismatch closes the
        /// stream and calls BinFileLoadFailed; success closes both the stream and the library.
        /// </summary>
        public static void BinFileLoad(string binFilePath)
        {
            JlinkConnecting();
            uint staddr = 0;
            FileStream fs = new FileStream(binFilePath, FileMode.Open, FileAccess.Read);
            byte[] tempFileBuff = new byte[fs.Length];
            fs.Read(tempFileBuff, 0, (int)fs.Length);
            uint addr = staddr;
            int len = 0;
            // Rounds the word count up so trailing bytes get a word of their own: a 5-byte file
            // gives 5 / 4 + 1 = 2 words.
            if (tempFileBuff.Length % 4 != 0)
                len = tempFileBuff.Length / 4 + 1;
            else
                len = tempFileBuff.Length / 4;
            uint[] wBuf = new uint[len];
            // Packs bytes little-endian: byte i lands in word i / 4 at bit (i % 4) * 8. Bytes 01
            // 02 03 04 05 become 0x04030201 and 0x00000005, with the unused high bytes of the last
            // word left at zero from the array's initial value.
            for (int i = 0; i < tempFileBuff.Length; i++)
            {
                uint temp = tempFileBuff[i];
                int k = (i % 4) * 8;
                temp <<= k;
                wBuf[i / 4] |= temp;
            }
            bool result = false;
            uint data = 0;
            Console.WriteLine("plan: Erase");
            addr = staddr;

            // Writes the zero in data to wBuf.Length + 10 consecutive words, so ten words past the
            // image end are also overwritten. For an empty file this pass still writes ten words,
            // while the next two passes run no iterations.
            for (int i = 0; i < wBuf.Length + 10; i++)
            {
                result = Jlink_MemCtl32(false, addr, ref data, 1);
                if (!result)
                {
                    fs.Close();
                    BinFileLoadFailed();
                    return;
                }
                addr = addr + 4;

                // Progress prints every 100 words and at the last image word; with 201 words it
                // prints at i = 0, 100 and 200, the last as 200 * 100 / 200 = 100%.
                if (i % 100 == 0 || (i == (wBuf.Length) - 1))
                {
                    Console.WriteLine(((wBuf.Length) - 1) + ":" + i * 100 / ((wBuf.Length ) - 1) + "% :" + i);
                }
            }


            Console.WriteLine("plan: Program");

            // addr is reset to staddr so this pass writes the same range the zero-write pass
            // started at.
            addr = staddr;
            for (int i = 0; i < wBuf.Length; i++)
            {
                result = Jlink_MemCtl32(false, addr, ref wBuf[i], 1);
                if (!result)
                {
                    fs.Close();
                    BinFileLoadFailed();
                    return;
                }
                addr = addr + 4;
                if (i % 100 == 0 || (i == (wBuf.Length - 1)))
                {
                    Console.WriteLine((wBuf.Length - 1) + ":" + i * 100 / ((wBuf.Length - 1)) + "% :" + i);
                }

            }

            Console.WriteLine("plan: Verify");
            // data is reused as the read-back target for each word, overwritten by every
            // Jlink_MemCtl32 call before the comparison below.
            data = 0;
            addr = staddr;
            for (int i = 0; i < wBuf.Length; i++)
            {

                result = Jlink_MemCtl32(true, addr, ref data, 1);
                if (!result)
                {

                    fs.Close();
                    BinFileLoadFailed();
                    return;
                }
                addr = addr + 4;
                if (i % 100 == 0 || (i == (wBuf.Length - 1)))
                {
                    Console.WriteLine((wBuf.Length - 1) + ":" + i * 100 / ((wBuf.Length - 1)) + "% :" + i);
                }
                // Stops at the first word that differs, printing the expected and read-back values
                // in hexadecimal.
                if (wBuf[i] != data)
                {
                    Console.WriteLine("Verify ：:" + Convert.ToString(wBuf[i], 16) + " :" + Convert.ToString(data, 16) + i + " !", "Error");
                    fs.Close();
                    BinFileLoadFailed();
                    return;

                }
            }
            Console.WriteLine("plan: Completed");
            fs.Close();
            // Closing here and clearing DeviceIs_Connect makes a later BinFileLoad call go through
            // the full open and connect sequence again.
            if (JLINKARM_IsOpen())
            {
                JLINKARM_Close();
                DeviceIs_Connect = false;

            }
        }
    }
}
