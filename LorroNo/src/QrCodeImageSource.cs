/*
 * Exposes a QR code image and its loading, failed and retry state for data binding. Loading runs
 * on a pool thread through QrCodeImageLoader.Load, and results return to the dispatcher captured
 * at construction. Every state change passes through ApplyState on that dispatcher. A generation
 * counter discards results from loads that a newer refresh has replaced.
 */
using System;
using System.Windows;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FirstFloor.ModernUI.Presentation;

namespace LorroNo
{
    public sealed class QrCodeImageSource : NotifyPropertyChanged
    {
        private readonly Dispatcher _dispatcher;
        private readonly RelayCommand _retryCommand;

        private string _url;
        private ImageSource _image;
        private bool _isFailed;
        private bool _canRetry;
        private int _generation;
        /// <summary>
        /// Stays false until the first Start, so a first Refresh with a null url is not skipped as
        /// a repeat of the initial null _url.
        /// </summary>
        private bool _started;
        /// <summary>
        /// The object starts in the loading state, so bound UI shows the loading text before any
        /// Refresh runs.
        /// </summary>
        private bool _isLoading = true;
        private string _statusText = "二维码加载中…";

        public QrCodeImageSource()
        {
            // The dispatcher of the constructing thread; Start, ApplyState and the load callbacks
            // all run on it.
            _dispatcher = Dispatcher.CurrentDispatcher;
            _retryCommand = new RelayCommand(Retry);
        }

        public ImageSource Image
        {
            get { return _image; }
        }

        public bool IsLoading
        {
            get { return _isLoading; }
        }

        public bool IsFailed
        {
            get { return _isFailed; }
        }

        public bool CanRetry
        {
            get { return _canRetry; }
        }

        public string StatusText
        {
            get { return _statusText; }
        }

        public Visibility ImageVisibility
        {
            get { return _image != null ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility LoadingVisibility
        {
            get { return _isLoading ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility FailedVisibility
        {
            get { return _isFailed ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility RetryVisibility
        {
            get { return _canRetry ? Visibility.Visible : Visibility.Collapsed; }
        }

        public ICommand RetryCommand
        {
            get { return _retryCommand; }
        }

        public void Refresh(string url)
        {
            Refresh(url, false);
        }

        public void Refresh(string url, bool force)
        {
            // On the dispatcher thread the refresh runs synchronously; from other threads it is
            // queued, so state is only touched on one thread.
            if (_dispatcher.CheckAccess())
            {
                Start(url, force);
                return;
            }

            _dispatcher.BeginInvoke(new Action(() => Start(url, force)));
        }

        private void Retry()
        {
            // Forces a reload of the last url even though it matches the current one.
            Refresh(_url, true);
        }

        private void Start(string url, bool force)
        {
            // Whitespace-only input becomes null, so null and blank urls compare equal in the
            // repeat check below.
            url = string.IsNullOrWhiteSpace(url) ? null : url;
            if (!force && _started && string.Equals(_url, url, StringComparison.Ordinal))
            {
                // A repeated url is skipped only while an image is shown or a load is running;
                // after a failure the same url loads again.
                if (_image != null || _isLoading)
                    return;
            }

            _started = true;
            _url = url;
            // Incrementing here invalidates any load still in flight for an earlier url.
            int generation = ++_generation;

            if (string.IsNullOrWhiteSpace(url))
            {
                // With no url there is nothing to retry, so the failed state hides the retry
                // option.
                ApplyState(
                    generation,
                    image: null,
                    isLoading: false,
                    isFailed: true,
                    canRetry: false,
                    statusText: "暂无二维码数据");
                return;
            }

            ApplyState(
                generation,
                image: null,
                isLoading: true,
                isFailed: false,
                canRetry: false,
                statusText: "二维码加载中…");

            Task.Run(() => QrCodeImageLoader.Load(url))
                .ContinueWith(task =>
                {
                    ImageSource image = null;
                    // A faulted or cancelled load leaves image null, and so does a loader that
                    // returns null; both end in the retryable failed state.
                    if (task.Status == TaskStatus.RanToCompletion && !task.IsFaulted)
                        image = task.Result;

                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Example: Refresh(A) takes generation 1 and Refresh(B) takes 2; when A
                        // finishes late, 1 != 2 and its image is dropped.
                        if (generation != _generation)
                            return;

                        if (image == null)
                        {
                            ApplyState(
                                generation,
                                image: null,
                                isLoading: false,
                                isFailed: true,
                                canRetry: true,
                                statusText: "二维码加载失败");
                            return;
                        }

                        ApplyState(
                            generation,
                            image,
                            isLoading: false,
                            isFailed: false,
                            canRetry: false,
                            statusText: string.Empty);
                    }));
                });
        }

        private void ApplyState(
            int generation,
            ImageSource image,
            bool isLoading,
            bool isFailed,
            bool canRetry,
            string statusText)
        {
            // Also guards direct callers, so only the newest generation can write state.
            if (generation != _generation)
                return;

            _image = image;
            _isLoading = isLoading;
            _isFailed = isFailed;
            _canRetry = canRetry;
            _statusText = statusText;
            // A null property name signals that every property changed, which also refreshes the
            // computed Visibility properties.
            OnPropertyChanged(null);
        }

        /// <summary>
        /// Always executable; the add and remove accessors store no handler, so the command's
        /// enabled state never changes and retry is shown or hidden through RetryVisibility.
        /// </summary>
        private sealed class RelayCommand : ICommand
        {
            private readonly Action _execute;

            public RelayCommand(Action execute)
            {
                _execute = execute;
            }

            public event EventHandler CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public void Execute(object parameter)
            {
                _execute();
            }
        }
    }
}
