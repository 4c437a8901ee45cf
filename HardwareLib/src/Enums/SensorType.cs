namespace HardwareLib.Enums
{
    /// <summary>
    /// The numbers 0 to 13 are set explicitly; every member has an entry in each SensorConstants
    /// dictionary, and a new member needs one there too, or lookups throw KeyNotFoundException.
    /// </summary>
    public enum SensorType
    {
        // Основные измерительные датчики
        TempSensor = 0,                    // Температура
        AbsolutePressureSensor = 1,       // Давление (маркировка P абс.)
        TeslameterSensor = 2,             // НАПРЯЖЕННОСТЬ МАГНИТНОГО ПОЛЯ
        VoltmeterSensor = 3,              // НАПРЯЖЕНИЕ
        AmpermetrSensor = 4,              // ТОК
        
        // Датчики ускорения (акселерометр)
        AccelerometerXSensor = 5,         // ДАТЧИК УСКОРЕНИЯ. ОСЬ х
        AccelerometerYSensor = 6,         // ДАТЧИК УСКОРЕНИЯ. ОСЬ Y
        AccelerometerZSensor = 7,         // ДАТЧИК УСКОРЕНИЯ. ОСЬ Z
        
        // Дополнительные сенсоры
        ElectricalConductivitySensor = 8, // Датчик электропроводимости
        HumiditySensor = 9,               // Датчик влажности
        LightSensor = 10,                 // Датчик освещенности
        TempOutsideSensor = 11,           // Датчик окружающей температуры
        ColorimeterSensor = 12,           // КОЛОРИМЕТР
        PhSensor = 13,                    // Датчик pH
    }
}
