/*
 * Wraps a GlobalClipboardMonitor for the service's lifetime and relays each clipboard change to
 * ClipboardLibHelper.OnClipboardChanged.
 */
using System;

namespace TypinatorExpansion.ClipboardLib
{
    public class ClipboardBackgroundService : IDisposable
    {
        private GlobalClipboardMonitor _monitor;

        protected static Logging.Log log = new();

        public ClipboardBackgroundService()
        {
            _monitor = new GlobalClipboardMonitor();
            _monitor.ClipboardChanged += OnClipboardChanged;
        }

        /// <summary>
        /// Any exception from the helper is swallowed, so a failing change handler never propagates
        /// back into the monitor's event.
        /// </summary>
        private void OnClipboardChanged(object? sender, EventArgs e)
        {
            try
            {
                ClipboardLibHelper.OnClipboardChanged();
            }
            catch (Exception)
            {
                // Ignore clipboard change handling errors
            }
        }

        public void Dispose()
        {
            // Detaches the handler before disposing, so the monitor no longer references this
            // service.
            _monitor.ClipboardChanged -= OnClipboardChanged;
            _monitor.Dispose();
        }
    }
}
