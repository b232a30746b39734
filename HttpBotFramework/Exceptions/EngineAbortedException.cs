using System;

namespace HttpBotFramework.Exceptions
{
    /// <summary>
    /// Thrown inside a run to end it quietly: the engine catches it and reports no error.
    /// </summary>
    public class EngineAbortedException : Exception
    {
        public EngineAbortedException() : base("the engine was stopped")
        {
        }
    }
}
