/*
 * Builds the display data for one transmission history entry: a formatted timestamp, an icon file
 * name, a localized headline and, for pending uploads, a second message. The constructor chooses a
 * short or long date pattern from the entry's age and formats the date with a fallback path if the
 * extension formatting throws. It then derives the icon and texts from the profile ID and status.
 * Profile IDs outside the matched cases leave the icon empty and both texts null.
 */
using PatientApp.PIM.Profiles;

namespace PatientApp.Features.History
{
    using Cytebex.Services.Platform.Common.Extensions;
    using System;
    using System.Globalization;

    public class HistoryEntryViewModel
    {
        public const string HistoryEntryLongDateFormat = "{0:D}";
        public const string HistoryEntryShortDateFormat = "{0:m}";
        public const string HistoryEntryTimeFormat = "{0:h:mm tt}";
        public const string HistoryImageAuto = "auto_icon.svg";
        public const string HistoryImageDate = "date_icon.svg";
        public const string HistoryImageBell = "bell_icon.svg";

        public HistoryEntryViewModel(int profileID, DateTimeOffset timestamp, HistoryStatus status)
        {
            var dateFormat = CultureInfo.CurrentUICulture.DateTimeFormat;
            // Entries less than 365 days old use the month-day pattern "m", and older ones use the
            // long date "D". A future timestamp gives a negative span, so it also gets the short
            // pattern.
            var format = (DateTimeOffset.UtcNow.Subtract(timestamp) < TimeSpan.FromDays(365))
                ? HistoryEntryShortDateFormat
                : HistoryEntryLongDateFormat;
            try
            {
                var localstamp = timestamp.FormatForDisplay(format);
                // Only the long pattern goes through RemoveDayOfTheWeek; the short result is used
                // as formatted.
                if (format.Equals(HistoryEntryLongDateFormat))
                {
                    localstamp = localstamp.RemoveDayOfTheWeek();
                }

                this.Timestamp = $"{localstamp}, {timestamp.FormatTimeForDisplay()}";
            }
            catch
            {
                // Any exception in the block above lands here. The time part then comes from the
                // fixed "h:mm tt" pattern instead of FormatTimeForDisplay.
                this.Timestamp = $"{timestamp.FormatForDisplay(format)}, {timestamp.FormatForDisplay(HistoryEntryTimeFormat)}"; // Time
            }

            this.HistoryImageText = GetImageForType(profileID);
            var text = GetHeadlineForType(profileID, status);

            this.Headline = text[0];
            this.TransmissionPendingText = text[1];
            // Both conditions are needed. DualPatientNotifier never sets a pending text, so a
            // pending entry of that type still reports false.
            this.IsUploadPending = ProfilePending(status) && (this.TransmissionPendingText != null);
        }

        public string Headline { get; }
        public string Timestamp { get; }
        public string HistoryImageText { get; }
        public bool IsUploadPending { get; }
        public string TransmissionPendingText { get; }
        public string Symptoms { get; }

        private string GetImageForType(int profileId)
        {
            // Stays empty for profile IDs that match no case below.
            string image = "";
            switch (profileId)
            {
                case ProfileType.ScheduledFollowUp:   // ble-auto
                    image = HistoryImageAuto;
                    break;

                case ProfileType.UnscheduledFollowUp:   // ble-pat : predefined patient-initiated transmission
                case ProfileType.PatientInitiatedFollowUp:   // cell-wifi-pat : patient uses a patient link to transfer data
                    image = HistoryImageDate;
                    break;

                case ProfileType.DualPatientNotifier:   // cell-wifi-nx : user session initiated from TandemConnect
                    image = HistoryImageBell;
                    break;
            }

            return image;
        }

        private string[] GetHeadlineForType(int profileId, HistoryStatus status = HistoryStatus.Successful)
        {
            // Unset slots stay null, so callers get a null headline for unmatched IDs and a null
            // pending text unless a case sets it.
            string[] text = new string[2]; // headlinetext, transmissionpendingtext
            switch (profileId)
            {
                case ProfileType.ScheduledFollowUp:   // ble-auto
                    text[0] = "label.history_text1_scheduled".Localize();
                    // A pending status replaces the normal headline with the shared pending label
                    // and adds a type-specific explanation in slot 1.
                    if (status == HistoryStatus.Pending)
                    {
                        text[0] = "label.transmission_pend".Localize();
                        text[1] = "label.transmission_pend_sched".Localize();
                    }

                    break;

                case ProfileType.UnscheduledFollowUp:   // ble-pat : predefined patient-initiated transmission
                case ProfileType.PatientInitiatedFollowUp:  // Patient uses a patient link to transfer data
                    text[0] = "label.history_text1_patient_initiated".Localize();
                    if (status == HistoryStatus.Pending)
                    {
                        text[0] = "label.transmission_pend".Localize();
                        text[1] = "label.transmission_pend_pt".Localize();
                    }

                    break;

                case ProfileType.DualPatientNotifier:   // cell-wifi-nx : user session initiated from TandemConnect
                    text[0] = "label.history_text1_PN".Localize();
                    break;
            }

            return text;
        }

        private bool ProfilePending(HistoryStatus status)
        {
            // Only Pending counts; every other HistoryStatus value is treated as not pending.
            return (status == HistoryStatus.Pending);
        }
    }
}
