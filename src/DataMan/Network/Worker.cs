using System;

namespace DataMan.Network 
{
    class Worker
    {
        // 약간의 추가 노력으로 FX Cop rule 을 따름
        private volatile Boolean shouldStop = false;

        /// <summary>
        /// Call when the thread starts
        /// </summary>
        /// <param name="data"></param>
        public void DoWork(Object data)
        {
            SocketConnection connection = data as SocketConnection;
            // Any argument that is not a SocketConnection ends the thread at once.
            if (connection == null)
                return;

            // shouldStop is volatile so a RequestStop from another thread is seen here; it takes
            // effect only between OnThread calls.
            while (!shouldStop)
            {
                connection.OnThread();
            }
        }

        /// <summary>
        /// Call when the thread stops
        /// </summary>
        public void RequestStop()
        {
            shouldStop = true;
        }
    }
}
