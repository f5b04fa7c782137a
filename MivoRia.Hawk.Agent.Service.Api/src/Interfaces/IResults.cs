/*
 * Pairs a list of ErrorEntry errors with a dictionary of named results. Both are get-only
 * properties.
 */
using System.Collections.Generic;
using MivoRia.Hawk.Agent.Service.Api.Models;

namespace MivoRia.Hawk.Agent.Service.Api.Interfaces
{
    public interface IResults
    {
        IList<ErrorEntry> errors { get; }
        Dictionary<string, object> results { get; }
    }
}
