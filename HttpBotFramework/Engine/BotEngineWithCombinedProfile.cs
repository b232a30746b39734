using System;
using System.Diagnostics;
using System.Threading.Tasks;
using HttpBotFramework.Configuration;
using HttpBotFramework.Exceptions;
using HttpBotFramework.FacebookModels;

namespace HttpBotFramework.Engine
{
    /// <summary>
    /// Runs RunAsync once off the UI thread. Stopping is cooperative: after Stop,
    /// CheckPauseAndExitAsync and SleepAsync throw EngineAbortedException, which ends the run
    /// without an error.
    /// </summary>
    public abstract class BotEngineWithCombinedProfile<TConfig> where TConfig : BotConfigurationWithCombinedProfile
    {
        public delegate void OnJobDelegate(bool succeeded, string description, Action action);

        private volatile bool _Running = false;
        private Task _RunTask = null;
        private TConfig _Option = null;
        private Action<string> _OnStatus = null;
        private Action<string> _OnError = null;
        private Action<string> _OnProgress = null;
        private OnJobDelegate _OnJob = null;

        protected abstract Task RunAsync();

        public void Start(TConfig option, Action<string> onStatus, Action<string> onError, Action<string> onProgress, OnJobDelegate onJob)
        {
            _Option = option;
            _OnStatus = onStatus;
            _OnError = onError;
            _OnProgress = onProgress;
            _OnJob = onJob;
            _Running = true;

            _RunTask = Task.Run(async () =>
            {
                try
                {
                    await BeforeRunThreadFuncAsync();
                    await RunAsync();
                    // Skipped when the run throws, as in Utilities.Engine.
                    await AfterRunThreadFuncAsync();
                }
                catch (EngineAbortedException)
                {
                    OnStatus("stopped");
                }
                catch (Exception ex)
                {
                    OnError(ex.ToString());
                }
            });
        }

        /// <summary>
        /// Waits until the run reaches its next check and ends. IsRunning stays true after the run
        /// ends on its own, until Stop is called.
        /// </summary>
        public async Task StopAsync()
        {
            _Running = false;
            if (_RunTask != null)
            {
                await _RunTask;
                _RunTask = null;
            }
        }

        public bool IsRunning { get => _Running; }

        protected TConfig Option { get => _Option; }

        protected virtual async Task BeforeRunThreadFuncAsync() { }

        protected virtual async Task AfterRunThreadFuncAsync() { }

        protected void OnStatus(string msg)
        {
            global::Utilities.Log.Write(msg);
            _OnStatus?.Invoke(msg);
        }

        protected void OnError(string msg)
        {
            global::Utilities.Log.Write("Failed: " + msg);
            _OnError?.Invoke(msg);
        }

        protected void OnProgress(string msg)
        {
            _OnProgress?.Invoke(msg);
        }

        /// <summary>
        /// Adds a row to the form's job list; double-clicking the row runs the action.
        /// </summary>
        protected void AddJob(bool succeeded, string description, Action action)
        {
            _OnJob?.Invoke(succeeded, description, action);
        }

        protected void OpenUrlOnBrowser(string url)
        {
            Process.Start(url);
        }

        protected async Task CheckPauseAndExitAsync()
        {
            if (!_Running) throw new EngineAbortedException();
        }

        protected async Task SleepAsync(TimeSpan averageSleep)
        {
            var sleep = global::Utilities.RandomTimeSpanGenerator.Generate(averageSleep);
            OnStatus("sleep " + sleep.TotalSeconds.ToString("f0") + "s");
            DateTime endTime = DateTime.UtcNow + sleep;
            // Checks the stop flag every 500 ms, so Stop takes effect within about half a second.
            while (DateTime.UtcNow < endTime)
            {
                await CheckPauseAndExitAsync();
                await Task.Delay(500);
            }
            await CheckPauseAndExitAsync();
        }

        /// <summary>
        /// A short pause between Facebook requests, about one second.
        /// </summary>
        protected async Task SleepForThrottlingRequestsAsync()
        {
            await Task.Delay(global::Utilities.RandomTimeSpanGenerator.Generate(TimeSpan.FromSeconds(1)));
            await CheckPauseAndExitAsync();
        }

        /// <summary>
        /// Profiles.NoLoginName opens an anonymous session.
        /// </summary>
        protected async Task<Control> OpenProfileAsync(string name)
        {
            if (name == Profiles.NoLoginName) return new Control(null);
            return new Control(Profiles.Load(name));
        }

        protected Task<Control> OpenFirstSelectedProfileAsync()
        {
            if (Option.SelectedProfileNames.Length == 0) throw new Exception("no profile is selected");
            return OpenProfileAsync(Option.SelectedProfileNames[0]);
        }

        /// <summary>
        /// Column A of the first sheet, read with the service account in restriction.json.
        /// </summary>
        protected string[] ReadColumn1FromGoogleSheet(string url)
        {
            var reader = new global::Utilities.GoogleSheet.ConfigReader(url, "restriction.json", "FB Bots");
            return reader.ReadAll();
        }
    }
}
