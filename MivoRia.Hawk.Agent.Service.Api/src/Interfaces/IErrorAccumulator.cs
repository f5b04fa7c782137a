/*
 * Collects ErrorEntry items; SimpleInternalErrorHandler adds to Errors, then serializes
 * GetErrors().
 */
using System.Collections.Generic;
using MivoRia.Hawk.Agent.Service.Api.Models;

namespace MivoRia.Hawk.Agent.Service.Api.Interfaces
{
    public interface IErrorAccumulator
    {
        IList<ErrorEntry> Errors { get; }
        IList<ErrorEntry> GetErrors();
    }
}
