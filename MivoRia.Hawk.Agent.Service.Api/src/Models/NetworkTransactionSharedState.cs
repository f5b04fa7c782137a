using System;
using MivoRia.Hawk.Agent.Service.Api.Interfaces;

namespace MivoRia.Hawk.Agent.Service.Api.Models
{
    /// <summary>
    /// Represents a shared resource which provides data access for the Hawk API Network configuration operation.
    /// </summary>
    public class NetworkTransactionSharedState
    {

        private object _transactionLock = new object();

        private string _changeId;
        
        public string ChangeId
        {
            get
            {
                lock (_transactionLock)
                {
                    return _changeId;
                }
            }
            set
            {
                lock (_transactionLock)
                {
                    _changeId = value;
                }
            }
        }


        public NetworkConfig NextNetworkConfig { get; set; }
        public NetworkConfig LastNetworkConfig { get; set; }




        public System.Timers.Timer TransactionTimer { get; set; }


        /// <summary>
        /// Only one transaction can be open at a time. A new change id is issued only while none is
        /// set, and the check and the set share one lock so two callers cannot both succeed.
        /// </summary>
        public bool BeginTransaction()
        {
            var beganTransaction = false;

            lock (_transactionLock)
            {
                if (_changeId == null)
                {
                    _changeId = Guid.NewGuid().ToString();
                    beganTransaction = true;
                }
            }

            return beganTransaction;
        }

        public void EndTransaction()
        {
            Clear();
        }

        /// <summary>
        /// The timer is disposed and both configs are dropped before ChangeId is reset, so the
        /// state of a transaction that the next BeginTransaction opens is left alone.
        /// </summary>
        public void Clear()
        {
            if (TransactionTimer != null)
            {
                TransactionTimer.Dispose();
                TransactionTimer = null;
            }

            NextNetworkConfig = null;

            LastNetworkConfig = null;

            ChangeId = null;
        }

    }
}
