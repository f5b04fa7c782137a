using System;
using MivoRia.Hawk.Agent.Service.Api.Interfaces;

namespace MivoRia.Hawk.Agent.Service.Api.Models

{
  /// <summary>
  /// Base class for implementing unique identifiers for the API.  The main purpose
  /// is to avoid clutter in the argument list of the functions.  This implementtion
  /// provides concrete assignability and equality testing.
  /// </summary>
  public abstract class BaseId<T> : IBaseId<T>
  {
    /// <summary>
    /// Value is read-only after construction. The parameterless constructor leaves it at
    /// default(T).
    /// </summary>
    public T Value
    {
      get { return m_value; }
    }
    private readonly T m_value;

    protected BaseId(T value)
    {
      m_value = value;
    }

    protected BaseId()
    {
    }

    public override bool Equals(object obj)
    {
      // https://msdn.microsoft.com/en-us/library/336aedhh(v=vs.110).aspx?cs-save-lang=1&cs-lang=csharp#code-snippet-1
      // If parameter is null, return false.
      if (Object.ReferenceEquals(obj, null))
      {
        return false;
      }

      // Optimization for a common success case.
      if (Object.ReferenceEquals(this, obj))
      {
        return true;
      }

      // If run-time types are not exactly the same, return false.
      if (this.GetType() != obj.GetType())
      {
        return false;
      }

      // Return true if the fields match.
      return ((BaseId<T>)obj).Value.ToString() == m_value.ToString();
    }

    /// <summary>
    /// If Equals changes, keep this hash consistent with it.
    /// </summary>
    public override int GetHashCode()
    {
      return m_value.GetHashCode();
    }
  }
}
