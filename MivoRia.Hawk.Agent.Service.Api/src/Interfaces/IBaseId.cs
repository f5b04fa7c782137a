/*
 * Exposes a single read-only Value of the type argument T.
 */
namespace MivoRia.Hawk.Agent.Service.Api.Interfaces {
    public interface IBaseId<T> {
        T Value { get; }
    }
}
