// Stand-in for the networking library: SyncVar (a value with a change event; the game replicates it), plain; only what the plug-ins call.
using System.Collections.Generic;

namespace FishNet.Object.Synchronizing
{
    public class SyncVar<T>
    {
        public delegate void OnChanged(T prev, T next, bool asServer);

        private T _value;

        public SyncVar()
        {
        }

        public SyncVar(T value)
        {
            _value = value;
        }

        /// <summary>Raised when Value changes; asServer is true on a peer running the server.</summary>
        public event OnChanged OnChange;

        public T Value
        {
            get => _value;
            set
            {
                T previous = _value;
                _value = value;
                if (!EqualityComparer<T>.Default.Equals(previous, value))
                {
                    OnChange?.Invoke(previous, value, InstanceFinder.IsServerStarted);
                }
            }
        }
    }
}
