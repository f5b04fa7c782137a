/*
 * CreateToken reports the token's lifetime through its out parameter and reports failures through
 * the error accumulator it is given.
 */
namespace MivoRia.Hawk.Agent.Service.Api.Interfaces
{
    public interface ITokenService
    {
        string CreateToken(IErrorAccumulator errorAccumulator, string clientId, out int expiresIn);
        void DeleteToken(string bearerToken);
        bool ValidateToken(string bearerToken);
    }
}
