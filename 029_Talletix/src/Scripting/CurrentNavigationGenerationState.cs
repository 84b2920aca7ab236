using System;
using System.Globalization;

namespace Talletix.Scripting
{
    /// <summary>
    /// Describes the current WebView navigation generation as observed by the
    /// host. WebView2 exposes the generation ID as a UInt64 event value; it is
    /// carried here in its invariant string form.
    /// </summary>
    internal sealed record CurrentNavigationGenerationSnapshot(
        string NavigationId,
        bool ContentLoadingObserved,
        bool CompletionObserved);

    /// <summary>
    /// Tracks the current WebView navigation generation from host-owned events.
    ///
    /// NavigationStarting begins a new generation; ContentLoading and
    /// NavigationCompleted are recorded only for the current generation.
    ///
    /// WebView2 exposes NavigationId as a UInt64 event value.
    /// </summary>
    internal sealed class CurrentNavigationGenerationState
    {
        private readonly object _gate = new();
        private ulong? _navigationId;
        private bool _contentLoadingObserved;
        private bool _completionObserved;
        private bool _closed;

        /// <summary>
        /// Throws once closed, whereas the two observe methods below ignore events after Close. A
        /// new ID clears both flags, so observations from an older generation never carry over.
        /// </summary>
        public void ObserveNavigationStarting(ulong navigationId)
        {
            lock (_gate)
            {
                ThrowIfClosed();
                if (_navigationId == navigationId)
                {
                    // Events may repeat for the same generation.
                    // Keep its ContentLoading and completion observations.
                    return;
                }

                _navigationId = navigationId;
                _contentLoadingObserved = false;
                _completionObserved = false;
            }
        }

        public void ObserveContentLoading(ulong navigationId)
        {
            lock (_gate)
            {
                // Events for any generation other than the current one are ignored, so a late
                // ContentLoading from an earlier navigation cannot mark the new one.
                if (_closed || _navigationId != navigationId)
                {
                    return;
                }

                _contentLoadingObserved = true;
            }
        }

        public void ObserveNavigationCompleted(ulong navigationId)
        {
            lock (_gate)
            {
                if (_closed || _navigationId != navigationId)
                {
                    return;
                }

                _completionObserved = true;
            }
        }

        public CurrentNavigationGenerationSnapshot RequireCurrent(
            string expectedNavigationId,
            bool requireContentLoading = true)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(expectedNavigationId);

            lock (_gate)
            {
                ThrowIfClosed();

                if (!_navigationId.HasValue)
                {
                    throw new InvalidOperationException(
                        "The browser tab has no host-observed current navigation generation.");
                }

                // Compared as invariant decimal text with ordinal equality: "42" matches, while
                // "042" or " 42" do not.
                string currentId = _navigationId.Value.ToString(CultureInfo.InvariantCulture);
                if (!string.Equals(currentId, expectedNavigationId, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "The expected navigation generation is no longer current for the browser tab.");
                }

                // Pass requireContentLoading as false to accept a generation that has started but
                // not yet reached ContentLoading.
                if (requireContentLoading && !_contentLoadingObserved)
                {
                    throw new InvalidOperationException(
                        "The current navigation generation has no matching ContentLoading observation.");
                }

                return new CurrentNavigationGenerationSnapshot(
                    currentId,
                    _contentLoadingObserved,
                    _completionObserved);
            }
        }

        /// <summary>
        /// Closing is permanent. Later RequireCurrent and ObserveNavigationStarting calls throw
        /// ObjectDisposedException.
        /// </summary>
        public void Close()
        {
            lock (_gate)
            {
                _closed = true;
                _navigationId = null;
                _contentLoadingObserved = false;
                _completionObserved = false;
            }
        }

        private void ThrowIfClosed()
        {
            if (_closed)
            {
                throw new ObjectDisposedException("Browser tab navigation generation");
            }
        }
    }
}
