/*
 * Holds one notification's id, title and optional subtitle, body and category, each null when
 * omitted; the constructor does not set Date, so it stays DateTime's default until assigned.
 */
using System;

namespace PatientApp.Data.Constants
{
    public class Notification
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Body { get; set; }
        public string Category { get; set; }
        public DateTime Date { get; set; }

        public Notification(int id, string title, string subtitle = null, string body = null, string category = null)
        {           
            Id = id;
            Title = title;
            Subtitle = subtitle;
            Body = body;
            Category = category;
        }
    }
}
