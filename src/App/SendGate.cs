using System.Threading;

namespace App
{
    /// <summary>
    /// Lets one send be in flight at a time and counts what was sent and
    /// what was dropped because a send was still pending.
    /// </summary>
    internal sealed class SendGate
    {
        private int _pending;
        private long _dropped;
        private long _sent;

        public bool Pending => Volatile.Read(ref _pending) != 0;

        public long Dropped => Interlocked.Read(ref _dropped);

        public long Sent => Interlocked.Read(ref _sent);

        /// <summary>Claims the gate; false, and one more drop, if a send is pending.</summary>
        public bool TryEnter()
        {
            // Only the caller that swaps 0 to 1 holds the gate. Every caller that loses counts as
            // one drop.
            if (Interlocked.CompareExchange(ref _pending, 1, 0) == 0)
            {
                return true;
            }
            Interlocked.Increment(ref _dropped);
            return false;
        }

        /// <summary>Releases the gate, counting the send if it went out.</summary>
        public void Exit(bool sent)
        {
            if (sent)
            {
                Interlocked.Increment(ref _sent);
            }
            // The gate is cleared after the send is counted. Only the holder may call Exit, or it
            // frees another caller's gate.
            Volatile.Write(ref _pending, 0);
        }
    }
}
