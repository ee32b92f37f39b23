// Stand-in for the game's socket send queue: what a connection has been handed and not yet written waits in a queue
// that a writer thread empties in order; GetSendQueueSize tells how many bytes still wait, and the sent and received
// byte counts are read (and reset) together, as the game's network stats do.
using System;
using System.Collections.Concurrent;
using System.Threading;

public partial class ZSocket
{
    private readonly BlockingCollection<byte[]> m_outgoing = new BlockingCollection<byte[]>();
    private readonly Thread m_writer;
    private int m_queued, m_totalSent, m_totalRecv;

    private void WriteLoop()
    {
        foreach (byte[] data in m_outgoing.GetConsumingEnumerable())
        {
            try
            {
                m_stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                m_stream.Write(data, 0, data.Length);
                Interlocked.Add(ref m_totalSent, data.Length + 4);
            }
            catch (Exception) { m_connected = false; }
            Interlocked.Add(ref m_queued, -(data.Length + 4));
        }
    }

    public int GetSendQueueSize() => Volatile.Read(ref m_queued);

    public void GetAndResetStats(out int totalSent, out int totalRecv)
    {
        totalSent = Interlocked.Exchange(ref m_totalSent, 0);
        totalRecv = Interlocked.Exchange(ref m_totalRecv, 0);
    }
}
