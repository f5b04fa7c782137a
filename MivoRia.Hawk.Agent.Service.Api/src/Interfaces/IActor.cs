/*
 * Declares the contract for runnable test actors: Initialize binds a bearer token, a test and a
 * mockup flag, ValidateParameters checks inputs, and Execute, ExecuteAsync or ExecuteSync runs the
 * test for an instance number and command line.
 */
using MivoRia.Hawk.Agent.Service.Api.Models;

namespace MivoRia.Hawk.Agent.Service.Api.Interfaces {
    /// <summary>
    /// Interface which defines contract for all runnable entities, which could be resolved via IActorFactory
    /// </summary>
    public interface IActor {
        /// <summary>
        /// Test which is configured for Actor
        /// </summary>
        ITest Test { get; }
        bool WantMockupData { get; }
        string CommandLine { get; set; }
        string AdditionalCommandLineOptions { get; set; }
        IActor Initialize(string bearerToken, Test test, bool wantMockupData);
        /// <summary>
        /// Validates input parameters
        /// </summary>
        /// <returns>True in case if all input parameters are correct</returns>
        bool ValidateParameters();
        /// <summary>
        /// Execute Actor synchronously
        /// </summary>
        IActor Execute(int testInstance = 0, string commandLine = "");
        /// <summary>
        /// Unlike Execute, these two require testInstance, and only ExecuteSync returns a bool
        /// outcome.
        /// </summary>
        void ExecuteAsync(int testInstance, string commandLine = "");
        bool ExecuteSync(int testInstance, string commandLine);
    }
}
