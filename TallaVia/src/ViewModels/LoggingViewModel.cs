/*
 * Backs the offline logging page: it tracks the labs reported by the lab manager, lets the user
 * pick one, start recording on it, or read its stored archive. Reading is asynchronous, with a
 * cancellation source that StopArchiveRead can trigger. A completed read builds an
 * ArchiveViewModel and switches to the archive tab, and the tab's close callback clears it again.
 * The status texts are re-raised when the selected lab's archive status changes, and command
 * availability follows lab selection and that status.
 */
using HardwareLib;
using HardwareLib.Dto;
using HardwareLib.Enums;
using ReactiveUI;
using Unit = ReactiveUI.Primitives.RxVoid;
using System.Reactive.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using TallaVia.Models;
using TallaVia.ViewModels.Base;
using TallaVia.Helpers;
using HardwareLib.Interfaces;
using System.Threading;
using MessageBox.Avalonia.Enums;

namespace TallaVia.ViewModels
{
    public class LoggingViewModel : ViewModelBase, IPage
    {
        public string Name => "Сеанс автономной работы";

        public string ImagePath => "/Assets/Img/Logging.png";

        public IList<LoggingInterval> Intervals => LoggingInterval.Intervals;

        public ICollection<ILabDevice> AvailableDevices { get; private set; } = Array.Empty<ILabDevice>();

        public ArchiveViewModel ArchiveView { get; private set; }

        public bool ArchiveTabSelected { get; private set; }

        public ILabDevice SelectedLab
        {
            get { return _selectedLab; }
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedLab, value);
                this.RaisePropertyChanged(nameof(IsLabSelected));
            }
        }
        ILabDevice _selectedLab;

        public bool ArchiveIsReading
        {
            get { return _archiveIsReading; }
            set
            {
                this.RaiseAndSetIfChanged(ref _archiveIsReading, value);
            }
        }
        bool _archiveIsReading;

        public bool IsLabSelected => SelectedLab is not null;

        public string ArchiveStatusName => SelectedLab?.ArchiveSettings.ArchiveStatus.GetName() ?? "-";

        public string ArchiveStatusDescription => SelectedLab?.ArchiveSettings.ArchiveStatus.GetDescription() ?? "-";

        public ReactiveCommand<Unit, Unit> StartWorkWithArchiveCommand { get; }

        public ReactiveCommand<Unit, Unit> StartArchiveRecordCommand { get; }

        CancellationTokenSource _ctArchiveLoading;
        readonly ILabManager _deviceManager;

        public LoggingViewModel()
        {
            // WhenAnyValue watches the whole property chain, so this emits when either the
            // selected lab or its archive status changes, each time mapped to whether the status
            // is Done.
            var labArchiveStatusIsChanged = this.WhenAnyValue(x => x.SelectedLab.ArchiveSettings.ArchiveStatus)
                                                .Select(status => status ==  ArchiveStatus.Done);
            var labIsSelected = this.WhenAnyValue(x => x.SelectedLab)
                                                .Select(lab => lab is not null);

            // The emitted bool is ignored; every emission just refreshes both status texts.
            labArchiveStatusIsChanged.Subscribe(_ =>
            {
                this.RaisePropertyChanged(nameof(ArchiveStatusDescription));
                this.RaisePropertyChanged(nameof(ArchiveStatusName));
            });

            // The can-execute source merges two bool streams, so whichever emitted last decides:
            // selecting a lab emits true, and a later status change to something other than Done
            // emits false while the lab stays selected.
            StartWorkWithArchiveCommand = ReactiveCommand.Create(StartWorkWithArchive, labArchiveStatusIsChanged.Merge(labIsSelected));
            StartArchiveRecordCommand = ReactiveCommand.Create(StartArchiveRecord, labIsSelected);

            // Without a registered lab manager the constructor stops here, so the device list
            // stays empty and no connect or disconnect events are handled.
            _deviceManager = HardwareServiceProvider.GetService<ILabManager>();
            if (_deviceManager is null)
            {
                return;
            }

            _deviceManager.OnDeviceConnected += d => RefreshLabList();
            _deviceManager.OnDeviceDisconnected += (d, _) => RefreshLabList();
        }

        void RefreshLabList()
        {
            // Replaces the list with the manager's connected labs and selects the first one, or
            // null when none remain, which makes IsLabSelected false.
            AvailableDevices = _deviceManager.ConnectedLabs;
            this.RaisePropertyChanged(nameof(AvailableDevices));
            SelectedLab = AvailableDevices.FirstOrDefault();
        }

        public async void StartWorkWithArchive()
        {
            // A new token source is made per read, so StopArchiveRead cancels only the most recent
            // read.
            _ctArchiveLoading = new();

            // ArchiveIsReading stays true for the whole await and is cleared before the
            // cancellation check, so a cancelled read also leaves the reading state.
            ArchiveIsReading = true;
            var archive = await _selectedLab.ReadArchiveData(_ctArchiveLoading.Token);
            ArchiveIsReading = false;

            //Чтение архива было отменено
            if (_ctArchiveLoading.Token.IsCancellationRequested)
            {
                return;
            }

            // A null result that was not cancelled is reported with a message box and no archive
            // view is opened.
            if (archive is null)
            {
                MessageBoxProvider.SimpleMessage("Произошла ошибка. Архив не был считан", "Внимание", Icon.None);
                return;
            }

            // The lab's logging interval in milliseconds is passed with the archive; the callback
            // closes the archive tab by clearing ArchiveView and the tab flag.
            ArchiveView = new ArchiveViewModel(archive, _selectedLab.ArchiveSettings.LoggingInterval.IntervalMiliseconds, () =>
            {
                ArchiveTabSelected = false;
                ArchiveView = null;

                this.RaisePropertyChanged(nameof(ArchiveTabSelected));
                this.RaisePropertyChanged(nameof(ArchiveView));
            });
            // These properties have private setters that raise nothing, so their notifications are
            // raised by hand here and in the close callback.
            ArchiveTabSelected = true;

            this.RaisePropertyChanged(nameof(ArchiveTabSelected));
            this.RaisePropertyChanged(nameof(ArchiveView));
        }

        public void StartArchiveRecord()
        {
            // Does nothing when no lab is selected.
            _selectedLab?.StartRecording();
        }

        /// <summary>
        /// Отменяет чтение архива
        /// </summary>
        public void StopArchiveRead()
        {
            _ctArchiveLoading?.Cancel();
        }
    }
}
