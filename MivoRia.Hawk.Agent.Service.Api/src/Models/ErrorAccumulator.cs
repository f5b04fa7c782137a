using System.Collections.Generic;
using MivoRia.Hawk.Agent.Service.Api.Interfaces;

namespace MivoRia.Hawk.Agent.Service.Api.Models
{
  /// <summary>
  /// Collects errors over the lifetime of a request. GetErrors both reports the errors and resets
  /// the list.
  /// </summary>
  public class ErrorAccumulator : IErrorAccumulator
  {
    public ErrorAccumulator() {}

    public IList<ErrorEntry> Errors { get; } = new List<ErrorEntry>(); // C# version 6 initalization syntax

    /// <summary>
    /// With no errors, this returns a single success entry with code 0. Otherwise it returns a copy
    /// and empties Errors, so a second call within the same request reports success.
    /// </summary>
    public IList<ErrorEntry> GetErrors()
    {
      if (Errors.Count == 0)
      {
        ErrorEntry success = new ErrorEntry {
            code = 0,
            message = "success" // some rest API expect "success" string in message field
        };
        return new List<ErrorEntry>() { success };
      }
      else
      {
        // Make a duplicate
        var prevErrors = new List<ErrorEntry>(Errors);

        // Empty errors
        Errors.Clear();

        return prevErrors;
      }
    }
  }
}
