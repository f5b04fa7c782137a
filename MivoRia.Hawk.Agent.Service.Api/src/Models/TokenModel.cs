/*
 * Implements the token REST handlers on top of a token service, reporting problems through the
 * shared error accumulator. Creating a token returns a hand-built JSON string. Status and deletion
 * return a Results envelope with null results and the drained error list.
 */
using System;
using Newtonsoft.Json;
using MivoRia.Hawk.Agent.Service.Api.Interfaces;

namespace MivoRia.Hawk.Agent.Service.Api.Models
{
  public class TokenModel : ITokenModel
  {
    private ITokenService _TokenService { get; set; }

    private IErrorAccumulator _ErrorAccumulator { get; set; }

    private ILoggerWrapper _Logger { get; set; }

    public TokenModel(
      ITokenService tokenService,
      IErrorAccumulator errorAccumulator,
      ILoggerWrapper loggerWrapper)
    {
      _TokenService = tokenService;
      _ErrorAccumulator = errorAccumulator;
      _Logger = loggerWrapper;
    }

    public string NewApiTokenAccessRequest(string clientId)
    {
      // web-service/Nancy/handlers_autoweave/21_naws_post_token.md

      _Logger.Info(() => { return string.Format("POST /token clientId={0}", clientId); });
      int expiresIn;
      string accessToken = _TokenService.CreateToken(_ErrorAccumulator, clientId, out expiresIn);
      string result = null;
      // A null or empty token takes the error branch, which serializes the drained accumulator. If
      // nothing was added, that is the single code 0 success entry.
      if (String.IsNullOrEmpty(accessToken))
      {
        // An error occurred, create a compatible answer
        result = JsonConvert.SerializeObject(_ErrorAccumulator.GetErrors());
      }
      else
      {
        // For example, token "abc" with expiresIn 3600 gives {"access_token": "abc", "token_type":
        // "bearer", "expires_in": "3600"}, with expires_in as a quoted string. The doubled braces
        // emit literal braces.
        result = string.Format("{{\"access_token\": \"{0}\", ", accessToken) +
          "\"token_type\": \"bearer\", " +
          string.Format("\"expires_in\": \"{0}\"}}", expiresIn.ToString());
      }

      // Only the error JSON or a fixed notice is logged, never the token.
      _Logger.Info(() => { return string.Format("{0}", String.IsNullOrEmpty(accessToken) ? result : "access token issued"); });

      return result;
    }

    public IResults GetApiTokenStatus(string bearerToken)
    {
      // web-service/Nancy/handlers_autoweave/22_naws_get_token.md

      _Logger.Info(() => { return "GET /token/***"; });

      // The outcome reaches the caller through the accumulated errors; the token is not echoed.
      if (!_TokenService.ValidateToken(bearerToken))
      {
        // A valid token adds nothing, so the drained list is the code 0 success entry.
        _ErrorAccumulator.Errors.Add(new ErrorEntry { code = 1, message = "error: the token is unknown or expired." });
      }

      return new Results
      {
        results = null,
        errors = _ErrorAccumulator.GetErrors()
      };
    }

    public IResults DeleteApiToken(string bearerToken)
    {
      // web-service/Nancy/handlers_autoweave/24_naws_delete_token.md

      _Logger.Info(() => { return "DELETE /token/***"; });

      _TokenService.DeleteToken(bearerToken);

      return new Results
      {
        results = null,
        errors = _ErrorAccumulator.GetErrors()
      };
    }
  }
}
