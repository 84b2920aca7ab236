using Talletix.Services;
using System;
using System.Threading;
using System.Windows;

namespace Talletix.Scripting
{
    /// <summary>
    /// WPF implementation of IClipboardService with proper threading.
    /// </summary>
    public sealed class WpfClipboardService : IClipboardService
    {
        private readonly IDispatcher _dispatcher;

        /// <summary>
        /// Creates a new WPF clipboard service.
        /// </summary>
        /// <param name="dispatcher">Dispatcher for UI thread operations.</param>
        public WpfClipboardService(IDispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        /// <inheritdoc />
        public void SetText(string text)
        {
            // A failed dispatch is dropped silently, so the caller cannot tell the text was not
            // set.
            TryInvokeOnDispatcher(() => System.Windows.Clipboard.SetText(text));
        }

        /// <inheritdoc />
        public string? GetText()
        {
            // Stays empty when the clipboard holds no text or the call could not be run on the
            // dispatcher.
            string? result = "";
            TryInvokeOnDispatcher(() =>
            {
                if (System.Windows.Clipboard.ContainsText())
                {
                    result = System.Windows.Clipboard.GetText();
                }
            });
            return result;
        }

        private bool TryInvokeOnDispatcher(Action action)
        {
            // Invoke synchronously so a caller that writes clipboard data and then
            // dispatches a paste immediately gets the write-then-paste ordering it
            // expects.
            try
            {
                if (!_dispatcher.CheckAccess())
                {
                    _dispatcher.Invoke(action);
                    return true;
                }

                action();
                return true;
            }
            catch (TimeoutException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            catch (ThreadStateException)
            {
                return false;
            }
        }
    }
}
