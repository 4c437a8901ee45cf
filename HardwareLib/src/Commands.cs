using HardwareLib.Dto;
using HardwareLib.Enums;

namespace HardwareLib
{
    /// <summary>
    /// Request frames: start byte 0xAA, total length low byte first, message type, arguments, then
    /// the CRC-16/MODBUS of the whole frame (taken while its two bytes are still zero), low first.
    /// Replies echo the message type at byte 3, or carry 0xFF there when the unit refuses.
    /// </summary>
    internal static class Commands
    {
        private const byte startByte = 0xAA;

        private const byte proto_msgType_getInfo = 0x01;
        private const byte data_exchange = 0x11;
        private const byte archive_Control = 0x20;
        private const byte getArchive = 0x21;
        private const byte set_UserData = 0x40;
        private const byte get_UserData = 0x41;

        private const byte dataExchangeRead = 0x00;
        private const byte dataExchangeWriteScales = 0x01;
        private const byte archiveControlInfo = 0x00;
        private const byte archiveControlStart = 0x01;

        private const int MaxUserDataPartSize = 10;

        /// <summary>
        /// User data slots are 12 bytes: k at +0, delta at +4, step at +8. Offset-only sensors
        /// keep a lone delta, and Chem's conductivity keeps three k and delta pairs from 24.
        /// </summary>
        private static readonly Dictionary<(LabType, SensorType), int> UserDataOffsets = new()
        {
            { (LabType.Phys, SensorType.TempSensor), 0 },
            { (LabType.Phys, SensorType.TeslameterSensor), 12 },
            { (LabType.Phys, SensorType.VoltmeterSensor), 24 },
            { (LabType.Phys, SensorType.AmpermetrSensor), 36 },
            { (LabType.Phys, SensorType.AbsolutePressureSensor), 48 },
            { (LabType.Chem, SensorType.PhSensor), 0 },
            { (LabType.Chem, SensorType.TempSensor), 12 },
            { (LabType.Chem, SensorType.ElectricalConductivitySensor), 24 },
            { (LabType.Bio, SensorType.PhSensor), 0 },
            { (LabType.Bio, SensorType.TempSensor), 12 },
            { (LabType.Bio, SensorType.TempOutsideSensor), 24 },
            { (LabType.Bio, SensorType.HumiditySensor), 28 },
            { (LabType.Bio, SensorType.LightSensor), 32 },
        };

        private static readonly SensorType[] OffsetOnlySensors =
        {
            SensorType.AbsolutePressureSensor, SensorType.TempOutsideSensor, SensorType.HumiditySensor, SensorType.LightSensor
        };

        private static byte[] Frame(byte msgType, params byte[] args)
        {
            var cmd = new byte[args.Length + 6];
            cmd[0] = startByte;
            cmd[1] = BitConverter.GetBytes(cmd.Length)[0];
            cmd[2] = BitConverter.GetBytes(cmd.Length)[1];
            cmd[3] = msgType;
            args.CopyTo(cmd, 4);
            var crc = CalculateCrc16Modbus(cmd);
            cmd[^2] = crc[0];
            cmd[^1] = crc[1];
            return cmd;
        }

        public static byte[] Proto_msgType_getInfo() => Frame(proto_msgType_getInfo);

        /// <summary>
        /// length is the payload size plus 4; the reply carries the payload from byte 6.
        /// </summary>
        public static byte[] Proto_msgType_get_UserData(byte offset, byte length) => Frame(get_UserData, offset, length);

        public static IEnumerable<byte[]> SetUserDataPartial(LabType labType, SensorType sensorType, float k, float delta, byte step, int index)
        {
            if (!UserDataOffsets.TryGetValue((labType, sensorType), out var offset))
            {
                yield break;
            }

            byte[] data;
            if (OffsetOnlySensors.Contains(sensorType))
            {
                data = BitConverter.GetBytes(delta);
            }
            else if (sensorType == SensorType.ElectricalConductivitySensor)
            {
                // index is the conductometer range: K1, K10 and K100 own pairs 1 to 3, K0 none.
                if (index < 1 || index > 3)
                {
                    yield break;
                }
                offset += (index - 1) * 8;
                data = BitConverter.GetBytes(k).Concat(BitConverter.GetBytes(delta)).ToArray();
            }
            else
            {
                data = BitConverter.GetBytes(k).Concat(BitConverter.GetBytes(delta)).Append(step).ToArray();
            }

            for (var sent = 0; sent < data.Length; sent += MaxUserDataPartSize)
            {
                var part = data.Skip(sent).Take(MaxUserDataPartSize).ToArray();
                yield return Frame(set_UserData, new byte[] { (byte)(offset + sent), (byte)part.Length }.Concat(part).ToArray());
            }
        }

        public static byte[] DataExchange_Read() => Frame(data_exchange, dataExchangeRead);

        public static byte[] DataExchange_WriteScales(byte accelerometerMode, byte conductometerMode) =>
            Frame(data_exchange, dataExchangeWriteScales, accelerometerMode, conductometerMode);

        public static byte[] ArchiveControl_Info() => Frame(archive_Control, archiveControlInfo);

        /// <summary>
        /// Carries the interval in milliseconds, the record count and the start date (year from
        /// 2000), in the order the info reply reports them.
        /// </summary>
        public static byte[] ArchiveControl_Start(ArchiveSettings archiveSettings)
        {
            var date = archiveSettings.StartRecordDate;
            return Frame(archive_Control, new[] { archiveControlStart }
                .Concat(BitConverter.GetBytes(archiveSettings.LoggingInterval.IntervalMiliseconds))
                .Concat(new[] { archiveSettings.RecordsCount, (byte)(date.Year - 2000), (byte)date.Month, (byte)date.Day, (byte)date.Hour, (byte)date.Minute, (byte)date.Second })
                .ToArray());
        }

        /// <summary>
        /// USB form: count whole 64-byte records from record start; the reply carries them from
        /// byte 6.
        /// </summary>
        public static byte[] Archive_Get(byte start, byte count) => Frame(getArchive, start, count);

        /// <summary>
        /// Bluetooth form: size bytes of one record from offset; the reply carries them from byte 7.
        /// </summary>
        public static byte[] GetArchivePartial(byte recordIndex, byte offset, byte size) => Frame(getArchive, recordIndex, offset, size);

        /// <summary>
        /// CRC-16/MODBUS (polynomial 0xA001 reflected, initial 0xFFFF) over every byte given,
        /// returned low byte first.
        /// </summary>
        public static byte[] CalculateCrc16Modbus(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (var b in data)
            {
                crc ^= b;
                for (var i = 0; i < 8; i++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }

            return new[] { (byte)(crc & 0xFF), (byte)(crc >> 8) };
        }

        /// <summary>
        /// Keeps a reply only when it starts with the start byte, its bytes 1-2 give its own
        /// length and its last two bytes match the CRC taken with them zeroed.
        /// </summary>
        public static bool CheckAnswer(byte[] answer)
        {
            if (answer.Length < 5 || answer[0] != startByte || (answer[1] | answer[2] << 8) != answer.Length)
            {
                return false;
            }

            var copy = (byte[])answer.Clone();
            copy[^2] = 0;
            copy[^1] = 0;
            var crc = CalculateCrc16Modbus(copy);
            return crc[0] == answer[^2] && crc[1] == answer[^1];
        }
    }
}
