/*
 * Response envelope of an error list and keyed results, settable only within this assembly.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using MivoRia.Hawk.Agent.Service.Api.Interfaces;

namespace MivoRia.Hawk.Agent.Service.Api.Models
{
  public class Results : IResults
  {
    public IList<ErrorEntry> errors { get; internal set; }

    public Dictionary<string, object> results { get; internal set; }
  }
}
