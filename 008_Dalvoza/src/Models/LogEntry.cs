/*
 * Holds one event log record for display, with its raw XML built only when first read.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Dalvoza.Models
{
    public class LogEntry : INotifyPropertyChanged
    {
        public DateTime Time { get; set; }
        public int Id { get; set; }
        public string Level { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string ProviderName { get; set; } = string.Empty;
        public string Channel { get; set; } = string.Empty;
        public string MachineName { get; set; } = string.Empty;
        public int ProcessId { get; set; }
        public int ThreadId { get; set; }
        public long RecordId { get; set; }

        // Raw event XML. Lazy: produced by XmlProvider on first read and cached.
        private string? _xmlCached;
        internal System.Func<string>? XmlProvider { get; set; }
        public string Xml
        {
            get
            {
                // Any cached value, even an empty one, ends the lookup, so the provider runs at
                // most once.
                if (_xmlCached != null) return _xmlCached;
                try
                {
                    // A throwing provider is cached as empty, so a failed read is not retried.
                    _xmlCached = XmlProvider?.Invoke() ?? string.Empty;
                }
                catch
                {
                    _xmlCached = string.Empty;
                }
                // Dropping the provider releases whatever it captured.
                XmlProvider = null;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Xml)));
                return _xmlCached;
            }
            set
            {
                // Setting replaces the cache and cancels any pending provider; null is stored as
                // empty.
                _xmlCached = value ?? string.Empty;
                XmlProvider = null;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Xml)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
