/*
 * Builds notifications from XML. A Notification element needs Title and Message children plus
 * Language and NotificationType attributes. If any part is missing or the type is unknown, the
 * single-element Load logs the error and returns null, and the document-level Load leaves that
 * element out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;


namespace Telvovo.Core
{
    public class Notification
    {
        public enum NotificationType
        {
            OnPreCacheComplete,
            OnCacheComplete
        }
        public string Title { get; set; }
        public string Message { get; set; }
        public string Language { get; set; }
        public NotificationType Type { get; set; }

        public static Notification Load(System.Xml.Linq.XElement elem)
        {
            Notification notification = new Notification();
            try
            {
                notification.Title = elem.Element("Title").Value;
                notification.Message = elem.Element("Message").Value;
                notification.Language = elem.Attribute("Language").Value;
                // Parsed case-insensitively, so "oncachecomplete" gives OnCacheComplete; an
                // unknown name throws, and the notification is dropped.
                notification.Type = (NotificationType)Enum.Parse(typeof(NotificationType), elem.Attribute("NotificationType").Value, true);
            }
            catch (Exception ex)
            {
                // An incomplete notification is left out.
                Diagnostics.LoggingController.LogError(ex);
                notification = null;
            }

            return notification;
        }

        public static List<Notification> Load(System.Xml.Linq.XDocument doc)
        {
            List<Notification> notifications = new List<Notification>();
            // Descendants finds Notification elements at any depth, and they are kept in document
            // order.
            doc.Descendants("Notification").ToList().ForEach(n =>
                {
                    Notification notification = Load(n);
                    if (notification != null)
                        notifications.Add(notification);
                });

            return notifications;
        }
    }
}
