/*
 * Diagnostic entries carry a title, subtitle and error flag, and also act as loggers that collect
 * messages in an in-memory text log; event-tracking calls are ignored. A group holds child
 * entries, recomputes its own HasError whenever a child raises a property change, and its text
 * output concatenates a header with every child's text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Logger.EventTracking;
using SelmeVex.TeleService.RequesterClient.Core.Utils;

namespace SelmeVex.TeleService.RequesterClient.Core.Model.Network
{
    public class DiagnosticItem : SafeObservableObject, ILogger
    {
        public string Title
        {
            get => title;
            set => this.Set(ref title, value);
        }

        public string Subtitle
        {
            get => subtitle;
            set => this.Set(ref subtitle, value);
        }

        public bool HasError
        {
            get => hasError;
            set => this.Set(ref hasError, value);
        }

        private string subtitle;
        private string title;
        /// <summary>
        /// Starts true, so an entry, and a group until its first child change, reports an error
        /// until something clears it.
        /// </summary>
        private bool hasError = true;

        private StringBuilder log = new StringBuilder();

        public virtual void ClearLog()
        {
            // A fresh builder is created, so later log lines start from empty text.
            log = new StringBuilder();
        }

        public override string ToString()
        {
            return $"### {Title} ###\n{Subtitle}\n{log}";
        }

        public void Log(string message, Exception exception = null)
        {
            Log(LogLevel.Debug, string.Empty, message, exception);
        }

        public void Log(LogLevel level, string tag, string message, Exception exception = null)
        {
            // Level and tag are ignored. Time uses the 12-hour hh format without AM/PM, and a null
            // exception adds nothing, so a line looks like "[03:07:09]> text ".
            log.AppendLine($"[{DateTime.Now:hh:mm:ss}]> {message} {exception}");
        }

        public void LogEvent(EventType eventType, Dictionary<string, string> properties = null)
        {
        }

        public void LogEvent(EventType eventType, MetricsType metricsType, double metricsValue)
        {
        }

        public void LogEvent(EventType eventType, MetricsType metricsType, string metricsValue)
        {
        }
    }

    public class DiagnosticItemGroup : DiagnosticItem
    {
        public Func<Task> Refresh { get; set; } = () => Task.CompletedTask;

        public IReadOnlyCollection<DiagnosticItem> DiagnosticItems => diagnosticItems;

        /// <summary>
        /// Each item is subscribed once per call and never unsubscribed, and the same item can be
        /// added twice. HasError is not recomputed until a child next raises a change.
        /// </summary>
        public void Add(params DiagnosticItem[] items)
        {
            foreach (var item in items)
            {
                item.PropertyChanged += ItemOnPropertyChanged;
                diagnosticItems.Add(item);
            }
        }

        public override string ToString()
        {
            var sb = new StringBuilder($"##### {Title} #####\n{Subtitle}\n###################");

            foreach (var item in DiagnosticItems)
            {
                _ = sb.AppendLine(item.ToString());
            }

            return sb.ToString();
        }

        public override void ClearLog()
        {
            base.ClearLog();

            foreach (var item in DiagnosticItems)
            {
                item.ClearLog();
            }
        }

        private void ItemOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Recomputed on any child property change, not only HasError changes.
            HasError = diagnosticItems.Any(i => i.HasError);
        }

        private readonly List<DiagnosticItem> diagnosticItems = new List<DiagnosticItem>();
    }
}
