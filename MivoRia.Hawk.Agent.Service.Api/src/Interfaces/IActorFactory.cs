/*
 * Declares the actor factory: Initialize takes a bearer token, a string parameter dictionary and
 * an async flag and returns a factory, and CreateActor builds an actor for a bearer token.
 */
using MivoRia.Hawk.Agent.Service.Api.Models;
using System.Collections.Generic;

namespace MivoRia.Hawk.Agent.Service.Api.Interfaces
{
    /// <summary>
    /// Defines contract for the Actor Factory instance
    /// </summary>
    public interface IActorFactory
    {
        bool _WantMockupData { get; }
        /// <summary>
        /// Creates actor instance with custom parameters
        /// </summary>
        /// <param name="bearerToken">Bearer token</param>
        /// <returns>Actor instance</returns>
        IActor CreateActor(string bearerToken);
        IActorFactory Initialize(string bearerToken, IDictionary<string, string> parameters, bool isAsync);
    }
}
