using System;

namespace SOLNOTEC.BaseClass {

    /// <summary>
    /// The base of a cloud engine: the events it raises and its link state.
    /// </summary>
    public class SOLNOTECBaseActions : IDisposable {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        public Action onInvalidLogin;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        public Action onBegin;

        public bool isLinked { get; set; }
        public bool isOnline { get; set; }
        public int pollingSeconds { get; set; }

        public virtual void Dispose() {
            isLinked = false;
            isOnline = false;
        }
    }
}
