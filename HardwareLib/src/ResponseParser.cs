/*
 * Decodes reply and record buffers from the lab devices into settings, lab type and measurement
 * objects. The parsers read fixed offsets, mostly with BitConverter, which uses the machine's byte
 * order. None checks the buffer length first, so a short buffer makes the read throw. The two
 * factory-settings parsers read the same 19 floats in the same order, one from a bare payload and
 * one from a full reply with an 8-byte header. ParseRawValues and ParseArchiveData share one
 * record layout; in the latter it starts two bytes later and repeats every 64 bytes.
 */
using HardwareLib.Dto;
using HardwareLib.Enums;

namespace HardwareLib;

public static class ResponseParser {
    /// <summary>
    /// Bit i of the result is bit i of the byte, least significant first. Example: 0x0A gives true
    /// at indexes 1 and 3, which ParseRawValues reads as LightOk and PressureOk.
    /// </summary>
    private static bool[] ByteToBits(byte bt) {
        var bits = new bool[8];
        for (var i = 0; i < 8; i++) {
            bits[i] = (bt & (1 << i)) != 0;
        }

        return bits;

    }
    
    public static LabType ParseLabType(byte[] buffer) {
        // Reads the same byte 10 as CommandTranslator.GetLabType, but without its length check.
        return (LabType)buffer[10];
    }
    
    public static FactorySettings ParseFactorySettings(byte[] buffer) {
        // Needs 76 bytes: 19 floats of 4 bytes at offsets 0 to 72, matching the buffer
        // GetFactorySettings assembles.
        return new FactorySettings {
            k_Channel0 = BitConverter.ToSingle(buffer, 0),
            delta_Channel0 = BitConverter.ToSingle(buffer, 4),
            k_Channel1 = BitConverter.ToSingle(buffer, 8),
            delta_Channel1 = BitConverter.ToSingle(buffer, 12),
            k1_Channel2 = BitConverter.ToSingle(buffer, 16),
            delta1_Channel2 = BitConverter.ToSingle(buffer, 20),
            k2_Channel2 = BitConverter.ToSingle(buffer, 24),
            delta2_Channel2 = BitConverter.ToSingle(buffer, 28),
            pointT_Channel2 = BitConverter.ToSingle(buffer, 32),
            k1_Channel3 = BitConverter.ToSingle(buffer, 36),
            delta1_Channel3 = BitConverter.ToSingle(buffer, 40),
            delta_LightSensor = BitConverter.ToSingle(buffer, 44),
            delta_HumiditySensor = BitConverter.ToSingle(buffer, 48),
            delta_ToutSensor = BitConverter.ToSingle(buffer, 52),
            delta_AbsolutePressureSensor = BitConverter.ToSingle(buffer, 56),
            k2_Channel3 = BitConverter.ToSingle(buffer, 60),
            delta2_Channel3 = BitConverter.ToSingle(buffer, 64),
            k3_Channel3 = BitConverter.ToSingle(buffer, 68),
            delta3_Channel3 = BitConverter.ToSingle(buffer, 72)
        };
    }
    
    public static FactorySettings ParseFactorySettingsBluetooth(byte[] buffer) {
        // Reads the same fields in the same order as ParseFactorySettings, each 8 bytes later. It
        // therefore takes a reply with its 8-byte header still attached and needs 84 bytes.
        return new FactorySettings {
            k_Channel0 = BitConverter.ToSingle(buffer, 8),
            delta_Channel0 = BitConverter.ToSingle(buffer, 12),
            k_Channel1 = BitConverter.ToSingle(buffer, 16),
            delta_Channel1 = BitConverter.ToSingle(buffer, 20),
            k1_Channel2 = BitConverter.ToSingle(buffer, 24),
            delta1_Channel2 = BitConverter.ToSingle(buffer, 28),
            k2_Channel2 = BitConverter.ToSingle(buffer, 32),
            delta2_Channel2 = BitConverter.ToSingle(buffer, 36),
            pointT_Channel2 = BitConverter.ToSingle(buffer, 40),
            k1_Channel3 = BitConverter.ToSingle(buffer, 44),
            delta1_Channel3 = BitConverter.ToSingle(buffer, 48),
            delta_LightSensor = BitConverter.ToSingle(buffer, 52),
            delta_HumiditySensor = BitConverter.ToSingle(buffer, 56),
            delta_ToutSensor = BitConverter.ToSingle(buffer, 60),
            delta_AbsolutePressureSensor = BitConverter.ToSingle(buffer, 64),
            k2_Channel3 = BitConverter.ToSingle(buffer, 68),
            delta2_Channel3 = BitConverter.ToSingle(buffer, 72),
            k3_Channel3 = BitConverter.ToSingle(buffer, 76),
            delta3_Channel3 = BitConverter.ToSingle(buffer, 80)
        };
    }
    
    public static UserSettings ParseUserSettings(LabType labType, byte[] buffer) {
        var userSettings = new UserSettings();
        // Offsets depend on the lab type and overlap between types, so the same bytes mean pH in a
        // Chem or Bio lab and temperature in a Phys lab. Any other lab type returns a UserSettings
        // with nothing set.
        switch (labType) {
            case LabType.Phys:
                // Phys keeps each sensor's k and delta in 12-byte slots at 0, 12, 24 and 36,
                // leaving bytes 8 to 11, 20 to 23 and so on unread; the pressure delta at 48 has
                // no k.
                userSettings.k_TempSensor = BitConverter.ToSingle(buffer, 0);
                userSettings.delta_TempSensor = BitConverter.ToSingle(buffer, 4);
                userSettings.k_TeslametrSensor = BitConverter.ToSingle(buffer, 12);
                userSettings.delta_TeslametrSensor = BitConverter.ToSingle(buffer, 16);
                userSettings.k_VoltmeterSensor = BitConverter.ToSingle(buffer, 24);
                userSettings.delta_VoltmeterSensor = BitConverter.ToSingle(buffer, 28);
                userSettings.k_AmpermetrSensor = BitConverter.ToSingle(buffer, 36);
                userSettings.delta_AmpermetrSensor = BitConverter.ToSingle(buffer, 40);
                userSettings.delta_AbsolutePressureSensor = BitConverter.ToSingle(buffer, 48);
                break;
            case LabType.Chem:
                userSettings.k_pHSensor = BitConverter.ToSingle(buffer, 0);
                userSettings.delta_pHSensor = BitConverter.ToSingle(buffer, 4);
                userSettings.k_TempSensor = BitConverter.ToSingle(buffer, 12);
                userSettings.delta_TempSensor = BitConverter.ToSingle(buffer, 16);
                // The three conductivity pairs are packed back to back from offset 24, unlike the
                // 12-byte slots before them.
                userSettings.k1_ConductivitySensor = BitConverter.ToSingle(buffer, 24);
                userSettings.delta1_ConductivitySensor = BitConverter.ToSingle(buffer, 28);
                userSettings.k2_ConductivitySensor = BitConverter.ToSingle(buffer, 32);
                userSettings.delta2_ConductivitySensor = BitConverter.ToSingle(buffer, 36);
                userSettings.k3_ConductivitySensor = BitConverter.ToSingle(buffer, 40);
                userSettings.delta3_ConductivitySensor = BitConverter.ToSingle(buffer, 44);
                break;
            case LabType.Bio:
                userSettings.k_pHSensor = BitConverter.ToSingle(buffer, 0);
                userSettings.delta_pHSensor = BitConverter.ToSingle(buffer, 4);
                userSettings.k_TempSensor = BitConverter.ToSingle(buffer, 12);
                userSettings.delta_TempSensor = BitConverter.ToSingle(buffer, 16);
                // Bio has only deltas from offset 24, one float each.
                userSettings.delta_TempOutsideSensor = BitConverter.ToSingle(buffer, 24);
                userSettings.delta_HumiditySensor = BitConverter.ToSingle(buffer, 28);
                userSettings.delta_LightSensor = BitConverter.ToSingle(buffer, 32);
                break;
        }
        return userSettings;
    }
    
    public static RawValues ParseRawValues(byte[] buffer) {
        // Byte 4 holds one presence flag per module in its low four bits.
        var modules = ByteToBits(buffer[4]);
        // Layout: byte 5 is the conductometer mode, and a signed 16-bit temperature in hundredths
        // sits at 12. Four channel floats follow at 16 to 28, three signed 16-bit accelerometer
        // axes at 32 to 36, and the accelerometer mode at 38. After that come the light float at
        // 40, an unsigned 16-bit humidity in hundredths at 44 and the pressure float at 48, so 52
        // bytes are needed. Example: a raw temperature of 2537 gives 25.37 and a raw humidity of
        // 4520 gives 45.2.
        return new RawValues {
            PressureOk   = modules[3],
            HumidityOk   = modules[2],
            LightOk      = modules[1],
            AccelerometerOk     = modules[0],

            ConductometerMode = (ConductometerMode)buffer[5],
            TempADC = BitConverter.ToInt16(buffer,12) * 0.01f,
            Channel0 = BitConverter.ToSingle(buffer, 16),
            Channel1 = BitConverter.ToSingle(buffer, 20),
            Channel2 = BitConverter.ToSingle(buffer, 24),
            Channel3 = BitConverter.ToSingle(buffer, 28),

            AccelerometerX = BitConverter.ToInt16(buffer, 32),
            AccelerometerY = BitConverter.ToInt16(buffer, 34),
            AccelerometerZ = BitConverter.ToInt16(buffer, 36),
            AccelerometerMode = (AccelerometerMode)buffer[38],

            Light = BitConverter.ToSingle(buffer, 40),
            Humidity = BitConverter.ToUInt16(buffer, 44) * 0.01f,
            Pressure = BitConverter.ToSingle(buffer, 48),
        };
    }
    
    public static ArchiveSettings ParseArchiveSettings(byte[] buffer) {
        var archiveSettings = new ArchiveSettings() ;
        // Bytes 4 to 7 hold the interval in milliseconds.
        var interval = BitConverter.ToUInt32(buffer, 4);
        // An interval not found in LoggingInterval.Intervals falls back to its first entry.
        archiveSettings.LoggingInterval = LoggingInterval.Intervals.FirstOrDefault(i => i.IntervalMiliseconds == interval, LoggingInterval.Intervals[0]);
        // A count of 0 is reported as 1.
        archiveSettings.RecordsCount = buffer[8] == 0 ? (byte)1 : buffer[8];
        archiveSettings.ArchiveStatus = (ArchiveStatus)buffer[9];
        // The start time is read only when the status is not Empty. Bytes 11 to 16 give the year
        // since 2000, month, day, hour, minute and second. Out-of-range fields make the DateTime
        // constructor throw ArgumentOutOfRangeException.
        if (archiveSettings.ArchiveStatus != ArchiveStatus.Empty ) {
            var year = 2000 + buffer[11];
            var month = buffer[12];
            var day = buffer[13];
            var hour = buffer[14];
            var minutes = buffer[15];
            var seconds = buffer[16];
            archiveSettings.StartRecordDate = new DateTime(year, month, day, hour, minutes, seconds);
        }
        else {
            // An empty archive has no start time, so the current local time is used instead.
            archiveSettings.StartRecordDate = DateTime.Now;
        }
        
        return archiveSettings;
    }

    public static uint Answer_proto_msgType_bootloader_get_FW_Cfg(byte[] buffer) {
        // Reads an unsigned 32-bit value from bytes 4 to 7 of the reply.
        return BitConverter.ToUInt32(buffer,4);
    }

    /// <summary>
    /// Reads one record. Records are 64 bytes starting at buffer offset 6, so each field sits 2
    /// bytes later than in ParseRawValues. For example, with recordIndex = 2 the module flags are at
    /// byte 134 and Pressure at byte 178. The buffer must reach 6 + (recordIndex + 1) × 64 bytes.
    /// </summary>
    public static RawValues ParseArchiveData(byte[] buffer, int recordIndex) {
        // Each flag calls ByteToBits on the same byte, and TempADC and Humidity are scaled by 0.01
        // as in ParseRawValues.
        return new RawValues {
            PressureOk  = ByteToBits(buffer[6 + recordIndex * 64])[3],
            HumidityOk  = ByteToBits(buffer[6 + recordIndex * 64])[2],
            LightOk     = ByteToBits(buffer[6 + recordIndex * 64])[1],
            AccelerometerOk  = ByteToBits(buffer[6 + recordIndex * 64])[0],

            ConductometerMode = (ConductometerMode) buffer[7 + recordIndex * 64],
            TempADC = BitConverter.ToInt16(buffer, 14 + recordIndex * 64) * 0.01f,
            Channel0 = BitConverter.ToSingle(buffer, 18 + recordIndex * 64),
            Channel1 = BitConverter.ToSingle(buffer, 22 + recordIndex * 64),
            Channel2 = BitConverter.ToSingle(buffer, 26 + recordIndex * 64),
            Channel3 = BitConverter.ToSingle(buffer, 30 + recordIndex * 64),

            AccelerometerX = BitConverter.ToInt16(buffer, 34 + recordIndex * 64),
            AccelerometerY = BitConverter.ToInt16(buffer, 36 + recordIndex * 64),
            AccelerometerZ = BitConverter.ToInt16(buffer, 38 + recordIndex * 64),
            AccelerometerMode = (AccelerometerMode) buffer[40 + recordIndex * 64],

            Light = BitConverter.ToSingle(buffer, 42 + recordIndex * 64),
            Humidity = BitConverter.ToUInt16(buffer, 46 + recordIndex * 64) * 0.01f,
            Pressure = BitConverter.ToSingle(buffer, 50 + recordIndex * 64),
        };
    }
}
