/*
 * Runs one background job with start and stop control and with status, error and progress
 * callbacks. StartEngineOption carries the callbacks and whether the worker thread uses a
 * single-threaded apartment. Start runs BeforeRunThreadFunc, RunThreadFunc and AfterRunThreadFunc
 * in that order on a new thread and sends any exception to OnError. Stop clears the running flag,
 * which subclasses poll through IsNeedExit, and then waits for the thread. The engine holds at
 * most one browser, opened lazily and closed on Dispose.
 */
using System;
using System.Threading;

namespace Utilities
{
    public abstract class StartEngineOption
    {
        public virtual bool IsRunInSTAThread
        {
            get { return false; }
        }
        public OnStatusDelegate OnStatus = null;
        public OnErrorDelegate OnError = null;
        public OnProgresDelegate OnProgress = null;
    }

    public abstract class Engine<T> : IDisposable where T : StartEngineOption
    {
        protected enum Browsers
        {
            Chrome,
            Firefox
        }

        private bool _Running = false;
        private Thread _RunThread = null;
        private T _Option = null;
        private Browser.Browser _Browser = null;

        protected abstract void RunThreadFunc();

        public void Start(T option)
        {
            _Option = option;
            _Running = true;

            _RunThread = new Thread(() =>
              {
                  try
                  {
                      BeforeRunThreadFunc();
                      RunThreadFunc();
                      AfterRunThreadFunc();
                  }
                  catch (Exception ex)
                  {
                      // An exception in any of the three steps skips the steps after it, including
                      // AfterRunThreadFunc.
                      OnError(ex.ToString());
                  }
              });

            // The apartment state has to be set before the thread starts, so this comes before
            // Start.
            if (option.IsRunInSTAThread) _RunThread.SetApartmentState(ApartmentState.STA);

            _RunThread.Start();
        }

        public void Stop()
        {
            _Running = false;
            if (_RunThread != null)
            {
                // Blocks until RunThreadFunc notices IsNeedExit and returns.
                if (_RunThread.IsAlive) _RunThread.Join();
                _RunThread = null;
            }
            OnStatus("stopped");
        }

        public virtual void Dispose()
        {
            CloseBrowser();
        }

        public bool IsRunning { get => _Running; }

        protected bool IsNeedExit { get => !_Running; }

        protected virtual void BeforeRunThreadFunc() { }

        protected virtual void AfterRunThreadFunc() { }

        protected T Option { get => _Option; }

        protected virtual void OnStatus(string msg)
        {
            Log.Write(msg);
            Option.OnStatus?.Invoke(msg);
        }

        protected virtual void OnError(string msg)
        {
            Log.Write("Failed: " + msg);
            try
            {
                // Tries to save the current page and screenshot before reporting. If that fails it
                // is only logged, so the error callback still runs.
                if (_Browser != null)
                {
                    BrowserSnapshotManager.SaveSnapshot(_Browser);
                }
            }
            catch (Exception ex)
            {
                Log.Write("failed to save snapshot:\n" + ex.ToString());
            }
            Option.OnError?.Invoke(msg);
        }

        protected virtual void OnProgress(string msg)
        {
            Option.OnProgress?.Invoke(msg);
        }

        protected Utilities.Browser.Browser Browser { get { return _Browser; } set { _Browser = value; } }

        protected Browser.Browser OpenBrowser(Browsers browser = Browsers.Chrome, bool showImage = true, string[] crxPaths = null, bool isUseDefaultProfile = false, bool isUseIncognitoMode = false, bool reuseProfile = false)
        {
            // An already open browser is returned whatever the arguments; the type and options
            // apply only when none is open.
            if(_Browser == null)
            {
                _Browser = new Browser.Browser();
                if (browser == Browsers.Chrome) _Browser.Open(showImage, crxPaths, isUseDefaultProfile, isUseIncognitoMode, reuseProfile);
                else if (browser == Browsers.Firefox) _Browser.OpenFirefox(showImage);
                else throw new NotImplementedException("unsupported browser type");
            }
            return _Browser;
        }

        protected void CloseBrowser()
        {
            if (_Browser != null)
            {
                _Browser.Dispose();
                _Browser = null;
            }
        }

        protected void Sleep(TimeSpan averageSleep)
        {
            var sleep = RandomTimeSpanGenerator.Generate(averageSleep);
            OnStatus("sleep " + sleep.TotalSeconds.ToString("f0") + "s");
            DateTime endTime = DateTime.UtcNow + sleep;
            // Checks the stop flag every half second, so Stop ends a sleep within about that long.
            // For example, a 60 s average sleeps between 45 and 75 s.
            while(DateTime.UtcNow < endTime)
            {
                if (IsNeedExit) return;
                Thread.Sleep(500);
            }
        }
    }
}
