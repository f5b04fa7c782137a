using MivoRia.Hawk.Agent.Service.Api.Interfaces;
using System.Collections.Generic;

namespace MivoRia.Hawk.Agent.Service.Api.Models
{
    /// <summary>
    /// Represents a shared resource which provides data access to the Hawk API Test operation state.
    /// </summary>
    public class TestTransactionSharedState
    {
        /// <summary>
        /// Currently active tests.
        /// The Key is the job bearer token, determined in Test Orchestration when the job was created
        /// The Value is a list of tests, keyed by ID, that are being executed by the job.
        /// </summary>
        /// <remarks>  
        /// Key: jobBearerToken
        /// Value: Dictionary
        ///          Key: testID
        ///          Value: test
        /// </remarks>
        public Dictionary<string, IDictionary<ITestId, ITest>> ActiveTests { get; } = new Dictionary<string, IDictionary<ITestId, ITest>>();
    }
}
