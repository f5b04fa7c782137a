/*
 * Each endpoint method logs its route, calls the matching mediator operation, and wraps the
 * outcome in a Results whose errors field is read from the injected accumulator at the end of the
 * call. Failures are pushed into that accumulator first, so the same response reports them
 * together with any errors it already held. Every Results carries exactly one key: "changeId" for
 * a begin, "dictionary" otherwise.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using MivoRia.Hawk.Agent.Service.Api.Interfaces;

namespace MivoRia.Hawk.Agent.Service.Api.Models
{
  /// <summary>
  /// Handles the network change-transaction endpoints. A failed abort, commit or read adds a 400
  /// entry to the accumulated errors.
  /// </summary>
  public class NetworkModel : INetworkModel
  {
    private INetworkMediator _NetworkMediator { get; set; }

    private IErrorAccumulator _ErrorAccumulator { get; set; }

    private ILoggerWrapper _Logger { get; set; }

    /// <summary>
    /// Dependencies are stored as given without null checks; a null one fails only when a request
    /// first uses it.
    /// </summary>
    public NetworkModel(
      INetworkMediator networkMediator,
      IErrorAccumulator errorAccumulator,
      ILoggerWrapper loggerWrapper)
    {
      _NetworkMediator = networkMediator;
      _ErrorAccumulator = errorAccumulator;
      _Logger = loggerWrapper;
    }

    /// <summary>
    /// The mediator's string goes out unchanged under "dictionary"; unlike the change-transaction
    /// read, a null or empty value adds no error here.
    /// </summary>
    public IResults GetNetworkSettings()
    {
      // web-service/Nancy/handlers_autoweave/01_naw_get_network.md

      _Logger.Info(() => { return "GET /network"; });

      string changeTransaction = _NetworkMediator.GetNetworkSettings();
      return new Results
      {
        results = new Dictionary<string, object>
        {
          { "dictionary", changeTransaction }
        },
        errors = _ErrorAccumulator.GetErrors()
      };
    }

    public IResults BeginNetworkSettingsChangeTransaction(IDictionary<string, object> requestBody)
    {
      // web-service/Nancy/handlers_autoweave/70_naws_post_network_changes.md

      _Logger.Info(() => { return "POST /network/changes"; });

      // A null changeId is returned as an empty string rather than null.
      var changeId = _NetworkMediator.BeginNetworkSettingsChangeTransaction(requestBody);

      // changeId is converted with ToString, so whatever the mediator returns is sent as text.
      return new Results
      {
          results = new Dictionary<string, object>
          {
            { "changeId", changeId != null ? changeId.ToString() : string.Empty }
          },
          errors = _ErrorAccumulator.GetErrors()
      };
    }

    /// <summary>
    /// The body is always an empty "dictionary"; whether the abort worked shows only through the
    /// errors list.
    /// </summary>
    public IResults AbortNetworkSettingsChangeTransaction(string changeId)
    {
      // web-service/Nancy/handlers_autoweave/76_naws_delete_network_transaction.md

      _Logger.Info(() => { return string.Format("DELETE /network/{0}", changeId); });

      // The failure is logged and queued before GetErrors, so it appears in this response.
      if (!_NetworkMediator.AbortNetworkSettingsChangeTransaction(changeId))
      {
        // A 400 code with the id in the message, e.g. changeId "42" gives "error: Unable to abort
        // changeId 42.".
        var error = new ErrorEntry
        {
          code = (int)System.Net.HttpStatusCode.BadRequest,
          message = string.Format("error: Unable to abort changeId {0}.", changeId)
        };
        // The same entry object is both logged and queued, so the log and the response show an
        // identical code and message.
        _Logger.Error(error);
        _ErrorAccumulator.Errors.Add(error);
      }

      return new Results
      {
        results = new Dictionary<string, object>
        {
          { "dictionary", string.Empty }
        },
        errors = _ErrorAccumulator.GetErrors()
      };
    }

    public IResults GetNetworkChangeTransactionSettings(string changeId)
    {
      // web-service/Nancy/handlers_autoweave/71_naws_get_network_transaction.md

      _Logger.Info(() => { return string.Format("GET /network/{0}", changeId); });

      var netGetResult = _NetworkMediator.GetNetworkChangeTransactionSettings(changeId);
      // On a null result, a 400 is recorded, and the null is still returned under "dictionary".
      if (netGetResult == null)
      {
        var error = new ErrorEntry
        {
          code = (int)System.Net.HttpStatusCode.BadRequest,
          message = string.Format("error: Unable to read changeId {0}.", changeId)
        };
        _Logger.Error(error);
        _ErrorAccumulator.Errors.Add(error);
      }

      return new Results
      {
        results = new Dictionary<string, object>
        {
          { "dictionary", netGetResult }
        },
        errors = _ErrorAccumulator.GetErrors()
      };
    }

    /// <summary>
    /// Mirrors the abort flow: the mediator returns a bool, a false result queues a 400, and the
    /// body is an empty "dictionary" either way.
    /// </summary>
    public IResults CommitNetworkSettingsChangeTransaction(string changeId)
    {
      // web-service/Nancy/handlers_autoweave/75_naws_put_network_transaction.md

      _Logger.Info(() => { return string.Format("PUT /network/{0}", changeId); });

      // The failure is logged and queued before GetErrors, so it appears in this response.
      if (!_NetworkMediator.CommitNetworkSettingsChangeTransaction(changeId))
      {
        // Same shape as the abort error, differing only in the verb, e.g. "error: Unable to commit
        // changeId 42.".
        var error = new ErrorEntry
        {
          code = (int)System.Net.HttpStatusCode.BadRequest,
          message = string.Format("error: Unable to commit changeId {0}.", changeId)
        };
        _Logger.Error(error);
        _ErrorAccumulator.Errors.Add(error);
      }

      return new Results
      {
        results = new Dictionary<string, object>
        {
          { "dictionary", string.Empty }
        },
        errors = _ErrorAccumulator.GetErrors()
      };
    }
  }
}
