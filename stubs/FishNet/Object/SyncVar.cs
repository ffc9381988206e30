// Stand-in for the networking library: SyncVar (a value the game replicates), plain; only what the plug-ins call.

namespace FishNet.Object.Synchronizing
{
    public class SyncVar<T>
    {
        private T _value;

        public SyncVar()
        {
        }

        public SyncVar(T value)
        {
            _value = value;
        }

        public T Value
        {
            get => _value;
            set => _value = value;
        }
    }
}
