/*
 * Archive states Empty, Processing, Loading and Done, each with a Russian Display Name and
 * Description. Empty is 0, so an uninitialised ArchiveStatus reads as Empty.
 */
using System.ComponentModel.DataAnnotations;

namespace HardwareLib.Enums;

public enum ArchiveStatus
{
    [Display(Name = "Сеанс автономной работы не был начат", Description = "Архив неинициализирован, данные архива некорректны")]
    Empty,
    
    [Display(Name = "Запущен сеанс автономной работы", Description = "Идет процесс сохранения данных")]
    Processing,
    
    [Display(Name = "Идет сбор архива", Description = "Архив сохранен, идет загрузка архива из энергонезависимой памяти. Подождите")]
    Loading,
    
    [Display(Name = "Сеанс автономной работы завершен", Description = "Архив сохранен и может быть прочитан")]
    Done,
}
