/*
 * Builds the history screen's list. On initialization, and each time a history upload status event
 * arrives on the UI thread, it reads all stored history entries and keeps the newest fifty by UTC
 * timestamp. Each entry is wrapped in an entry view model showing local time, and the bound
 * collection is replaced. A flag turns on the empty-state text when no entries remain.
 */
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Logging;
using PatientApp.Features.Base;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace PatientApp.Features.History
{
    public class HistoryViewModel
        : BaseNavigationViewModel
    {
        /// <summary>
        /// Public, static and not readonly, so a change here affects later refreshes of every
        /// instance.
        /// </summary>
        public static int HISTORY_RECORDS_TO_BE_DISPLAYED = 50;

        public HistoryViewModel(INavigationService navigationService, IPageDialogService pageDialogService)
            : base(navigationService, pageDialogService)
        {
        }

        public override string TitleText => "label.history".Localize();

        public string NoneHistoryText => "label.history_none".Localize();
        private bool _showNoneHistory = false;
        public bool DisplayNoneHistoryText
        {
            get => _showNoneHistory;
            set => SetProperty(ref _showNoneHistory, value);
        }

        public ObservableCollection<HistoryEntryViewModel> HistoryEntries { get; private set; }

        public override void Initialize(INavigationParameters parameters)
        {
            base.Initialize(parameters);

            UpdateHistory();
        }

        public override void RepopulateText()
        {
            base.RepopulateText();

            RaisePropertyChanged("DisplayNoneHistoryText");
            RaisePropertyChanged("NoneHistoryText");
            RaisePropertyChanged("HistoryEntries");
        }

        public void UpdateHistory()
        {
            Log.Info(LogEnum.FT, "UpdateHistory");

            // Sorting on UtcDateTime orders entries by actual instant regardless of their offsets;
            // with 80 stored entries, only the 50 most recent survive Take, newest first.
            List<IHistoryEntry> latestHistory = new ObservableCollection<IHistoryEntry>(Repository.Get<IHistoryDAO>().GetAll())
                                                                .OrderByDescending(a => a.Timestamp.UtcDateTime)
                                                                .Take(HISTORY_RECORDS_TO_BE_DISPLAYED).ToList();

            ObservableCollection<HistoryEntryViewModel> historyEntryViewModels = new ObservableCollection<HistoryEntryViewModel>();
            latestHistory.ForEach(historyEntry =>
            {
                historyEntryViewModels.Add(new HistoryEntryViewModel(historyEntry.ProfileId, historyEntry.Timestamp.ToLocalTime(), historyEntry.Status));
            });

            // The collection is replaced rather than edited, so bindings learn of it only through
            // the explicit notification that follows.
            HistoryEntries = historyEntryViewModels;

            RaisePropertyChanged("HistoryEntries");

            DisplayNoneHistoryText = HistoryEntries.Count == 0;
        }

        protected override void SubscribeToEvents()
        {
            base.SubscribeToEvents();

            // Passing false keeps only a weak reference to the handler; the UI thread is required
            // because the handler replaces a bound collection.
            EventService.Subscribe<HistoryUploadStatusUpdatedEvent>(UpdateHistory, ThreadOption.UIThread, false);
        }

        protected override void UnsubscribeFromEvents()
        {
            base.UnsubscribeFromEvents();

            EventService.Unsubscribe<HistoryUploadStatusUpdatedEvent>(UpdateHistory);
        }
    }
}
