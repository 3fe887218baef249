/*
 * Holds the data for one local notification: an integer id, title and body text, an optional
 * button action, and its timing, given either as a NotifyTime or as IntervalSeconds and optionally
 * Repeating. Instances are plain mutable data set through either constructor or the setters. The
 * Preserve attribute tells the Android linker to keep every member of the class.
 */
using System;
using Android.App;
using Android.Content;
using Android.Media;
using AndroidX.Core.App;
using Java.Lang.Annotation;
using Object = Java.Lang.Object;

namespace Cytebex.Services.Platform.LocalNotification
{
    [Android.Runtime.Preserve(AllMembers = true)]
    public class Notification
    {        
        public Notification() { }
        public int Id { get; set; }
        public string Title { get; set; }       
        public string Body { get; set; }
        
        public DateTime? NotifyTime { get; set; }
        
        public long? IntervalSeconds { get; set; }

        public bool Repeating { get; set; }
        public NotificationAction Action { get; set; }

        
        /// <summary>
        /// Every scheduling value is optional, and nothing here checks that NotifyTime or
        /// IntervalSeconds is set, or that only one of them is.
        /// </summary>
        public Notification(int id, string title, string body, NotificationAction action = null, DateTime? notifyTime = null, long? intervalSeconds = null,  bool repeating = false)
        {
            Id = id;
            Title = title;
            Body = body;
            
            Action = action;
            NotifyTime = notifyTime;
            IntervalSeconds = intervalSeconds;
            Repeating = repeating;
           
        }
    }
}
