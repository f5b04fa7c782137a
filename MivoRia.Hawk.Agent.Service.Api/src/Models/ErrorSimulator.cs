using System;

namespace MivoRia.Hawk.Agent.Service.Api.Models
{
    /// <summary>
    /// This class is used to simulate errors during testing.
    /// </summary>
    public class ErrorSimulator
    {
        /// <summary>
        /// This method throws an exception when it is called.
        /// </summary>
        public static void ThrowError()
        {
            // Always throws a plain Exception with a fixed message, so it can trigger
            // error-handling paths on demand.
            throw new Exception("Test exception");
        }
    }
}
