/*
 * Builds request frames for a Bluetooth device link: a start byte, the frame's total length in two
 * bytes, a message type, a payload, then a two-byte Modbus CRC-16. Each method returns a new array
 * and keeps no state.
 */
using System;

namespace HardwareLib
{
    internal static class BleCommands
    {
        public const int FactoryConfigSize = 76;
        private const byte unsupportMsg = 0xFF;

        private const byte startByte = 0xAA;

        private const byte proto_msgType_getInfo_BT =           0x01;

        private const byte get_HW_Config_BT        =            0x32;
        private const byte data_exchange_BT        =            0x11;

        private const byte get_UserData            =            0x41;
        private const byte set_UserData            =            0x40;

        private const byte archive_Control              =       0x20;
        private const byte getArchive              =            0x21;

        private const byte proto_msgType_bootloader_get_FW_Cfg =0x83;

        #region Config

        public static byte[] Get_HW_Config_Part(int offset, int length)
    {
        // Ten bytes: four of header, two each for offset and length, and two of CRC.
        byte[] cmd = new byte[10];
        cmd[0] = startByte;
        cmd[1] = (BitConverter.GetBytes(cmd.Length))[0];
        cmd[2] = (BitConverter.GetBytes(cmd.Length))[1];
        cmd[3] = get_HW_Config_BT;
        // Only the two low bytes are kept, in host byte order; on a little-endian host offset
        // 0x0104 gives 0x04 then 0x01.
        cmd[4] = (BitConverter.GetBytes(offset))[0];
        cmd[5] = (BitConverter.GetBytes(offset))[1];
        cmd[6] = (BitConverter.GetBytes(length))[0];
        cmd[7] = (BitConverter.GetBytes(length))[1];
        // The CRC covers the whole buffer while its last two bytes are still zero.
        var crc = Commands.CalculateCrc16Modbus(cmd);
        cmd[8] = crc[0];
        cmd[9] = crc[1];
        return cmd;
    }

        public static byte[] DataExchange_BT_Read()
        {
            byte[] cmd = new byte[8];
            cmd[0] = startByte;
            cmd[1] = (BitConverter.GetBytes(cmd.Length))[0];
            cmd[2] = (BitConverter.GetBytes(cmd.Length))[1];
            cmd[3] = data_exchange_BT;
            cmd[4] = 0x00;
            cmd[5] = 46; //chars count
            var crc = Commands.CalculateCrc16Modbus(cmd);
            cmd[6] = crc[0];
            cmd[7] = crc[1];
            return cmd;
        }

        #endregion
    }
}
